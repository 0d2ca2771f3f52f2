using System;
using System.Windows.Forms;

namespace Xem_gio
{
    /// <summary>
    /// ComboBox báo MouseClick khi mở danh sách, như khi bấm vào hộp trên .NET Framework: ComboBox của
    /// Mono không báo MouseClick, nên các danh sách nạp khi bấm (khoa, cán bộ, khoa xếp giường) không nạp được.
    /// </summary>
    public class HopChon : ComboBox
    {
        protected override void OnDropDown(EventArgs e)
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            }
            base.OnDropDown(e);
        }
    }
}

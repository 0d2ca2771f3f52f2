using System;
using System.Windows.Forms;

namespace Xem_gio
{
    /// <summary>
    /// DataGridView báo RowHeaderMouseClick khi bấm vào đầu dòng như trên .NET Framework: DataGridView
    /// của Mono không bao giờ gọi OnRowHeaderMouseClick, nên không chọn được dòng để sửa giờ.
    /// </summary>
    public class LuoiDuLieu : DataGridView
    {
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            HitTestInfo o = HitTest(e.X, e.Y);
            if (o.Type == DataGridViewHitTestType.RowHeader && Type.GetType("Mono.Runtime") != null)
            {
                OnRowHeaderMouseClick(new DataGridViewCellMouseEventArgs(-1, o.RowIndex, e.X, e.Y, e));
            }
        }
    }
}

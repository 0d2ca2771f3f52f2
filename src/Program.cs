using System;
using System.Windows.Forms;

namespace Xem_gio
{
    public static class Program
    {
        /// <summary>
        /// Điểm khởi động chương trình: mở form Xem giờ
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form_xem_gio());
        }
    }
}

using System;
using System.Globalization;
using System.Windows.Forms;

namespace Xem_gio
{
    /// <summary>
    /// DateTimePicker có Text đọc và ghi như trên .NET Framework: ghi nhận ngày giờ theo định dạng hệ
    /// thống (DateTime.Parse), đọc trả về ngày giờ theo CustomFormat. DateTimePicker của Mono chỉ nhận
    /// đúng CustomFormat và trả về chuỗi rỗng khi chưa hiện, nên các lệnh như
    /// date_ngay_kham.Text = DateTime.Now.ToString() sẽ lỗi.
    /// </summary>
    public class ChonNgayGio : DateTimePicker
    {
        public override string Text
        {
            get
            {
                if (Format == DateTimePickerFormat.Custom) return Value.ToString(CustomFormat, CultureInfo.CurrentCulture);
                return base.Text;
            }
            set
            {
                if (string.IsNullOrEmpty(value)) Value = DateTime.Now;
                else Value = DateTime.Parse(value, CultureInfo.CurrentCulture);
            }
        }
    }
}

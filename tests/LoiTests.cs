/*
 * Tests the error log tab: loading the saved error records by day or month, by department, by
 * handling state and by content, then selecting a row, dismissing an error and copying the listed
 * codes. Nap fills the controls as a user would and returns the MA_LK values of the grid as a
 * comma-separated string.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Xem lỗi 4750: nạp DS_HS_LOI theo ngày/tháng, khoa, nội dung, chưa xử lý; xem, copy mã, bỏ lỗi</summary>
    public class LoiTests
    {
        public LoiTests() { BatDau(); MoKhoa(); }

        /// <summary>
        /// Skips the new-row placeholder.
        /// </summary>
        static string DsMaLk() => Chay(() => string.Join(",", O<DataGridView>("dataGridView_LOG").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells["MA_LK"].Value)));

        /// <summary>Nạp lỗi như người dùng: ngày "dd/MM/yyyy" hoặc tháng "MM/yyyy", khoa chọn trong danh sách thả xuống</summary>
        static string Nap(string ngay, string khoa = "", string loai = "", string noi_dung = "")
        {
            Chay(() =>
            {
                O<TabControl>("tabControl").SelectedTab = O<TabPage>("tabPage_loi");
                // A seven-character value such as "12/2026" chooses month mode: "12" becomes the
                // month and "2026" the year. Any other length is treated as a full date.
                O<ComboBox>("cbo_dang_xem").SelectedIndex = ngay.Length == 7 ? 1 : 0;
                if (ngay.Length == 7) { O<ComboBox>("cbo_thang_xem").Text = ngay.Substring(0, 2); O<ComboBox>("cbo_nam_thanh_toan").Text = ngay.Substring(3); }
                else O<DateTimePicker>("dateTimePicker_ngay_log_4750").Text = ngay;
            });
            // The dropdown handler fills the department list before one is picked.
            Goi("cbo_khoa_rv_DropDown", null, EventArgs.Empty);
            Chay(() =>
            {
                ComboBox cbo_khoa = O<ComboBox>("cbo_khoa_rv");
                // FindString matches the start of an item, so "Khoa Nội" picks "Khoa Nội (K04)".
                // When nothing matches it returns -1, which leaves no department selected.
                if (khoa != "") cbo_khoa.SelectedIndex = cbo_khoa.FindString(khoa);
                O<ComboBox>("cbo_loai_loi").Text = loai;
                O<ComboBox>("cbo_noi_dung_chi_tiet").Text = noi_dung;
            });
            Bam("btn_nap_loi");
            return DsMaLk();
        }

        [Fact]
        public void nap_loi_theo_ngay_chon_dong_roi_bo_loi()
        {
            try
            {
                Assert.Equal("2600000101,2600000102", Nap("01/12/2026"));
                Chay(() => O<CheckBox>("chk_au_to_get_makcb").Checked = true);
                // With auto-get on, clicking row 1 fills the detail box, both code boxes and the
                // type label, and copies the code to the clipboard.
                Goi("dataGridView1_CellClick", null, new DataGridViewCellEventArgs(0, 1));
                Assert.Equal("XML1: thiếu mã bệnh kèm theo của hồ sơ|2600000102|2600000102|NT|2600000102", Chay(() => O<RichTextBox>("richTextBox_loi_4750").Text + "|" + O<TextBox>("txt_makcb").Text
                    + "|" + O<TextBox>("txt_makcb_bo_loi").Text + "|" + O<Label>("lbl_loai_hs").Text + "|" + Clipboard.GetText()));
                MatKhauQuanTri();
                Chay(() => O<ComboBox>("cbo_loai_loi").Text = "Chưa xử lý");
                // Dismissing needs both the admin password and the "Chưa xử lý" filter.
                Assert.True(Chay(() => O<Button>("btn_bo_loi").Enabled));
                // With the table missing the button throws. The next press works: it removes the
                // row and stamps ngay_bo_loi.
                KhiMatBang("XEM_GIO", "DS_HS_LOI", () => Assert.ThrowsAny<Exception>(() => Bam("btn_bo_loi")));
                Bam("btn_bo_loi");
                Assert.Equal("2600000101", DsMaLk());
                Assert.Equal(1, Sql("XEM_GIO", "SELECT MA_LK FROM DS_HS_LOI WHERE MA_LK = '2600000102' AND LOAI_HS = 'NT' AND ngay_bo_loi IS NOT NULL").Rows.Count);
                Assert.Empty(LayThongBao());
            }
            finally { Sql("XEM_GIO", "UPDATE DS_HS_LOI SET ngay_bo_loi = NULL WHERE MA_LK = '2600000102'"); }
        }

        [Fact]
        public void xem_theo_ngay_va_theo_thang()
        {
            Assert.Equal("2600000103,2600000104", Nap("02/12/2026"));
            // Day mode shows the date picker and hides the month combo. Month mode does the
            // opposite and relabels the field.
            Assert.Equal("Ngày thanh toán|True|False", Chay(() => O<Label>("label105").Text + "|" + O<DateTimePicker>("dateTimePicker_ngay_log_4750").Visible + "|" + O<ComboBox>("cbo_thang_xem").Visible));
            Assert.Equal("2600000101,2600000102,2600000103,2600000104", Nap("12/2026"));
            Assert.Equal("Tháng thanh toán|False|True", Chay(() => O<Label>("label105").Text + "|" + O<DateTimePicker>("dateTimePicker_ngay_log_4750").Visible + "|" + O<ComboBox>("cbo_thang_xem").Visible));
            Assert.Equal("2600000105", Nap("11/2026"));
            Assert.Empty(LayThongBao());
        }

        [Fact]
        public void loc_theo_khoa_noi_dung_va_chua_xu_ly()
        {
            Assert.Equal("2600000101,2600000103", Nap("12/2026", "Khoa Nội"));
            // The department label keeps a trailing space.
            Assert.Equal("Khoa Nội ", Chay(() => O<Label>("label_ten_khoa").Text));
            Assert.Equal(new[] { "Khoa Nội (K04)", "Khoa Ngoại (K02)" }, Chay(() => O<ComboBox>("cbo_khoa_rv").Items.Cast<string>().ToArray()));
            // Filters add up: department and "Chưa xử lý" together leave one record.
            Assert.Equal("2600000101", Nap("12/2026", "Khoa Nội", "Chưa xử lý"));
            Assert.Equal("2600000104", Nap("12/2026", "Khoa Ngoại", "", "Trùng giờ"));
            Assert.Empty(LayThongBao());
        }

        [Fact]
        public void copy_danh_sach_ma_lk_khi_co_tu_hai_dong()
        {
            Nap("12/2026");
            Chay(() => Clipboard.SetText("truoc"));
            // With four rows, button2 puts each code followed by ";" on the clipboard and reports
            // the count.
            Bam("button2");
            Assert.Equal(new[] { "THÔNG BÁO|Đã copy danh sách 4 bệnh nhân. Bạn hãy Paste vào HIS và xuất lại" }, LayThongBao());
            Assert.Equal("2600000101;2600000102;2600000103;2600000104;", Chay(() => Clipboard.GetText()));
            Nap("01/12/2026", "Khoa Nội");
            Chay(() => Clipboard.SetText("truoc"));
            // With a single row nothing is copied and no message appears, so the clipboard keeps
            // "truoc".
            Bam("button2");
            Assert.Empty(LayThongBao());
            Assert.Equal("truoc", Chay(() => Clipboard.GetText()));
        }
    }
}

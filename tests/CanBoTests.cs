/*
 * Drives the staff-check tab of the running form through reflection. Each test picks a department
 * and a staff member, views one day, and then either runs the check or edits a row. It then
 * compares the grid, the message boxes and the HIS and XEM_GIO databases. Xem does the selection
 * and the view, Luoi and Trung read results back from the grid, and SuaVaLuu opens a row for
 * editing and saves it. Every form access goes through Chay on the UI thread that ChuongTrinh
 * started, and LayThongBao drains the captured message boxes, so each list holds only the messages
 * raised since the previous drain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Tab kiểm tra cán bộ: xem và kiểm tra dịch vụ một cán bộ trong ngày, sửa giờ ("CB")</summary>
    public class CanBoTests
    {
        /// <summary>
        /// Starts the program once for the whole run and sets HIS back to 3.0 on HIS_ST, so each
        /// test begins on the default connection even if an earlier one switched to 6.0.
        /// </summary>
        public CanBoTests() { BatDau(); MoKhoa(); }

        /// <summary>
        /// Returns the message boxes raised by the view click; tu_kiem_tra and dong_thoi drive the
        /// auto-check and concurrent boxes, while the other three check kinds are switched on in
        /// every call.
        /// </summary>
        static List<string> Xem(string makk, string manv, bool tu_kiem_tra = false, bool dong_thoi = true)
        {
            // The department handler runs before Chon, which needs the item to be in the list
            // already.
            Goi("cbo_khoa_MouseClick", null, null);
            Chay(() =>
            {
                O<TabControl>("tabControl").SelectedTab = O<TabPage>("tabPage_cb");
                Chon(O<ComboBox>("cbo_khoa_cb"), makk);
            });
            // The staff list is likewise filled through its click handler before a staff member is
            // chosen.
            Goi("cbo_hoten_MouseClick", null, null);
            Chay(() =>
            {
                Chon(O<ComboBox>("cbo_hoten"), manv);
                // Lưới trống như lần xem đầu, để câu hỏi nạp lại không phụ thuộc thứ tự chạy các test
                O<DataGridView>("dataGridView_cls_cb").DataSource = null;
                // Setting another day first makes the assignment of 01/12/2026 a real change, so
                // the picker raises ValueChanged even when it already showed that day.
                O<DateTimePicker>("txt_ngay_cb").Text = "02/12/2026";
                O<DateTimePicker>("txt_ngay_cb").Text = "01/12/2026";
                foreach (string c in new[] { "chk_trung_cb", "chk_thoi_gian_cb", "chk_mo_ta_cb" }) O<CheckBox>(c).Checked = true;
                O<CheckBox>("chk_dong_thoi_cb").Checked = dong_thoi;
                O<CheckBox>("chk_auto_check_cb").Checked = tu_kiem_tra;
                O<CheckBox>("chk_khong_hoi").Checked = false;
                O<CheckBox>("chk_da_rv_cb").Checked = false;
            });
            Bam("button_xem_cb");
            return LayThongBao();
        }

        /// <summary>
        /// Picks the first item ending in the code in brackets; the bracket keeps "1001" from
        /// matching "(11001)", and First throws when nothing matches, which fails the test.
        /// </summary>
        static void Chon(ComboBox o, string ma) { o.SelectedItem = o.Items.Cast<string>().First(k => k.EndsWith("(" + ma + ")")); }

        /// <summary>Bấm một mục trong danh sách xổ xuống, như ComboBox của Mono làm</summary>
        static void BamMuc(ComboBox o, string ma)
        {
            Chon(o, ma);
            // Setting SelectedItem from code does not raise SelectionChangeCommitted, so the
            // protected OnSelectionChangeCommitted is invoked by reflection to run what a user's
            // pick would run.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { EventArgs.Empty });
        }

        static Dictionary<string, string> Luoi()
        {
            // Maps idtt to ketqua for each real row; Convert.ToString turns a null cell into an
            // empty string, which is why clean rows compare equal to "", and a repeated idtt makes
            // ToDictionary throw.
            return Chay(() => O<DataGridView>("dataGridView_cls_cb").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .ToDictionary(r => Convert.ToString(r.Cells["idtt"].Value), r => Convert.ToString(r.Cells["ketqua"].Value)));
        }

        static string Trung(string kq)
        {
            // Only the text before the concurrent-service note is kept, so codes listed after it
            // do not count as clashes.
            string phan_trung = kq.Split(new[] { "Thực hiện đồng thời" }, StringSplitOptions.None)[0];
            // For "Trùng giờ STT: 4 - D26009, STT: 2 - D26002, Thực hiện đồng thời: STT: 7 -
            // D26001" this yields "D26002 D26009", sorted so the order the form writes them in
            // does not matter.
            return string.Join(" ", Regex.Matches(phan_trung, @"- (\w+)").Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(p => p));
        }

        static string Tong() { return Chay(() => O<Label>("lbl_tong").Text); }

        static List<string> SuaVaLuu(string idtt, string bac_si, string bd, string kt)
        {
            // Finds the grid index of the service to edit; First throws if the idtt is not shown.
            int d = Chay(() => O<DataGridView>("dataGridView_cls_cb").Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["idtt"].Value) == idtt).Index);
            // Simulates a left click on the header of row d; column index -1 stands for the row
            // header.
            Goi("dataGridView_cls_cb_RowHeaderMouseClick", null, new DataGridViewCellMouseEventArgs(-1, d, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            // The doctor drop-down handler runs before BamMuc looks for the doctor's code in that
            // list.
            Goi("cbo_ten_bs_cb_DropDown", null, EventArgs.Empty);
            Chay(() =>
            {
                BamMuc(O<ComboBox>("cbo_ten_bs_cb"), bac_si);
                O<DateTimePicker>("DT_gio_bd_cb").Text = bd;
                O<DateTimePicker>("DT_gio_kt_cb").Text = kt;
            });
            // Enters the current day, hour and minute as ddHHmm, e.g. 011435 on the 1st at 14:35;
            // the next assertion stops the test early if the save button is still disabled.
            MatKhauQuanTri();
            Assert.True(Chay(() => O<Button>("btn_luu_sua_cb").Enabled));
            Bam("btn_luu_sua_cb");
            return LayThongBao();
        }


        /// <summary>Khoa → cán bộ → ngày → Xem → Kiểm tra; bốn cặp bat_loi_trung, cặp không tính, ghi chú đồng thời</summary>
        [Fact]
        public void xem_va_kiem_tra_trung_gio_can_bo()
        {
            // The first view raises no message box; the total and the eight keys come from the
            // seeded K01 data for staff 1001 on 01/12/2026.
            Assert.Empty(Xem("K01", "1001"));
            Assert.Equal("K01", Chay(() => O<Label>("lbl_makk_cb").Text));
            Assert.Equal("1001", Chay(() => O<TextBox>("txt_manv").Text));
            Assert.Equal(new[] { "Hoàng Văn Em (38710)", "Nguyễn Văn An (1001)", "Trần Thị Bình (1002)" }, Chay(() => O<ComboBox>("cbo_hoten").Items.Cast<string>().ToArray()));
            Assert.Equal("Tổng: 8", Tong());
            Assert.Equal("ID001 ID003 ID007 ID009 ID012 ID013 ID014 ID015", string.Join(" ", Luoi().Keys.OrderBy(k => k)));

            Bam("button_kt_cb");
            Assert.Contains(LayThongBao(), t => t.StartsWith("CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 13 lỗi"));
            Dictionary<string, string> kq = Luoi();
            // ID001 and ID013 each clash with three other services; D26001 is absent from ID001's
            // clash list because it is reported only as concurrent, as the pattern below checks.
            Assert.Equal("D26002 D26008 D26009", Trung(kq["ID001"]));
            Assert.Equal("D26001 D26002 D26009", Trung(kq["ID013"]));
            Assert.Matches(@"^Trùng giờ STT: .*, Thực hiện đồng thời: STT: \d+ - D26001$", kq["ID001"]);
            // An empty result means the check found nothing wrong with ID015 and ID009.
            Assert.Equal("", kq["ID015"]);
            Assert.Equal("", kq["ID009"]);
            // The grid result is also written to the per-machine table named by the
            // lbl_ProcessorId text.
            Assert.Equal(kq["ID001"], Dong("XEM_GIO", "SELECT ketqua FROM " + BangTheoMay() + " WHERE idtt = 'ID001'"));
        }

        /// <summary>Xem lại ngày đang xem: Cancel giữ nguyên lưới, OK nạp lại</summary>
        [Fact]
        public void Hoi_nap_lai_Cancel_giu_luoi_OK_nap_lai()
        {
            Chay(() => O<DateTimePicker>("dateTimePicker_tu_ngay_xem").Text = "01/12/2026");
            Xem("K01", "1001");
            // Keeps the current data source so that a kept grid can be told from a reloaded one by
            // reference.
            object nguon = Chay(() => O<DataGridView>("dataGridView_cls_cb").DataSource);
            // The Cancel rule is removed once it is used, so the next reload prompt gets the
            // default OK answer.
            TraLoi("NẠP LẠI LỊCH", DialogResult.Cancel);
            Bam("button_xem_cb");
            Assert.Equal(new[] { "NẠP LỊCH CÁN BỘ|BẠN CÓ MUỐN THỰC HIỆN NẠP LẠI LỊCH KHÔNG???" }, LayThongBao());
            Assert.Same(nguon, Chay(() => O<DataGridView>("dataGridView_cls_cb").DataSource));
            Bam("button_xem_cb");
            // The second click shows the same prompt, answered OK, and nothing else.
            Assert.Single(LayThongBao());
            Assert.NotSame(nguon, Chay(() => O<DataGridView>("dataGridView_cls_cb").DataSource));
            Assert.Equal("Tổng: 8", Tong());
        }

        /// <summary>Tự kiểm tra, bỏ "Đồng thời BN": vẫn ghi thiếu thời gian, kết quả trống, khác ngày; lọc lỗi</summary>
        [Fact]
        public void Tu_kiem_tra_khong_dong_thoi_van_ghi_cac_loi_khac()
        {
            // With dong_thoi off, staff 1003 in K02 still gets two errors, and the grid keeps only
            // the three flagged rows, which is why the total drops to 3.
            Assert.Contains(Xem("K02", "1003", tu_kiem_tra: true, dong_thoi: false), t => t.StartsWith("CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 2 lỗi"));
            Dictionary<string, string> kq = Luoi();
            Assert.Equal("ID004 ID005 ID008", string.Join(" ", kq.Keys.OrderBy(k => k)));
            Assert.Equal("Thiếu thời gian: 10", kq["ID004"]);
            Assert.Equal("Kết quả trống", kq["ID005"]);
            Assert.Equal("Ngày BĐ khác ngày KT", kq["ID008"]);
            Assert.Equal("Tổng: 3", Tong());
        }

        /// <summary>Chọn dòng, đổi bác sĩ và giờ, lưu vào HIS, dsbn, bảng theo máy và lưới; lỗi E005</summary>
        [Fact]
        public void sua_gio_can_bo_luu_HIS_bang_may_va_luoi()
        {
            Xem("K01", "1001");
            string bang = BangTheoMay();
            Chay(() => O<Label>("lbl_sophieu_all").Text = "T26001");
            try
            {
                // The first save runs with chk_da_rv_cb checked at 13:30 and must fail with E005.
                Chay(() => { O<CheckBox>("chk_da_rv_cb").Checked = true; O<DateTimePicker>("DT_gio_rv_cb").Text = "01/12/2026 13:30"; });
                Assert.Contains("THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN KHÔNG THÀNH CÔNG. MÃ: E005", SuaVaLuu("ID009", "1003", "01/12/2026 13:20", "01/12/2026 13:35"));
                // HIS keeps manv 1001, yet the doctor code box already shows 1003 from the failed
                // edit, so form fields and the database can disagree after an error.
                Assert.Equal("1001", Dong("HIS_ST", "SELECT manv FROM dalam WHERE idtt = 'ID009'"));
                Assert.Equal("1003", Chay(() => O<TextBox>("txt_ma_bs_cb").Text));

                // With the box unchecked the same edit goes through after three confirmations,
                // each answered OK by default.
                Chay(() => O<CheckBox>("chk_da_rv_cb").Checked = false);
                List<string> tb = SuaVaLuu("ID009", "1003", "01/12/2026 13:20", "01/12/2026 13:35");
                Assert.Equal(3, tb.Count(t => t == "CẢNH BÁO CẬP NHẬT|Bạn có chắc cập nhật lại giờ không"));
                Assert.Contains("THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN THÀNH CÔNG.", tb);
                // dalam stores the start as a whole, ngay as the date at midnight and gio as the
                // end time on the 1900-01-01 base date, so 13:35 reads back as 01/01/1900
                // 13:35:00; the technician stays 1002.
                Assert.Equal("01/12/2026 13:20:00 | 01/12/2026 00:00:00 | 01/01/1900 13:35:00 | 1003 | 1002", Dong("HIS_ST", "SELECT ngaygiobd, ngay, gio, manv, manvktv FROM dalam WHERE idtt = 'ID009'"));
                // dsbn in HIS_HA takes the end time as giolap.
                Assert.Equal("01/12/2026 13:35:00", Dong("HIS_HA", "SELECT giolap FROM dsbn WHERE idtt = 'ID009'"));
                Assert.Equal("01/12/2026 13:20:00 | 01/12/2026 13:35:00", Dong("XEM_GIO", "SELECT ngaygiobd, ngaygiokt FROM " + bang + " WHERE idtt = 'ID009'"));
                // The grid row at form.dongchon shows the new start time as well.
                Assert.Equal("01/12/2026 13:20:00", Chay(() => Convert.ToString(O<DataGridView>("dataGridView_cls_cb").Rows[form.dongchon].Cells["ngaygiobdclscb"].Value)));
            }
            finally
            {
                Chay(() => O<Label>("lbl_sophieu_all").Text = "");
                // Puts the seed values of ID009 back in both HIS databases whether or not the
                // assertions passed, so later tests see the original row.
                Sql("HIS_ST", "UPDATE dalam SET ngaygiobd = '2026-12-01 13:00:00', ngay = '2026-12-01 00:00:00', gio = '1900-01-01 13:10:00', manv = '1001', manvktv = '1002', InstrumentID = 'M01' WHERE idtt = 'ID009'");
                Sql("HIS_HA", "UPDATE dsbn SET NgayLap = '2026-12-01 00:00:00', giolap = '2026-12-01 13:10:00' WHERE idtt = 'ID009'");
            }
        }

        /// <summary>HIS 6.0: mọi cán bộ, trùng giờ và đồng thời từ ketquacls, lưu giờ và bác sĩ vào ketquacls</summary>
        [Fact]
        public void Nhanh_6_0_xem_kiem_tra_va_luu_ketquacls()
        {
            // Switches HIS to version 6.0 on the HIS_V6 database; the finally block switches back
            // with MoKhoa().
            MoKhoa("6.0", "HIS_V6");
            try
            {
                Xem("K01", "1001");
                // On 6.0 the staff list holds 7 entries instead of the three seen on 3.0.
                Assert.Equal(7, Chay(() => O<ComboBox>("cbo_hoten").Items.Count));
                Assert.Equal("Tổng: 2", Tong());
                Bam("button_kt_cb");
                Assert.Contains(LayThongBao(), t => t.StartsWith("CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 3 lỗi"));
                Dictionary<string, string> kq = Luoi();
                // On 6.0 the clash and concurrent data come from ketquacls: CT601 clashes with
                // D60002 and runs alongside D60001.
                Assert.Matches(@"^Trùng giờ STT: \d+ - D60002, Thực hiện đồng thời: STT: \d+ - D60001$", kq["CT601"]);
                Assert.Matches(@"^Trùng giờ STT: \d+ - D60001$", kq["CT603"]);

                Assert.Contains("THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN THÀNH CÔNG.", SuaVaLuu("CT603", "1003", "01/12/2026 13:20", "01/12/2026 13:35"));
                // The 6.0 save writes start, end, doctor and technician into ketquacls rather than
                // into dalam and dsbn.
                Assert.Equal("01/12/2026 13:20:00 | 01/12/2026 13:35:00 | 1003 | 1002", Dong("HIS_V6", "SELECT ngayth, ngaylam, manvlam, maktvlam FROM ketquacls WHERE idtt = 'CT603'"));
            }
            finally
            {
                Sql("HIS_V6", "UPDATE ketquacls SET ngayth = '2026-12-01 08:05:00', ngaylam = '2026-12-01 08:12:00', manvlam = '1001', maktvlam = '1002', InstrumentID = 'M01' WHERE idtt = 'CT603'");
                MoKhoa();
            }
        }
    }
}

/*
 * Tests the daily-check tab end to end, from loading a date into the grid through checking,
 * filtering by error or department, and saving edited times back to the HIS databases. Nap sets
 * every filter control before each load, so no test depends on settings left by another. Each test
 * then compares the grid, the per-machine result table read by Bang, and rows in the source
 * databases. Row edits go through ChonDong, which fires the row-header click handler to fill the
 * edit fields, and then Luu, which saves them. Tests that change HIS rows restore the seed values
 * in finally blocks, so later tests see the same data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Tab kiểm tra hàng ngày: nạp, kiểm tra và lọc lỗi, sửa giờ ("HN")</summary>
    public class HangNgayTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from BatDau and MoKhoa.
        /// </summary>
        public HangNgayTests() { BatDau(); MoKhoa(); }

        /// <summary>
        /// Returns the messages raised by the load. Both date pickers get the same day, so exactly
        /// one date is loaded.
        /// </summary>
        static List<string> Nap(string ngay, string loai = "Tất cả", bool tu_kiem_tra = false)
        {
            Chay(() =>
            {
                O<TabControl>("tabControl").SelectedTab = O<TabPage>("tabPage_hang_ngay");
                O<DateTimePicker>("dateTimePicker_tu_ngay_xem").Text = ngay;
                O<DateTimePicker>("dateTimePicker_den_ngay_xem").Text = ngay;
                O<ComboBox>("cbo_loai_kt_all").Text = loai;
                // An empty department combo means the load is not limited to one department.
                O<ComboBox>("cbo_khoa_all").Text = "";
                O<CheckBox>("chk_auto_check").Checked = tu_kiem_tra;
                // All four rule checks are switched on so every result column is filled. The
                // prompt, discharge, auto-save and reviewed options are switched off, so clicking
                // a row never saves by itself.
                foreach (string c in new[] { "chk_thoi_gian_ngay", "chk_mo_ta_ngay", "chk_trung_gio_ngay", "chk_dong_thoi_ngay" }) O<CheckBox>(c).Checked = true;
                foreach (string c in new[] { "chk_khong_hoi", "chk_rvnt", "chk_auto_save", "chk_da_rv_all" }) O<CheckBox>(c).Checked = false;
                form.danap = 0;
            });
            Bam("bnt_nap_ngay");
            return LayThongBao();
        }

        /// <summary>
        /// Skips the new-row placeholder and reads one column as text. Convert.ToString turns a
        /// null cell into an empty string instead of throwing.
        /// </summary>
        static List<string> Luoi(string cot = "idtt")
        {
            return Chay(() => O<DataGridView>("dataGridView_xem_ngay").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[cot].Value)).ToList());
        }

        static Dictionary<string, DataRow> Bang()
        {
            // ToDictionary throws on a repeated idtt, so any call also fails if the per-machine
            // table holds duplicates.
            return Sql("XEM_GIO", "SELECT * FROM " + BangTheoMay()).Rows.Cast<DataRow>().ToDictionary(r => (string)r["idtt"]);
        }

        /// <summary>
        /// Column index -1 makes the click land on the row header. If the id is missing, IndexOf
        /// gives -1 and that row index is passed to the handler.
        /// </summary>
        static int ChonDong(string idtt)
        {
            int d = Luoi().IndexOf(idtt);
            Goi("dataGridView_xem_ngay_RowHeaderMouseClick", null, new DataGridViewCellMouseEventArgs(-1, d, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            return d;
        }

        /// <summary>
        /// The admin password is entered first, then the chosen picker is changed and the save
        /// button pressed. The returned messages show whether the save went through.
        /// </summary>
        static List<string> Luu(string ten_o, string gio)
        {
            MatKhauQuanTri();
            Chay(() => O<DateTimePicker>(ten_o).Text = gio);
            Bam("btn_luu_sua_all");
            return LayThongBao();
        }

        /// <summary>
        /// Throws if the query returns no row.
        /// </summary>
        static object[] GiaTriDong(string du_lieu, string lenh) { return Sql(du_lieu, lenh).Rows[0].ItemArray; }

        /// <summary>
        /// A successful save raises three identical confirmation prompts followed by one success
        /// notice.
        /// </summary>
        static readonly string[] thanh_cong = { "CẢNH BÁO CẬP NHẬT|Bạn có chắc cập nhật lại giờ không", "CẢNH BÁO CẬP NHẬT|Bạn có chắc cập nhật lại giờ không",
            "CẢNH BÁO CẬP NHẬT|Bạn có chắc cập nhật lại giờ không", "THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN THÀNH CÔNG." };

        /// <summary>Nạp ngày 01/12/2026 đưa 16 dịch vụ có nhóm (khác nhóm 1) vào bảng theo máy và lưới, theo giờ bắt đầu</summary>
        [Fact]
        public void nap_ngay_dua_dich_vu_vao_bang_va_luoi()
        {
            // The SQL log box is cleared so the check at the end sees only text from this load.
            Chay(() => O<RichTextBox>("richTextBox_sql").Text = "");
            // An empty list means the load raised no message box.
            Assert.Empty(Nap("01/12/2026"));
            List<string> luoi = Luoi();
            Assert.Equal(16, luoi.Count);
            Assert.Equal(new[] { "ID018", "ID015", "ID001" }, luoi.Take(3));
            Assert.Equal("ID008", luoi.Last());
            Assert.DoesNotContain("ID010", luoi);
            Assert.DoesNotContain("ID011", luoi);
            // The grid and the per-machine table must hold the same ids. Both sides are sorted
            // because the grid is in start-time order.
            Assert.Equal(luoi.OrderBy(x => x), Bang().Keys.OrderBy(x => x));
            Assert.Equal("K02", Bang()["ID006"]["makhoa"]);
            // A service without a group code is written to the SQL log instead of being loaded.
            Assert.Contains("NS01 - Nội soi dạ dày (Không có mã nhóm)", Chay(() => O<RichTextBox>("richTextBox_sql").Text));
            Assert.Equal("HOÀN THÀNH QUÁ TRÌNH NẠP DỮ LIỆU", Chay(() => O<Label>("lbl_st").Text));
        }

        /// <summary>Loại dịch vụ CĐHA-TDCN / PTTT chỉ nạp phần của mình; ngày không có dịch vụ báo và để lưới trống</summary>
        [Fact]
        public void Nap_theo_loai_dich_vu_va_ngay_khong_co_dich_vu()
        {
            // Fourteen rows load when the type filter is set, and the surgery row ID020 is left
            // out.
            Assert.Empty(Nap("01/12/2026", "CĐHA-TDCN"));
            Assert.Equal(14, Luoi().Count);
            Assert.DoesNotContain("ID020", Luoi());
            Nap("01/12/2026", "Phẫu thuật - Thủ thuật");
            Assert.Equal(new[] { "ID020", "ID021" }, Luoi());
            // The surgery rows carry slip numbers from the surgery series, as the sophieu column
            // shows.
            Assert.Equal(new[] { "T26001", "T26002" }, Luoi("sophieu"));
            // A date with no services gives a single notice, and the rows from the previous load
            // are cleared.
            Assert.Equal(new[] { "Thông báo|Không có dữ liệu trong khoảng báo cáo" }, Nap("10/12/2026"));
            Assert.Empty(Luoi());
        }

        /// <summary>Nút Kiểm tra báo số lỗi, OK thì lưới chỉ còn các dòng có lỗi</summary>
        [Fact]
        public void kiem_tra_bao_so_loi_va_loc_loi()
        {
            Nap("01/12/2026");
            Bam("btn_kiem_tra_ngay");
            // The count is of errors, not rows: the next line shows 10 rows, because one row can
            // break several rules.
            Assert.Equal(new[] { "CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 12 lỗi. Bạn có muốn lọc lỗi không?" }, LayThongBao());
            // Sorted because the order of the filtered grid is not part of the check.
            Assert.Equal(new[] { "ID001", "ID002", "ID003", "ID004", "ID005", "ID006", "ID007", "ID008", "ID012", "ID021" }, Luoi().OrderBy(x => x));
        }

        /// <summary>Mỗi luật của kiem_tra("HN") bắt đúng dòng mẫu (cả trùng giờ bat_loi_trung 2), dòng sạch để trống; tự kiểm tra khi nạp, Cancel giữ cả lưới</summary>
        [Fact]
        public void Kiem_tra_bat_tung_luat_tren_dong_mau()
        {
            // Cancel on the error prompt leaves all 16 rows in the grid instead of filtering.
            TraLoi("phát hiện", DialogResult.Cancel);
            Assert.Equal(new[] { "CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 12 lỗi. Bạn có muốn lọc lỗi không?" }, Nap("01/12/2026", tu_kiem_tra: true));
            Assert.Equal(16, Luoi().Count);
            // Moving ID013 to 08:05 creates a new overlap with ID003, so the error count rises
            // from 12 to 13.
            Sql("XEM_GIO", "UPDATE " + BangTheoMay() + " SET ngaygiobd = '2026-12-01 08:05:00' WHERE idtt = 'ID013'");
            TraLoi("phát hiện", DialogResult.Cancel);
            Bam("btn_kiem_tra_ngay");
            // After the update the count rises to 13, one more than the first load.
            Assert.Contains("phát hiện 13 lỗi", LayThongBao().Single());
            Dictionary<string, DataRow> b = Bang();
            // b is a snapshot and must be read again after any new check.
            Func<string, string, string> o = (id, cot) => Convert.ToString(b[id][cot]);
            // Builds the "STT: n - slip" form that the overlap columns use to point at the other
            // row.
            Func<string, string> stt = id => "STT: " + o(id, "stt") + " - " + o(id, "sophieu");
            // ID001 points at ID003 for the start-time overlap and at ID002 for the
            // concurrent-time rule.
            Assert.Equal(new[] { "Lỗi: ", stt("ID003"), stt("ID002") }, new[] { o("ID001", "ketqua"), o("ID001", "trung"), o("ID001", "dongthoi") });
            // Both rules are two-sided: each partner row points back at ID001.
            Assert.Equal(stt("ID001"), o("ID003", "trung"));
            Assert.Equal(stt("ID001"), o("ID002", "dongthoi"));
            Assert.Equal(stt("ID003"), o("ID013", "trung"));
            Assert.Equal("Thiếu thời gian: 10", o("ID004", "ketqua"));
            Assert.Equal("Thiếu thời gian: 15", o("ID021", "ketqua"));
            Assert.Equal("Kết quả trống", o("ID005", "ketqua"));
            Assert.Equal("-Ngày kết thúc > ngày ra viện-Ngày bắt đầu > ngày ra viện", o("ID006", "ketqua"));
            Assert.Equal("-Ngày bắt đầu > ngày kết thúc", o("ID007", "ketqua"));
            Assert.Equal("Ngày BĐ khác ngày KT", o("ID008", "ketqua"));
            Assert.Equal("-Ngày chỉ định > ngày bắt đầu-Ngày chỉ định > ngày kết thúc", o("ID012", "ketqua"));
            // The clean row has empty text in all three result columns.
            Assert.Equal("", o("ID009", "ketqua") + o("ID009", "trung") + o("ID009", "dongthoi"));

            // Setting the order date a day after the service adds a second message to rows that
            // already had one. This shows how several messages are combined in one cell.
            Sql("XEM_GIO", "UPDATE " + BangTheoMay() + " SET ngaychidinh = '2026-12-02' WHERE idtt IN ('ID004', 'ID008')");
            TraLoi("phát hiện", DialogResult.Cancel);
            Bam("btn_kiem_tra_ngay");
            LayThongBao();
            b = Bang();
            // The dash-prefixed date messages come first, then ", " and the earlier message.
            Assert.Equal("-Ngày chỉ định > ngày bắt đầu-Ngày chỉ định > ngày kết thúc, Thiếu thời gian: 10", o("ID004", "ketqua"));
            Assert.Equal("-Ngày chỉ định > ngày bắt đầu, Ngày BĐ khác ngày KT", o("ID008", "ketqua"));
        }

        /// <summary>Mở cbo_khoa_all nạp khoa; lọc lỗi theo khoa đã chọn ("tên (mã)" → lbl_ma_khoa)</summary>
        [Fact]
        public void Loc_loi_theo_khoa()
        {
            Nap("01/12/2026");
            TraLoi("phát hiện", DialogResult.Cancel);
            Bam("btn_kiem_tra_ngay");
            try
            {
                // Calling this click handler fills the department combo, so the item below can be
                // selected.
                Goi("cbo_loai_kt_ngay_MouseClick", null, null);
                Chay(() => O<ComboBox>("cbo_khoa_all").SelectedItem = "Khoa Ngoại (K02)");
                // Choosing "name (code)" puts the code in parentheses into lbl_ma_khoa.
                Assert.Equal("K02", Chay(() => O<Label>("lbl_ma_khoa").Text));
                Bam("btn_loc_loi_all");
                // Only K02 rows that have errors remain after filtering.
                Assert.Equal(new[] { "ID003", "ID006", "ID012", "ID021" }, Luoi().OrderBy(x => x));
            }
            finally { Chay(() => O<ComboBox>("cbo_khoa_all").Text = ""); }
        }

        /// <summary>Bấm đầu dòng điền ô sửa, chọn BS/KTV từ danh sách, lưu vào dalam, dsbn (HA), bảng theo máy và đúng dòng lưới đã sửa</summary>
        [Fact]
        public void sua_dong_luu_vao_HIS_bang_va_dung_dong_luoi()
        {
            Nap("01/12/2026");
            int d = ChonDong("ID009");
            try
            {
                // The handler stores the clicked row index in form.dongchon.
                Assert.Equal(d, form.dongchon);
                Assert.Equal(new[] { "01/12/2026 13:00", "01/12/2026 13:10", "1001", "NGUYỄN VĂN AN", "1002", "TRẦN THỊ BÌNH", "M01", "Máy X-quang kỹ thuật số", "ID009", "D26006", "2600000106" },
                    Chay(() => new[] { "DT_gio_bd_all", "DT_gio_kt_all", "txt_ma_bs_all", "cbo_ten_bs_all", "txt_ma_ktv_all", "cbo_ten_ktv_all", "txt_ma_may_all", "cbo_ten_may_all", "lbl_idtt_all", "lbl_sophieu_all", "lbl_makcb_all" }.Select(t => O<Control>(t).Text).ToArray()));
                // The dropdown handler loads the staff list, so both items below exist.
                Goi("cbo_ten_bs_all_DropDown", null, EventArgs.Empty);
                Chay(() => O<ComboBox>("cbo_ten_bs_all").SelectedItem = "Vũ Văn Giang (1005)");
                Chay(() => O<ComboBox>("cbo_ten_ktv_all").SelectedItem = "Phạm Thị Dung (1004)");
                // Picking "Name (code)" writes the code into the matching code box: 1005 for the
                // doctor and 1004 for the technician.
                Assert.Equal("1005 1004", Chay(() => O<TextBox>("txt_ma_bs_all").Text + " " + O<TextBox>("txt_ma_ktv_all").Text));
                Assert.Equal(thanh_cong, Luu("DT_gio_kt_all", "01/12/2026 13:20"));
                // dalam keeps only the time of day, on a 1900-01-01 date, together with both staff
                // codes.
                Assert.Equal(new object[] { new DateTime(1900, 1, 1, 13, 20, 0), "1005", "1004" }, GiaTriDong("HIS_ST", "SELECT gio, manv, manvktv FROM dalam WHERE idtt = 'ID009'"));
                // dsbn keeps the full date and time.
                Assert.Equal(new DateTime(2026, 12, 1, 13, 20, 0), GiaTriDong("HIS_HA", "SELECT giolap FROM dsbn WHERE idtt = 'ID009'")[0]);
                Assert.Equal(new DateTime(2026, 12, 1, 13, 20, 0), Bang()["ID009"]["ngaygiokt"]);
                Assert.Equal("ID009", Luoi()[d]);
                // Exactly one grid row shows the new end time, and it is row d. This proves the
                // save updated the clicked row and no other.
                Assert.Equal(new[] { d }, Luoi("ngaygiokt_all").Select((g, i) => g == "01/12/2026 13:20:00" ? i : -1).Where(i => i >= 0));
            }
            finally
            {
                // Puts back the seed times 13:00–13:10, staff 1001/1002 and machine M01, so later
                // tests load the same data.
                Sql("HIS_ST", "UPDATE dalam SET ngaygiobd = '2026-12-01 13:00:00', ngay = '2026-12-01', gio = '1900-01-01 13:10:00', manv = '1001', manvktv = '1002', InstrumentID = 'M01' WHERE idtt = 'ID009'");
                Sql("HIS_HA", "UPDATE dsbn SET NgayLap = '2026-12-01', giolap = '2026-12-01 13:10:00' WHERE idtt = 'ID009'");
            }
        }

        /// <summary>Lưu bị từ chối E002 (bắt đầu sau kết thúc), Cancel ở xác nhận đầu không lưu; "Tự động lưu" lưu sớm một phút ngay khi bấm dòng</summary>
        [Fact]
        public void Luu_tu_choi_E002_huy_xac_nhan_va_tu_dong_luu()
        {
            Nap("01/12/2026");
            ChonDong("ID001");
            // A start of 08:30, later than ID001's end, is refused with E002 before any
            // confirmation prompt appears.
            Assert.Equal(new[] { "LỖI LƯU GIỜ CLS|NGÀY BẮT ĐẦU LỚN HƠN NGÀY KẾT THÚC", "THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN KHÔNG THÀNH CÔNG. MÃ: E002" }, Luu("DT_gio_bd_all", "01/12/2026 08:30"));
            // The row is clicked again so the edit fields hold the stored values again.
            ChonDong("ID001");
            TraLoi("Bạn có chắc", DialogResult.Cancel);
            Assert.Single(Luu("DT_gio_kt_all", "01/12/2026 08:40"));
            Assert.Equal(new DateTime(1900, 1, 1, 8, 10, 0), GiaTriDong("HIS_ST", "SELECT gio FROM dalam WHERE idtt = 'ID001'")[0]);
            try
            {
                MatKhauQuanTri();
                Chay(() => O<CheckBox>("chk_auto_save").Checked = true);
                // With auto-save on, clicking the row alone runs the whole save and raises the
                // success sequence.
                int d = ChonDong("ID004");
                Assert.Equal(thanh_cong, LayThongBao());
                // The seed end time is 09:03, restored in finally, and the auto-save stores 09:02,
                // one minute earlier.
                Assert.Equal(new DateTime(1900, 1, 1, 9, 2, 0), GiaTriDong("HIS_ST", "SELECT gio FROM dalam WHERE idtt = 'ID004'")[0]);
                Assert.Equal("01/12/2026 09:02:00", Luoi("ngaygiokt_all")[d]);
            }
            finally
            {
                Chay(() => O<CheckBox>("chk_auto_save").Checked = false);
                Sql("HIS_ST", "UPDATE dalam SET ngaygiobd = '2026-12-01 09:00:00', ngay = '2026-12-01', gio = '1900-01-01 09:03:00' WHERE idtt = 'ID004'");
                Sql("HIS_HA", "UPDATE dsbn SET NgayLap = '2026-12-01', giolap = '2026-12-01 09:03:00' WHERE idtt = 'ID004'");
            }
        }

        /// <summary>Sửa phiếu phẫu thuật (3.0: phauthuat, nguoithuchien) hết lỗi thiếu thời gian, kiểm tra lại được lời chúc mừng</summary>
        [Fact]
        public void Sua_phieu_phau_thuat_kiem_tra_lai_het_loi()
        {
            // With auto-check on and the prompt answered by default, only the surgery row with an
            // error stays in the grid.
            Nap("01/12/2026", "Phẫu thuật - Thủ thuật", true);
            Assert.Equal(new[] { "ID021" }, Luoi());
            try
            {
                ChonDong("ID021");
                // A new performer code is set along with the end time, so both tables are updated.
                Chay(() => O<TextBox>("txt_ma_bs_all").Text = "1003");
                Assert.Equal(thanh_cong, Luu("DT_gio_kt_all", "01/12/2026 11:20"));
                Assert.Equal(new DateTime(2026, 12, 1, 11, 20, 0), GiaTriDong("HIS_ST", "SELECT ngaygioktmo FROM phauthuat WHERE sophieu = 'T26002'")[0]);
                Assert.Equal("1003", GiaTriDong("HIS_ST", "SELECT manv FROM nguoithuchien WHERE sophieu = 'T26002'")[0]);
                GhiUpdateXml(phien_ban);
                Bam("btn_kiem_tra_ngay");
                // After the fix the check finds no error and shows the congratulation message.
                Assert.Contains("XIN CHÚC MỪNG BẠN", LayThongBao().Single());
            }
            finally
            {
                // Restores the seed surgery times 11:00–11:05 and performer 1004.
                Sql("HIS_ST", "UPDATE phauthuat SET ngaygiobdmo = '2026-12-01 11:00:00', ngaygioktmo = '2026-12-01 11:05:00' WHERE sophieu = 'T26002'");
                Sql("HIS_ST", "UPDATE nguoithuchien SET manv = '1004' WHERE sophieu = 'T26002'");
            }
        }

        /// <summary>HIS 6.0: nạp ketquacls và phauthuat, kiểm tra, lưu giờ vào ketquacls và dòng lưới đã sửa</summary>
        [Fact]
        public void Nhanh_6_0_nap_kiem_tra_va_luu()
        {
            // Switches to the 6.0 layout and its database. The constructor switches back for the
            // next test.
            MoKhoa("6.0", "HIS_V6");
            Nap("01/12/2026");
            Assert.Equal(new[] { "CT601", "CT603", "CT602", "TT603", "CT604" }, Luoi());
            Bam("btn_kiem_tra_ngay");
            Assert.Contains("phát hiện 5 lỗi", LayThongBao().Single());
            Dictionary<string, DataRow> b = Bang();
            Assert.Equal("Ngày BĐ khác ngày KT", b["CT604"]["ketqua"]);
            // The 6.0 rows use the same "STT: n - slip" reference form as 3.0.
            Assert.Equal("STT: " + b["CT603"]["stt"] + " - D60002", b["CT601"]["trung"]);
            Assert.Equal("STT: " + b["CT602"]["stt"] + " - D60001", b["CT601"]["dongthoi"]);
            // The surgery row TT603 passes every rule.
            Assert.Equal("", b["TT603"]["ketqua"]);
            int d = ChonDong("CT603");
            try
            {
                Assert.Equal(thanh_cong, Luu("DT_gio_kt_all", "01/12/2026 09:15"));
                // ketquacls keeps its start 08:05 and performer 1001, and only the end field
                // ngaylam takes 09:15.
                Assert.Equal(new object[] { new DateTime(2026, 12, 1, 8, 5, 0), new DateTime(2026, 12, 1, 9, 15, 0), "1001" }, GiaTriDong("HIS_V6", "SELECT ngayth, ngaylam, manvlam FROM ketquacls WHERE mathanhtoanct = 'CT603'"));
                Assert.Equal("01/12/2026 09:15:00", Luoi("ngaygiokt_all")[d]);
            }
            finally { Sql("HIS_V6", "UPDATE ketquacls SET ngayth = '2026-12-01 08:05:00', ngaylam = '2026-12-01 08:12:00', manvlam = '1001', maktvlam = '1002', InstrumentID = 'M01' WHERE mathanhtoanct = 'CT603'"); }

            // Ngày duyệt mổ sau giờ bắt đầu: E001, không lưu cả khi đổi bác sĩ thực hiện
            Sql("HIS_V6", "UPDATE phauthuat SET ngayduyetmo = '2026-12-01 09:45:00' WHERE sophieu = 'T60001'");
            try
            {
                // Reloaded so the row reflects the changed approval date.
                Nap("01/12/2026");
                ChonDong("TT603");
                Chay(() => O<TextBox>("txt_ma_bs_all").Text = "1004");
                Assert.Equal(new[] { "LỖI LƯU GIỜ PTTT|NGÀY DUYỆT MỔ LỚN HƠN NGÀY BẮT ĐẦU MỔ", "THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN KHÔNG THÀNH CÔNG. MÃ: E001" }, Luu("DT_gio_kt_all", "01/12/2026 10:40"));
                // The refused save also leaves the performer unchanged, even though a new doctor
                // code was entered.
                Assert.Equal("1003", Dong("HIS_V6", "SELECT manv FROM phauthuatthuchien WHERE maphauthuat = 'PT601'"));
            }
            finally { Sql("HIS_V6", "UPDATE phauthuat SET ngayduyetmo = '2026-12-01 07:00:00', ngayketthucmo = '2026-12-01 10:30:00' WHERE sophieu = 'T60001'; UPDATE phauthuatthuchien SET manv = '1003' WHERE maphauthuat = 'PT601'"); }
        }

        /// <summary>Chèn vào bảng theo máy lỗi (mã khoa quá dài), lọc lỗi và hiện lưới khi bảng mất: báo lỗi, lần sau vẫn chạy</summary>
        [Fact]
        public void Loi_tren_bang_theo_may_khong_chan_lan_sau()
        {
            // A four-character department code on slip D26001 makes its insert into the
            // per-machine table fail.
            Sql("HIS_ST", "UPDATE thanhtoan SET makkn = 'K004' WHERE sophieu = 'D26001'");
            try
            {
                List<string> tb = Nap("01/12/2026");
                // The insert error is reported, but showing the grid still works, so no EL_11
                // message appears.
                Assert.Contains(tb, t => t.StartsWith("*LỖI INSERT 2*|"));
                Assert.DoesNotContain(tb, t => t.Contains("EL_11"));
            }
            finally { Sql("HIS_ST", "UPDATE thanhtoan SET makkn = 'K04' WHERE sophieu = 'D26001'"); }
            Nap("01/12/2026");
            // Filtering while the table is missing fails with EL_12. The next press at 293 works
            // and shows no message.
            KhiMatBang("XEM_GIO", BangTheoMay(), () => Bam("btn_loc_loi_all"));
            Assert.StartsWith("LỖI KHI LỌC LỖI EL_12|", LayThongBao().Single());
            Bam("btn_loc_loi_all");
            Assert.Empty(LayThongBao());
            // The grid fill fails with EL_11 while the table is missing. A second call succeeds
            // and shows all 16 rows.
            KhiMatBang("XEM_GIO", BangTheoMay(), () => Goi("dua_ra_dataGridView", "HN"));
            Assert.StartsWith("LỖI THỰC THI CLS EL_11|", LayThongBao().Single());
            Goi("dua_ra_dataGridView", "HN");
            Assert.Empty(LayThongBao());
            Assert.Equal(16, Luoi().Count);
        }

        /// <summary>Danh sách BS/KTV và tên cán bộ theo mã nạp lại được sau một lần lỗi</summary>
        [Fact]
        public void Danh_sach_va_ten_can_bo_nap_lai_sau_loi()
        {
            // With the staff table missing, the dropdown raises two messages.
            KhiMatBang("HIS_ST", "dmnhanvien", () => Goi("cbo_ten_bs_all_DropDown", null, EventArgs.Empty));
            Assert.Equal(new[] { "THÔNG BÁO", "" }, LayThongBao().Select(t => t.Split('|')[0]));
            // A second dropdown after the failure loads the list again, as the check at 314
            // confirms.
            Goi("cbo_ten_bs_all_DropDown", null, EventArgs.Empty);
            KhiMatBang("HIS_ST", "dmnhanvien", () => Chay(() => O<TextBox>("txt_ma_bs_all").Text = "1005"));
            // Typing a code while the staff table is missing reports "Lỗi tìm nhân viên".
            Assert.StartsWith("THÔNG BÁO|Lỗi tìm nhân viên: ", LayThongBao().Single());
            // Once the table is back, typing a code fills the name again.
            Chay(() => O<TextBox>("txt_ma_bs_all").Text = "1006");
            Assert.Empty(LayThongBao());
            Assert.Equal("ĐỖ THỊ HOA", Chay(() => O<ComboBox>("cbo_ten_bs_all").Text));
            Assert.Contains("Vũ Văn Giang (1005)", Chay(() => O<ComboBox>("cbo_ten_bs_all").Items.Cast<string>().ToList()));
        }
    }
}

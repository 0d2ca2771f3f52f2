/*
 * Tests the daily visit schedule: choosing the tab and a doctor, viewing one day in a chosen sort
 * order, and the text each row gets from the time-overlap rules. Xem turns the grid into rows of
 * six strings, and KetQua maps them by KCB code to their result text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Lịch khám trong ngày theo bác sĩ và các luật trùng giờ khám</summary>
    public class LichKhamTests
    {
        public LichKhamTests() { BatDau(); MoKhoa(); }

        static void ChonTab()
        {
            // Moving to index 0 first makes the schedule tab selection a change, even when that
            // tab is already open.
            Chay(() => { TabControl t = O<TabControl>("tabControl"); t.SelectedIndex = 0; t.SelectedTab = t.TabPages.Cast<TabPage>().First(p => p.Text == "Xem lịch khám"); });
        }

        static void ChonBacSi(string ten)
        {
            // The code box is cleared first, so the code shown afterwards comes from the chosen
            // name.
            Chay(() => { O<TextBox>("txt_ma_bs_kb").Text = ""; O<ComboBox>("cbo_ten_bs_kham").SelectedItem = ten; });
        }

        /// <summary>Xem lịch ngày 01/12/2026; trả về các hàng: STT, mã KCB, giờ BĐ, kê đơn, KT, kết quả</summary>
        static List<string[]> Xem(string sap_xep)
        {
            // The date is given as DateTime.ToString, so it follows the current culture's format.
            Chay(() => { O<ComboBox>("cbo_dang_sap_xep").SelectedItem = sap_xep; O<ChonNgayGio>("date_ngay_kham").Text = new DateTime(2026, 12, 1).ToString(); });
            Bam("bnt_xem_lich_kham");
            return Chay(() => O<DataGridView>("dataGridView_lich_kham").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Select(r => new[] { "stt_kham", "makcb_kham", "ngaygiobdkham", "ngaygiokedon", "ngaygioktkham", "ket_qua_kham" }
                .Select(c => r.Cells[c].Value.ToString()).ToArray()).ToList());
        }

        /// <summary>
        /// A repeated KCB code would make ToDictionary throw.
        /// </summary>
        static Dictionary<string, string> KetQua(List<string[]> ds) { return ds.ToDictionary(d => d[1], d => d[5]); }

        [Fact]
        public void chon_tab_chon_bac_si_xem_lich_kham()
        {
            // Opening the tab twice must not add the doctors to the list twice, as the next lines
            // check.
            ChonTab(); ChonTab();
            Assert.Equal(3, Chay(() => O<ComboBox>("cbo_dang_sap_xep").SelectedIndex));
            Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy"), Chay(() => O<ChonNgayGio>("date_ngay_kham").Text));
            Assert.Equal(new[] { "Đỗ Thị Hoa", "Vũ Văn Giang" }, Chay(() => O<ComboBox>("cbo_ten_bs_kham").Items.Cast<string>().ToArray()));
            ChonBacSi("Vũ Văn Giang");
            Assert.Equal("1005", Chay(() => O<TextBox>("txt_ma_bs_kb").Text));
            List<string[]> ds = Xem("Ngày giờ kết thúc khám");
            Assert.Equal(new[] { "1", "2600000120", "01/12/2026 08:00:00", "01/12/2026 08:20:00", "01/12/2026 08:40:00" }, ds[0].Take(5));
            Assert.Equal(new[] { "2600000120", "2600000121", "2600000122" }, ds.Select(d => d[1]));
            Assert.Equal("2/2", Chay(() => O<Label>("label52").Text));
            // The view also writes one row per visit of doctor 1005 into temp_gio_kham.
            Assert.Equal(3, Sql("XEM_GIO", "SELECT makcb FROM temp_gio_kham WHERE manv = '1005'").Rows.Count);
            Assert.Empty(LayThongBao());
        }

        [Fact]
        public void luat_trung_gio_OK_khong_gio_ra_va_thu_tu_sap_xep()
        {
            // An empty doctor code shows the visits of all doctors.
            Chay(() => O<TextBox>("txt_ma_bs_kb").Text = "");
            List<string[]> ds = Xem("Ngày giờ kết thúc khám");
            Assert.Equal(new[] { "2600000124", "2600000120", "2600000121", "2600000122", "2600000123" }, ds.Select(d => d[1]));
            // The result text names the rule and the STT of the row it clashes with. A row that
            // passes every rule shows "OK" or an empty text.
            Assert.Equal(new[] { "", "Giờ BĐ khám trùng giờ BĐ khám STT 3, Giờ kê đơn & kết thúc trùng giờ BĐ khám STT 4",
                "Giờ BĐ khám trùng giờ BĐ khám STT 2", "Giờ BĐ khám trong khoảng khung giờ kê đơn & kết thúc STT 2", "OK" }, ds.Select(d => d[5]));
            ds = Xem("Ngày giờ kê đơn");
            Assert.Equal(new[] { "2600000120", "2600000121", "2600000122", "2600000123", "2600000124" }, ds.Select(d => d[1]));
            // STT is renumbered 1 to 5 in the new sort order.
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, ds.Select(d => d[0]));
            Assert.Equal("Giờ BĐ khám trong khoảng khung giờ kê đơn & kết thúc STT 1", ds[2][5]);
            Assert.Empty(LayThongBao());
        }

        [Fact]
        public void gio_ra_vien_noi_tru_va_bang_ra_vien_khong_co()
        {
            Chay(() => O<TextBox>("txt_ma_bs_kb").Text = "");
            try
            {
                // Không có bảng đơn thuốc: chỉ báo lỗi giờ kê đơn, các giờ khác vẫn nạp
                List<string[]> ds_loi = null;
                // With the prescription table missing, each of the five visits reports E_RV_001.
                // The other times still load, so four rows have an end time but no prescription
                // time.
                KhiMatBang("HIS_ST", "donthuoc", () => ds_loi = Xem("Ngày giờ kê đơn"));
                List<string> tb_loi = LayThongBao();
                Assert.Equal(5, tb_loi.Count);
                Assert.All(tb_loi, t => Assert.StartsWith("LỖI E_RV_001|", t));
                Assert.Equal(4, ds_loi.Count(d => d[3] == "" && d[4] != ""));

                // With chk_rvnt on, three of the visits no longer show a clash.
                Chay(() => O<CheckBox>("chk_rvnt").Checked = true);
                Dictionary<string, string> kq = KetQua(Xem("Ngày giờ kê đơn"));
                Assert.Equal("Giờ BĐ khám trùng giờ BĐ khám STT 2", kq["2600000120"]);
                Assert.Equal("", kq["2600000122"]);
                Assert.Equal("", kq["2600000123"]);
                Assert.Equal("", kq["2600000124"]);
                // A table name that does not exist gives one E_RV_003 per visit. Start times still
                // load, but every end time is empty.
                Chay(() => { O<CheckBox>("chk_rvnt").Checked = false; O<TextBox>("txt_bang_ra_vien").Text = "khong_co"; });
                List<string[]> ds = Xem("Ngày giờ kê đơn");
                List<string> tb = LayThongBao();
                Assert.Equal(5, tb.Count(t => t.StartsWith("LỖI E_RV_003|Không nạp được giờ ra viện")));
                Assert.DoesNotContain(tb, t => t.Contains("E_KB_003"));
                Assert.Equal(5, ds.Count(d => d[2] != "" && d[4] == ""));
            }
            finally { Chay(() => { O<CheckBox>("chk_rvnt").Checked = false; O<TextBox>("txt_bang_ra_vien").Text = "thanhtoanrv"; }); }
        }

        [Fact]
        public void his_6_0_lich_kham_va_trung_gio()
        {
            try
            {
                // Switches to 6.0. finally switches back so the other tests run on the default
                // setup.
                MoKhoa("6.0", "HIS_V6");
                ChonTab();
                Assert.Equal(new[] { "Vũ Văn Giang" }, Chay(() => O<ComboBox>("cbo_ten_bs_kham").Items.Cast<string>().ToArray()));
                ChonBacSi("Vũ Văn Giang");
                Assert.Equal("1005", Chay(() => O<TextBox>("txt_ma_bs_kb").Text));
                List<string[]> ds = Xem("Ngày giờ BĐ khám");
                Assert.Equal(new[] { "2", "2600000205", "01/12/2026 08:30:00", "01/12/2026 09:00:00", "01/12/2026 09:10:00",
                    "Giờ BĐ khám trong khoảng khung giờ kê đơn & kết thúc STT 1" }, ds[1]);
                Assert.Equal("Giờ kê đơn & kết thúc trùng giờ BĐ khám STT 2", ds[0][5]);
                Assert.Empty(LayThongBao());
            }
            finally { MoKhoa(); }
        }
    }
}

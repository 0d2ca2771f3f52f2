/*
 * Tests the bed tab: it chooses department K02, loads the beds of a day and checks each admission
 * row, the quoted bed list and the free-bed list. NapGiuong sets the day, clicks load and reads
 * six columns of every row, and GiuongTrong splits the free-bed box into lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Giường của khoa trong ngày: giường trùng, số thẻ, giường trống</summary>
    public class GiuongTests
    {
        public GiuongTests() { BatDau(); MoKhoa(); }

        /// <summary>Nạp giường của ngày; trả về các hàng: STT, mã KCB, số giường, mã giường, đối tượng, trạng thái</summary>
        static List<string[]> NapGiuong(DateTime ngay)
        {
            // The text comes from DateTime.ToString in the current culture.
            Chay(() => O<ChonNgayGio>("dateTimePicker_giuong").Text = ngay.ToString());
            Bam("btn_nap_giuong");
            // A null cell becomes an empty string, so a row with no status reads as "".
            return Chay(() => O<DataGridView>("dataGridView_giuong").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Select(r => new[] { "stt", "makcb_g", "sogiuong", "magiuong", "doituong", "trangthai" }
                .Select(c => (r.Cells[c].Value ?? "").ToString()).ToArray()).ToList());
        }

        static string[] GiuongTrong()
        {
            // Splits on CR or LF and drops empty entries, so CRLF endings leave no blank items.
            return Chay(() => O<RichTextBox>("richTextBox_giuong_trong").Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void chon_khoa_nap_giuong_ngay_01_12()
        {
            // Lần nạp khoa đầu lỗi (không có bảng xếp giường): báo, lần bấm sau nạp lại được
            Chay(() => { form.load_dskhoa_giuong = 0; O<ComboBox>("cbo_khoa_xep_giuong").Items.Clear(); });
            // With xepphonggiuong moved away, the department load reports three messages.
            KhiMatBang("HIS_ST", "xepphonggiuong", () => Goi("cbo_khoa_xep_giuong_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Equal(3, LayThongBao().Count);
            for (int i = 0; i < 2; i++) Goi("cbo_khoa_xep_giuong_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy"), Chay(() => O<ChonNgayGio>("dateTimePicker_giuong").Text));
            Assert.Equal(new[] { "Khoa Ngoại (K02)" }, Chay(() => O<ComboBox>("cbo_khoa_xep_giuong").Items.Cast<string>().ToArray()));
            // Going through -1 makes index 0 a real change, so SelectedIndexChanged fires even
            // when item 0 was already selected.
            Chay(() => { O<ComboBox>("cbo_khoa_xep_giuong").SelectedIndex = -1; O<ComboBox>("cbo_khoa_xep_giuong").SelectedIndex = 0; });
            Assert.Equal("K02", Chay(() => O<Label>("label_ma_kk_giuong").Text));
            List<string[]> ds = NapGiuong(new DateTime(2026, 12, 1));
            // Rows two and three share bed G02.
            Assert.Equal(new[] { "1|2600000102|01|G01", "2|2600000104|02|G02", "3|2600000106|02|G02" }, ds.Select(d => string.Join("|", d.Take(4))));
            Assert.Equal("'G01','G02','G02'", Chay(() => O<RichTextBox>("richTextBox1").Text));
            Assert.Equal(new[] { "03", "04", "05" }, GiuongTrong());
            Assert.Empty(LayThongBao());
        }

        [Fact]
        public void giuong_trung_so_the_vien_phi_va_ngay_truoc_khi_nam()
        {
            // Sets the department code label directly, without going through the combo.
            Chay(() => O<Label>("label_ma_kk_giuong").Text = "K02");
            List<string[]> ds = NapGiuong(new DateTime(2026, 12, 1));
            // Both admissions on G02 are marked Trùng; the first one, alone on G01, has no status.
            Assert.Equal(new[] { "", "Trùng", "Trùng" }, ds.Select(d => d[5]));
            Assert.Equal(new[] { "GD479797912345678", "HT279017900000001", "Viện phí" }, ds.Select(d => d[4]));
            // On 29/11/2026 only 2600000102 has a bed, so G02 is free that day and 02 joins the
            // free list.
            ds = NapGiuong(new DateTime(2026, 11, 29));
            Assert.Equal(new[] { "2600000102" }, ds.Select(d => d[1]));
            Assert.Equal("", ds[0][5]);
            Assert.Equal("'G01'", Chay(() => O<RichTextBox>("richTextBox1").Text));
            Assert.Equal(new[] { "02", "03", "04", "05" }, GiuongTrong());
            Assert.Empty(LayThongBao());
        }
    }
}

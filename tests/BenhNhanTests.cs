/*
 * xUnit tests drive the patient tab of the WinForms program through the ChuongTrinh helpers.
 * Control text is set or read inside Chay, event handlers are called by name with Goi, and buttons
 * are pressed with Bam. The messages the program shows come back from LayThongBao as strings
 * compared in the form title|text. Outcomes are checked in control text, grid columns and rows
 * read with Sql or Dong from the XEM_GIO, HIS_ST, HIS_HA and HIS_V6 databases. The per-machine
 * table is named BangTheoMay() plus BN. Tests that change settings or seed rows put them back in
 * finally blocks, so the data is restored even when an assertion fails.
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
    /// <summary>Tab bệnh nhân: xem và kiểm tra dịch vụ của một bệnh nhân, sửa giờ ("BN")</summary>
    public class BenhNhanTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so BatDau and MoKhoa run again before each
        /// one.
        /// </summary>
        public BenhNhanTests() { BatDau(); MoKhoa(); }

        static string Chu(string ten) { return Chay(() => O<Control>(ten).Text); }

        static List<string> Cot(string cot)
        {
            // The placeholder new row is skipped, and Convert.ToString turns a null cell into an
            // empty string, so the list has one entry per data row.
            return Chay(() => O<DataGridView>("dataGridView_cls_bn").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[cot].Value)).ToList());
        }

        static List<string> Xem(string ma)
        {
            // Pressing Enter in the code box is simulated by calling its KeyDown handler directly.
            // The returned list holds whatever messages the lookup raised, so an empty list means
            // the lookup showed none.
            Chay(() => O<TextBox>("txt_makcb").Text = ma);
            Goi("txt_makcb_KeyDown", null, new KeyEventArgs(Keys.Enter));
            return LayThongBao();
        }

        static List<string> KiemTra(string ma)
        {
            // The lookup's messages are collected inside Xem and dropped, so the list returned
            // below holds only what the check itself showed.
            Xem(ma);
            Chay(() =>
            {
                // The log is cleared and all four rule boxes are ticked, so every assertion on the
                // log sees only this run of all rules. chk_khong_hoi is unticked, so the prompt
                // about filtering errors is shown and can be asserted.
                O<RichTextBox>("richTextBox_log_loi_bn").Text = "";
                foreach (string o in new[] { "chk_trung_gio_bn", "chk_dong_thoi_bn", "chk_thoi_gian_bn", "chk_mo_ta_bn" }) O<CheckBox>(o).Checked = true;
                O<CheckBox>("chk_khong_hoi").Checked = false;
            });
            Bam("button_kt_bn");
            return LayThongBao();
        }

        static Dictionary<string, string> KetQua()
        {
            // The result is keyed by idtt; ToDictionary throws if two rows share an idtt.
            return Sql("XEM_GIO", "SELECT idtt, ketqua FROM " + BangTheoMay() + "BN").Rows.Cast<DataRow>().ToDictionary(r => r[0].ToString(), r => r[1].ToString());
        }

        /// <summary>Mã có dấu cách + Enter, rồi nút Xem: tên, dịch vụ CLS và PTTT vào bảng BN và lưới; COPY mã</summary>
        [Fact]
        public void xem_bn_hien_ten_va_dich_vu()
        {
            // The space is stripped: "26000 00101" ends up as "2600000101" in the box.
            Assert.Empty(Xem("26000 00101"));
            Assert.Equal("2600000101", Chu("txt_makcb"));
            Assert.Equal("NGUYỄN VĂN HÙNG", Chu("txt_ho_ten_bn"));
            Assert.Equal(new[] { "ID001", "ID002" }, Cot("idtt"));
            Assert.Equal(2, Sql("XEM_GIO", "SELECT stt FROM " + BangTheoMay() + "BN").Rows.Count);
            Bam("lbl_copy_makcb");
            // After the click, the label text and the clipboard are read in one call, giving "ĐÃ
            // COPY" plus the copied code.
            Assert.Equal("ĐÃ COPY 2600000101", Chay(() => O<Label>("lbl_copy_makcb").Text + " " + Clipboard.GetText()));

            Chay(() => O<TextBox>("txt_makcb").Text = "2600000111");
            // Editing the code resets the label back to COPY before anything is copied.
            Assert.Equal("COPY", Chu("lbl_copy_makcb"));
            Bam("button_xem_bn");
            Assert.Empty(LayThongBao());
            Assert.Equal("NGÔ VĂN TÀI", Chu("txt_ho_ten_bn"));
            Assert.Equal(new[] { "T26001", "T26002" }, Cot("sophieu"));
        }

        /// <summary>lay_ten_bn: mã ngắn thêm năm và số 0, mã không phải số và mã không có bệnh nhân</summary>
        [Fact]
        public void ma_kcb_ngan_them_nam_ma_sai_va_khong_tim_thay()
        {
            // The expected prefix depends on the current year. In 2026, "999" becomes "26" +
            // "00000999" = "2600000999", while the eight digits "12345678" get only the prefix and
            // become "2612345678".
            string nam = DateTime.Now.ToString("yy");
            Assert.Equal(new[] { "THÔNG BÁO|Không tìm thấy bệnh nhân:" }, Xem("999"));
            Assert.Equal(nam + "00000999", Chu("txt_makcb"));
            Xem("12345678");
            Assert.Equal(nam + "12345678", Chu("txt_makcb"));
            // A non-numeric code stays as typed, raises the format message before the not-found
            // one, and leaves the name box empty.
            Assert.Equal(new[] { "Thông báo|Mã KCB không đúng định dạng.", "THÔNG BÁO|Không tìm thấy bệnh nhân:" }, Xem("abc"));
            Assert.Equal("abc", Chu("txt_makcb"));
            Assert.Equal("", Chu("txt_ho_ten_bn"));
        }

        /// <summary>Kiểm tra BN 2600000101 (3.0): trùng giờ với BN khác (XN01 miễn), đồng thời, thuốc không thầu, thẻ tạm</summary>
        [Fact]
        public void kiem_tra_bn_trung_gio_dong_thoi_thuoc_the_tam()
        {
            List<string> tb = KiemTra("2600000101");
            // The check of 2600000101 reports 6 errors in the filter prompt.
            Assert.Contains("CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 6 lỗi. Bạn có muốn lọc lỗi không?", tb);
            Dictionary<string, string> kq = KetQua();
            Assert.StartsWith("Trùng giờ  (-1001-1002: 2600000102 - D26002 - Chụp X-quang ngực thẳng)", kq["ID001"]);
            foreach (string bn in new[] { "2600000108", "2600000109", "2600000110" }) Assert.Contains("(-1001: " + bn, kq["ID001"]);
            // 2600000106 overlaps ID001 in time but must not be listed as an overlap.
            Assert.DoesNotContain("2600000106", kq["ID001"]);
            Assert.EndsWith(", Thực hiện đồng thời: Siêu âm ổ bụng - D26001", kq["ID001"]);
            Assert.Equal("Thực hiện đồng thời: Chụp X-quang ngực thẳng - D26001", kq["ID002"]);
            Assert.Equal(new[] { kq["ID001"], kq["ID002"] }, Cot("ketqua"));
            string nhat_ky = Chu("richTextBox_log_loi_bn");
            Assert.Contains("1 - Chụp X-quang ngực thẳng - Trùng giờ  (-1001: 2600000110 - D26010 - Điện tim thường)", nhat_ky);
            Assert.Contains("2 - Siêu âm ổ bụng Thực hiện đồng thời: Chụp X-quang ngực thẳng1", nhat_ky);
            Assert.Contains("\n - Ngày 01/12/2026 - D26001 - Paracetamol 500mg - TH01 (Thông tin thầu trống)", nhat_ky);
            Assert.DoesNotContain("Oxy", nhat_ky);
            Assert.DoesNotContain("Bơm tiêm", nhat_ky);
            Assert.EndsWith("* Kiểm tra kỹ mã thẻ tạm, BN đang được chọn trạng thải thẻ BHYT là thẻ tạm", nhat_ky);

            // Cột mã thuốc sai: kiểm tra thuốc báo lỗi, kiểm tra thẻ tạm sau đó vẫn chạy
            try
            {
                // The drug code column is pointed at a column that does not exist. The drug check
                // must fail with E0541, no E0073 may appear, and the temporary-card note must
                // still end the log. The finally block restores dm.mabhyt for later tests.
                Chay(() => O<TextBox>("txt_ten_cot_ma_thuoc").Text = "dm.khong_co");
                tb = KiemTra("2600000101");
                Assert.Contains(tb, t => t.StartsWith("Lỗi kiểm tra thuốc|E0541: "));
                Assert.DoesNotContain(tb, t => t.Contains("E0073"));
                Assert.EndsWith("là thẻ tạm", Chu("richTextBox_log_loi_bn"));
            }
            finally { Chay(() => O<TextBox>("txt_ten_cot_ma_thuoc").Text = "dm.mabhyt"); }
        }

        /// <summary>Các quy tắc còn lại trên mẫu 3.0: thiếu thời gian, kết quả trống, khác ngày, BS chỉ định đang làm; dòng sạch</summary>
        [Fact]
        public void quy_tac_kiem_tra_bn_tren_mau()
        {
            // 2600000103 gives one counted error, although both ID004 and ID005 get a result text.
            Assert.Contains("CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 1 lỗi. Bạn có muốn lọc lỗi không?", KiemTra("2600000103"));
            Dictionary<string, string> kq = KetQua();
            Assert.Equal("Thiếu thời gian: 10", kq["ID004"]);
            Assert.Equal("Kết quả trống", kq["ID005"]);
            string nhat_ky = Chu("richTextBox_log_loi_bn");
            Assert.Contains("1 - Siêu âm ổ bụng - Thiếu thời gian", nhat_ky);
            Assert.Contains("2 - Điện tim thường - Kết quả trống", nhat_ky);
            Assert.DoesNotContain("thẻ tạm", nhat_ky);
            Assert.DoesNotContain("Thông tin thầu trống", nhat_ky);

            Assert.Contains("CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 1 lỗi. Bạn có muốn lọc lỗi không?", KiemTra("2600000105"));
            Assert.Equal("Ngày BĐ khác ngày KT", KetQua()["ID008"]);
            // After this check the grid lists only ID008.
            Assert.Equal(new[] { "ID008" }, Cot("idtt"));
            Assert.Contains("2 - Điện tim thườngNgày BĐ khác ngày KT - ", Chu("richTextBox_log_loi_bn"));

            // BS chỉ định đang thực hiện dịch vụ khác lúc chỉ định: ghi vào kết quả, không hộp thoại, không copy
            Chay(() => Clipboard.SetText("truoc"));
            Assert.Equal(new[] { "CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 1 lỗi. Bạn có muốn lọc lỗi không?" }, KiemTra("2600000112"));
            Assert.Equal("BS chỉ định đang thực hiện dịch vụ khác", KetQua()["ID018"]);
            Assert.Equal("truoc", Chay(() => Clipboard.GetText()));
            KiemTra("2600000111");
            Assert.StartsWith("BS chỉ định đang thực hiện dịch vụ khác", KetQua()["ID020"]);
            Assert.Equal("Thiếu thời gian: 15", KetQua()["ID021"]);

            // Dòng nhóm 1 có giờ BĐ trùng giờ KT: lỗi được ghi
            Xem("2600000103");
            // The per-machine row is edited directly and the check is pressed again without a new
            // lookup, so the check reads the edited ID005, whose end now equals its start.
            Sql("XEM_GIO", "UPDATE " + BangTheoMay() + "BN SET manhom = '1', ngaygiokt = ngaygiobd WHERE idtt = 'ID005'");
            Bam("button_kt_bn");
            LayThongBao();
            Assert.Equal("Ngày giờ BĐ trùng ngày giờ KT, ", KetQua()["ID005"]);
        }

        /// <summary>HIS 6.0: trùng giờ qua ketquacls chỉ khi cùng cán bộ, đồng thời, thuốc; không đọc ketquadichvu, không thẻ tạm</summary>
        [Fact]
        public void kiem_tra_bn_his_6()
        {
            try
            {
                // Opening with 6.0 and HIS_V6 switches the checks to the HIS_V6 data. MoKhoa() in
                // finally switches back even if an assertion fails.
                MoKhoa("6.0", "HIS_V6");
                List<string> tb = KiemTra("2600000201");
                Assert.Equal(new[] { "CÓ LỖI KHI KIỂM TRA|Chương trình phát hiện 3 lỗi. Bạn có muốn lọc lỗi không?" }, tb);
                Dictionary<string, string> kq = KetQua();
                Assert.Equal("Trùng giờ  (-1001-1002: 2600000202 - D60002 - Chụp X-quang ngực thẳng), Thực hiện đồng thời: Siêu âm ổ bụng - D60001", kq["CT601"]);
                Assert.Equal("Thực hiện đồng thời: Chụp X-quang ngực thẳng - D60001", kq["CT602"]);
                string nhat_ky = Chu("richTextBox_log_loi_bn");
                Assert.EndsWith("\n - Ngày 01/12/2026 - D60001 - Paracetamol 500mg - TH01 (Thông tin thầu trống)", nhat_ky);
                Assert.DoesNotContain("Oxy", nhat_ky);

                // Phiếu PTTT không có KTV, dịch vụ khác chưa có người làm: chỉ cán bộ của phiếu, đúng khung giờ, mới tính trùng
                Sql("HIS_V6", "UPDATE ketquacls SET manvlam = '' WHERE idtt = 'CT604'");
                KiemTra("2600000202");
                kq = KetQua();
                Assert.Equal("", kq["TT603"]);
                Assert.StartsWith("Trùng giờ  (-1001-1002: 2600000201 - D60001", kq["CT603"]);
            }
            finally { Sql("HIS_V6", "UPDATE ketquacls SET manvlam = '1004' WHERE idtt = 'CT604'"); MoKhoa(); }
        }

        /// <summary>Sửa giờ trên tab BN: chọn dòng, chọn BS/KTV từ danh sách, giờ CĐ chặn lưu, lưu vào HIS, HA, bảng BN và đúng dòng lưới</summary>
        [Fact]
        public void sua_gio_bn_luu_dung_dong()
        {
            try
            {
                Xem("2600000101");
                // A left click on the header of grid row index 1 loads the second row, stt 2 /
                // ID002, into the edit controls checked next.
                Goi("dataGridView_cls_bn_RowHeaderMouseClick", null, new DataGridViewCellMouseEventArgs(-1, 1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                Assert.Equal("2|01/12/2026 08:05|01/12/2026 08:20|01/12/2026 07:50|1003|1004|ID002", string.Join("|", new[] { "txt_stt_bn", "DT_gio_bd_bn", "DT_gio_kt_bn", "dateTimePicker_gio_chi_dinh", "txt_ma_bs_bn", "txt_ma_ktv_bn", "lbl_idtt_bn" }.Select(Chu)));
                // The dropdown handlers are called first to fill the doctor and technician lists
                // before an item is selected from them.
                Goi("cbo_ten_bs_bn_DropDown", null, EventArgs.Empty);
                Goi("cbo_ten_ktv_bn_DropDown", null, EventArgs.Empty);
                Chay(() =>
                {
                    O<ComboBox>("cbo_ten_bs_bn").SelectedItem = "Nguyễn Văn An (1001)";
                    O<ComboBox>("cbo_ten_ktv_bn").SelectedItem = "Trần Thị Bình (1002)";
                    // A start of 07:45 is before the order time of 07:50, so the save below must
                    // be refused with E003.
                    O<DateTimePicker>("DT_gio_bd_bn").Text = "01/12/2026 07:45";
                });
                // MatKhauQuanTri runs before the save button is asserted enabled.
                MatKhauQuanTri();
                Assert.Equal("1001 1002", Chu("txt_ma_bs_bn") + " " + Chu("txt_ma_ktv_bn"));
                Assert.True(Chay(() => O<Button>("btn_luu_sua_bn").Enabled));
                LayThongBao();
                Bam("btn_luu_sua_bn");
                Assert.Equal(new[] { "LỖI LƯU GIỜ CLS|NGÀY CHỈ ĐINH LỚN HƠN NGÀY BẮT ĐẦU", "THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN KHÔNG THÀNH CÔNG. MÃ: E003" }, LayThongBao());

                Chay(() => { O<DateTimePicker>("DT_gio_bd_bn").Text = "01/12/2026 08:06"; O<DateTimePicker>("DT_gio_kt_bn").Text = "01/12/2026 08:21"; });
                // Two saves are made in a row. Each save asks for confirmation three times, so 2
                // saves give 6 prompts and 2 success messages.
                Bam("btn_luu_sua_bn");
                Bam("btn_luu_sua_bn");
                List<string> tb = LayThongBao();
                Assert.Equal(6, tb.Count(t => t == "CẢNH BÁO CẬP NHẬT|Bạn có chắc cập nhật lại giờ không"));
                Assert.Equal(2, tb.Count(t => t == "THÔNG BÁO!!!|CẬP NHẬT THÔNG TIN THÀNH CÔNG."));
                // In dalam, ngaygiobd keeps date and start, but gio keeps only the end time, on
                // 01/01/1900.
                Assert.Equal("01/12/2026 08:06:00 | 01/01/1900 08:21:00 | 1001 | 1002", Dong("HIS_ST", "SELECT ngaygiobd, gio, manv, manvktv FROM dalam WHERE idtt = 'ID002'"));
                Assert.Equal("01/12/2026 08:21:00", Dong("HIS_HA", "SELECT giolap FROM dsbn WHERE idtt = 'ID002'"));
                Assert.Equal("01/12/2026 08:06:00 | 01/12/2026 08:21:00", Dong("XEM_GIO", "SELECT ngaygiobd, ngaygiokt FROM " + BangTheoMay() + "BN" + " WHERE stt = 2"));
                // Row 0 keeps 08:00 and only row 1 changes to 08:06, so the save wrote back to the
                // edited grid row.
                Assert.Equal(new[] { "01/12/2026 08:00:00", "01/12/2026 08:06:00" }, Cot("ngaygiobd_bn"));
                // txt_da_sua holds codes separated by ';', and the code appears once despite two
                // saves.
                Assert.Equal(1, Chu("txt_da_sua").Split(';').Count(m => m == "2600000101"));

                // Cập nhật bảng BN lỗi: báo lỗi, cập nhật bảng theo máy sau đó vẫn chạy
                Goi("tao_tabel_temp");
                // The save runs inside KhiMatBang for the per-machine BN table. It must report an
                // E3423 error and still offer the SQL copy prompt exactly once.
                KhiMatBang("XEM_GIO", BangTheoMay() + "BN", () => Bam("btn_luu_sua_bn"));
                tb = LayThongBao();
                Assert.Contains(tb, t => t.StartsWith("Lỗi lưu giờ|E3423: "));
                Assert.Equal(1, tb.Count(t => t == "OK để copy|COPY SQL CODE LƯU"));
            }
            finally
            {
                // The HIS_ST and HIS_HA rows of ID002 are put back to their seed values, including
                // InstrumentID, whatever the saves wrote.
                Sql("HIS_ST", "UPDATE dalam SET ngaygiobd = '2026-12-01 08:05:00', ngay = '2026-12-01 00:00:00', gio = '1900-01-01 08:20:00', manv = N'1003', manvktv = N'1004', InstrumentID = N'M02' WHERE idtt = N'ID002'");
                Sql("HIS_HA", "UPDATE dsbn SET NgayLap = '2026-12-01 00:00:00', giolap = '2026-12-01 08:20:00' WHERE idtt = N'ID002'");
            }
        }
    }
}

/*
 * Tests how the form handles two social-insurance portal replies: a card check and a visit
 * history. Each test runs its form work inside Chay, gets controls through O, and feeds the form a
 * hand-built JSON reply. It then compares text boxes or grid rows, and the caption|text messages
 * that LayThongBao returns.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Câu trả lời của cổng BHXH: kiểm tra thẻ (KQ_thong_tin_the) và lịch sử KCB (KQ_lich_su_kcb)</summary>
    public class TheBhytTests
    {
        /// <summary>
        /// BatDau and MoKhoa run again for every test, because xUnit creates a new instance of the
        /// class for each test.
        /// </summary>
        public TheBhytTests() { BatDau(); MoKhoa(); }

        /// <summary>
        /// The defaults match the patient data that KiemTra types into the form. The first test
        /// shows that the upper-case default name still counts as a match for the mixed-case entry.
        /// </summary>
        static string The(string ma = "000", string ten = "NGUYỄN VĂN HÙNG", string tu = "01/01/2026", string den = "31/12/2026") =>
            "{\"maKetQua\":\"" + ma + "\",\"ghiChu\":\"Thẻ còn giá trị sử dụng\",\"maThe\":\"DN4797900000001\",\"hoTen\":\"" + ten + "\",\"ngaySinh\":\"01/01/1980\",\"gioiTinh\":\"1\","
            + "\"maDKBD\":\"79001\",\"maDKBDMoi\":\"\",\"gtTheTu\":\"" + tu + "\",\"gtTheDen\":\"" + den + "\",\"gtTheTuMoi\":\"\",\"gtTheDenMoi\":\"\"}";

        /// <summary>Điền thông tin bệnh nhân trên form, gọi KQ_thong_tin_the, trả về "txt_loi|txt_ketqua"</summary>
        static string KiemTra(string tra_loi, int laytt = 0)
        {
            return Chay(() =>
            {
                O<TabControl>("tabControl").SelectedTab = O<TabPage>("tabPage_the");
                O<TextBox>("txt_hoten").Text = "Nguyễn Văn Hùng"; O<TextBox>("txt_gioi").Text = "1"; O<TextBox>("txt_hantu").Text = "01/01/2026";
                // Both output boxes are cleared, so the returned string reflects only this call.
                O<TextBox>("txt_handen").Text = "31/12/2026"; O<TextBox>("txt_noi_kbd").Text = "79001"; O<TextBox>("txt_loi").Text = ""; O<TextBox>("txt_ketqua").Text = "";
                form.laytt = laytt;
                form.KQ_thong_tin_the(tra_loi);
                // laytt goes back to 0, so later calls start from the default.
                form.laytt = 0;
                return O<TextBox>("txt_loi").Text + "|" + O<TextBox>("txt_ketqua").Text;
            });
        }

        [Fact]
        public void the_dung_thong_tin_khong_canh_bao()
        {
            Assert.Equal("Kết quả: |Thẻ còn giá trị sử dụng", KiemTra(The()));
            Assert.Empty(LayThongBao());
        }

        [Fact]
        public void sai_ho_ten_va_han_the_deu_bao_tru_khi_laytt_1()
        {
            string sai = The(ten: "Nguyễn Văn Hưng", tu: "01/02/2026", den: "30/06/2026");
            // Mismatches add to the error text in a fixed order: name, then valid-from date, then
            // valid-to date.
            Assert.Equal("Kết quả: Sai họ tên. Sai hạn thẻ từ. Sai hạn thẻ đến. |Thẻ còn giá trị sử dụng", KiemTra(sai));
            // Each mismatch raises its own warning carrying the text built so far, so three
            // mismatches give three messages.
            Assert.Equal(new[] { "Sai họ tên. ", "Sai họ tên. Sai hạn thẻ từ. ", "Sai họ tên. Sai hạn thẻ từ. Sai hạn thẻ đến. " }
                .Select(t => "!!!!CẢNH BÁO!!!!!|Thông tin bệnh nhân không chính xác.Kết quả: " + t), LayThongBao());
            // With laytt set to 1, the error text is the same but no warning is shown.
            Assert.Equal("Kết quả: Sai họ tên. Sai hạn thẻ từ. Sai hạn thẻ đến. |Thẻ còn giá trị sử dụng", KiemTra(sai, 1));
            Assert.Empty(LayThongBao());
        }

        [Fact]
        public void ma_050_bo_qua_ma_khac_000_hien_tom_tat_the()
        {
            // Code 050 leaves both boxes empty and shows no message, even though the name is
            // wrong.
            Assert.Equal("|", KiemTra(The("050", "Nguyễn Văn Hưng")));
            Assert.Empty(LayThongBao());
            // Any other non-000 code fills only the result box and shows one card summary.
            Assert.Equal("|Thẻ còn giá trị sử dụng", KiemTra(The("003")));
            Assert.Equal(new[] { "Thông báo|Mã kết quả: 003, Thẻ còn giá trị sử dụng Số thẻ BH: DN4797900000001, Họ tên: NGUYỄN VĂN HÙNG, Ngày sinh: 01/01/1980" }, LayThongBao());
        }

        [Fact]
        public void lich_su_kcb_hai_ho_so_vao_ca_hai_luoi()
        {
            string tra_loi = "{\"maKetQua\":\"000\",\"dsLichSuKCB2018\":["
                + "{\"maHoSo\":\"HS1\",\"maCSKCB\":\"79001\",\"ngayVao\":\"202611010800\",\"ngayRa\":\"202611051030\",\"tenBenh\":\"Viêm phổi\",\"tinhTrang\":\"1\",\"kqDieuTri\":\"2\",\"lyDoVV\":\"3\"},"
                + "{\"maHoSo\":\"HS2\",\"maCSKCB\":\"79002\",\"ngayVao\":\"202611200900\",\"ngayRa\":\"202611201100\",\"tenBenh\":\"Sốt\",\"tinhTrang\":\"2\",\"kqDieuTri\":\"5\",\"lyDoVV\":\"4\"}]}";
            // 202611010800 becomes 01/11/2026 08:00. Status 1 maps to Ra viện, outcome 2 to Đỡ,
            // and reason 3 to Trái tuyến with a leading space.
            string[] mong_doi = { "HS1|79001|01/11/2026 08:00|05/11/2026 10:30|Viêm phổi|Ra viện|Đỡ| Trái tuyến", "HS2|79002|20/11/2026 09:00|20/11/2026 11:00|Sốt|Chuyển viện|Tử vong|Thông tuyến" };
            foreach (string luoi in new[] { "dataGridView_lichsu_kcb", "dataGridView_ls_kcb_tao" })
            {
                // Both grids are cleared before each call, so one call must fill both grids.
                Chay(() => { O<DataGridView>("dataGridView_lichsu_kcb").Rows.Clear(); O<DataGridView>("dataGridView_ls_kcb_tao").Rows.Clear(); form.KQ_lich_su_kcb(tra_loi); });
                // The blank new-row is skipped, and only the first eight cells of each row are
                // compared.
                Assert.Equal(mong_doi, Chay(() => O<DataGridView>(luoi).Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Take(8).Select(c => c.Value))).ToArray()));
            }
            Assert.Empty(LayThongBao());
        }
    }
}

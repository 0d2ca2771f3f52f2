/*
 * Tests the tab that moves a day's services from one staff code to another. The flow is to find
 * the old and new person, load the services of the chosen day, then rewrite the code in dalam on
 * HIS 3.0 or in ketquacls on 6.0. Dat fills the codes and the date, Luoi reads the loaded idtt
 * list, and the local Dong returns every row of a query so doctor and technician columns can be
 * checked together. Failure cases move a table away with KhiMatBang or add a temporary check
 * constraint, and changed rows are put back in finally.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Đổi người thực hiện: tìm người cũ và mới, nạp dịch vụ của ngày, chuyển sang mã mới (HIS 3.0 và 6.0)</summary>
    public class DoiNguoiTests
    {
        public DoiNguoiTests() { BatDau(); MoKhoa(); }

        static string Luoi() => Chay(() => string.Join(",", O<DataGridView>("dataGridView_ds_lam").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells["idtt"].Value)));

        /// <summary>
        /// Hides ChuongTrinh.Dong: values in a row are joined with spaces and rows with ';', e.g.
        /// "ID030 38710 1004;ID031 1003 38710", instead of returning only the first row.
        /// </summary>
        static string Dong(string du_lieu, string lenh) => string.Join(";", Sql(du_lieu, lenh).Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));

        static void Dat(string ma_cu, string ma_moi, string ngay)
        {
            Chay(() =>
            {
                O<TabControl>("tabControl").SelectedTab = O<TabPage>("tabPage_doi_nguoi");
                O<TextBox>("txt_manv_tim_doi").Text = ma_cu;
                O<TextBox>("txt_ma_nv_moi").Text = ma_moi;
                O<DateTimePicker>("dateTimePicker_ngay_lam").Text = ngay;
            });
        }

        [Fact]
        public void tim_nguoi_nap_ngay_va_doi_ca_bac_si_lan_ky_thuat_vien()
        {
            try
            {
                Dat("", "", "03/12/2026");
                Chay(() => { O<ComboBox>("cbo_ten_nv_cu").Text = "Bình"; O<ComboBox>("cbo_ten_nv_moi").Text = ""; });
                // The two label handlers search with the text in the old and new name boxes;
                // "Bình" finds one person, and the empty new name lists 7.
                Goi("label96_Click", null, EventArgs.Empty);
                Goi("label99_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { "Trần Thị Bình (1002)" }, Chay(() => O<ComboBox>("cbo_ten_nv_cu").Items.Cast<string>().ToArray()));
                Assert.Equal(7, Chay(() => O<ComboBox>("cbo_ten_nv_moi").Items.Count));
                Chay(() =>
                {
                    O<ComboBox>("cbo_ten_nv_cu").SelectedIndex = 0;
                    O<ComboBox>("cbo_ten_nv_moi").SelectedIndex = O<ComboBox>("cbo_ten_nv_moi").FindStringExact("Hoàng Văn Em (38710)");
                });
                // Choosing both names fills the two code boxes and enables the update button.
                Assert.Equal("1002|38710|True", Chay(() => O<TextBox>("txt_manv_tim_doi").Text + "|" + O<TextBox>("txt_ma_nv_moi").Text + "|" + O<Button>("btn_update_nv").Enabled));
                Bam("btn_nap_ds_lam");
                Assert.Equal("ID030,ID031", Luoi());
                Bam("btn_update_nv");
                // ID030 had 1002 as doctor and ID031 had 1002 as technician; one update moves both
                // columns to 38710 and leaves the other role's code alone.
                Assert.Equal(new[] { "1|Hoàn thành" }, LayThongBao());
                Assert.Equal("ID030 38710 1004;ID031 1003 38710", Dong("HIS_ST", "SELECT idtt, manv, manvktv FROM dalam WHERE idtt IN ('ID030', 'ID031') ORDER BY idtt"));
            }
            finally { Sql("HIS_ST", "UPDATE dalam SET manv = '1002' WHERE idtt = 'ID030'; UPDATE dalam SET manvktv = '1002' WHERE idtt = 'ID031'"); }
        }

        [Fact]
        public void dong_loi_khong_chan_dong_sau_va_nap_lai_sau_loi()
        {
            // The temporary constraint rejects only ID030 with manv 38710, so that row fails while
            // ID031 is still saved.
            Sql("HIS_ST", "ALTER TABLE dalam ADD CONSTRAINT ck_tam CHECK (idtt <> 'ID030' OR manv <> '38710')");
            try
            {
                Dat("1002", "38710", "03/12/2026");
                Bam("btn_nap_ds_lam");
                Bam("btn_update_nv");
                // Only titles are compared: the row error comes first, then the closing message.
                Assert.Equal(new[] { "Lỗi lưu giờ", "1" }, LayThongBao().Select(t => t.Split('|')[0]));
                Assert.Equal("ID030 1002 1004;ID031 1003 38710", Dong("HIS_ST", "SELECT idtt, manv, manvktv FROM dalam WHERE idtt IN ('ID030', 'ID031') ORDER BY idtt"));
            }
            finally { Sql("HIS_ST", "ALTER TABLE dalam DROP CONSTRAINT ck_tam; UPDATE dalam SET manvktv = '1002' WHERE idtt = 'ID031'"); }

            // Tìm cán bộ lỗi (không có bảng cán bộ), nạp danh sách lỗi (6.0 trên HIS 3.0): lần sau vẫn chạy
            foreach (string tim in new[] { "label96_Click", "label99_Click" })
            {
                // With dmnhanvien moved away the search reports two messages; once the table is
                // back, the same search must run without any message, so the failure does not
                // block a retry.
                KhiMatBang("HIS_ST", "dmnhanvien", () => Goi(tim, null, EventArgs.Empty));
                Assert.Equal(2, LayThongBao().Count);
                Goi(tim, null, EventArgs.Empty);
                Assert.Empty(LayThongBao());
            }
            Assert.Equal("7 7", Chay(() => O<ComboBox>("cbo_ten_nv_cu").Items.Count + " " + O<ComboBox>("cbo_ten_nv_moi").Items.Count));
            try
            {
                // Loading with the 6.0 setting against the 3.0 database raises EL_11; the finally
                // block sets 3.0 back before the assertion, so a failure cannot leave 6.0
                // selected.
                Chay(() => O<ComboBox>("cbo_phien_ban_his").Text = "6.0");
                Bam("btn_nap_ds_lam");
            }
            finally { Chay(() => O<ComboBox>("cbo_phien_ban_his").Text = "3.0"); }
            Assert.StartsWith("LỖI THỰC THI CLS EL_11|", LayThongBao().Single());
            // A later load on 3.0 works again and lists both services.
            Bam("btn_nap_ds_lam");
            Assert.Empty(LayThongBao());
            Assert.Equal("ID030,ID031", Luoi());
        }

        [Fact]
        public void thieu_ma_cu_hoac_ma_moi_thi_bao()
        {
            Dat("", "", "03/12/2026");
            Bam("btn_nap_ds_lam");
            Bam("btn_update_nv");
            // A missing old code and a missing new code each produce one message with an empty
            // title.
            Assert.Equal(new[] { "|chưa chọn vị trí", "|chưa chọn mã NV mới" }, LayThongBao());
        }

        [Fact]
        public void phien_ban_6_0_doi_trong_ketquacls()
        {
            MoKhoa("6.0", "HIS_V6");
            try
            {
                Dat("1002", "38710", "02/12/2026");
                Bam("btn_nap_ds_lam");
                Assert.Equal("CT604", Luoi());
                Bam("btn_update_nv");
                // On 02/12/2026 only CT604 involves 1002, as technician, so maktvlam changes and
                // manvlam 1004 stays.
                Assert.Equal(new[] { "0|Hoàn thành" }, LayThongBao());
                Assert.Equal("1004 38710", Dong("HIS_V6", "SELECT manvlam, maktvlam FROM ketquacls WHERE idtt = 'CT604'"));
            }
            finally { Sql("HIS_V6", "UPDATE ketquacls SET maktvlam = '1002' WHERE idtt = 'CT604'"); MoKhoa(); }
        }
    }
}

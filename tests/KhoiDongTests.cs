/*
 * Tests startup: the missing-config error, loading config, the connection check that lists
 * databases, saving config behind the admin password, and the prompt for a newer version. Each
 * test works on the form state left by BatDau, which the constructor calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>Khởi động, thiết lập kết nối, cập nhật phiên bản</summary>
    public class KhoiDongTests
    {
        /// <summary>
        /// Unlike the other test classes, this constructor does not call MoKhoa.
        /// </summary>
        public KhoiDongTests() { BatDau(); }

        [Fact]
        public void khong_co_config_bao_loi_va_mo_tab_cau_hinh()
        {
            // thong_bao_khoi_dong holds the messages from startup, and tab_khoi_dong the tab that
            // was open then.
            Assert.Contains(thong_bao_khoi_dong, t => t.Contains("Lỗi config. Thông tin config trống."));
            Assert.Equal(2, tab_khoi_dong);
        }

        [Fact]
        public void nap_config_doc_CAUHINH_va_dung_o_cong_ban_quyen()
        {
            // Clears the HIS connection and the department-load counter before re-enabling the
            // buttons, so the assertions below show what loading config alone does.
            Chay(() => { form.Connection_his = null; form.load_dskhoa = 0; form.mo_btn(); });
            NapCauHinh();
            List<string> tb = LayThongBao();
            Assert.Contains(tb, t => t.Contains("Bạn chưa đăng ký serial key"));
            Assert.DoesNotContain(tb, t => t.Contains("E0002"));
            Assert.Equal("localhost", Chay(() => O<TextBox>("txt_server_his").Text));
            Assert.Equal("3.0", Chay(() => O<ComboBox>("cbo_phien_ban_his").Text));
            Assert.Equal("mabhyt", Chay(() => O<TextBox>("txt_ten_cot_madv").Text));
            Assert.Equal("dm.mabhyt", Chay(() => O<TextBox>("txt_ten_cot_ma_thuoc").Text));
            // Without a serial key, both load buttons stay disabled and no HIS connection is made.
            Assert.False(Chay(() => O<Button>("bnt_nap_ngay").Enabled || O<Button>("button_kt_bn").Enabled));
            Assert.Null(form.Connection_his);
        }

        [Fact]
        public void kiem_tra_dang_nhap_liet_ke_co_so_du_lieu_va_luu_config()
        {
            NapCauHinh();
            LayThongBao();
            Chay(() => O<TextBox>("txt_password_130").Text = "sai_mat_khau");
            // label7 runs the connection check: a wrong password gives the login hint, the right
            // one gives success.
            Bam("label7");
            Assert.Contains(LayThongBao(), t => t.Contains("Hãy kiểm tra lại thông tin đăng nhập!"));
            Chay(() => O<TextBox>("txt_password_130").Text = mat_khau);
            Bam("label7");
            Assert.Contains(LayThongBao(), t => t.Contains("KẾT NỐI THÀNH CÔNG ĐẾN MÁY CHỦ: " + may_chu));
            // The database list is bound to DataRowView items read through their "name" column.
            var ds = Chay(() => O<ComboBox>("cbo_data_130").Items.Cast<DataRowView>().Select(r => r["name"].ToString()).ToList());
            Assert.Contains("HIS_ST", ds);
            Assert.Contains("XEM_GIO", ds);

            // Typing "000000" alone does not enable saving; only MatKhauQuanTri does.
            Chay(() => { O<Button>("btn_save").Enabled = false; O<TextBox>("txt_admin_password").Text = "000000"; });
            Assert.False(Chay(() => O<Button>("btn_save").Enabled));
            MatKhauQuanTri();
            Assert.True(Chay(() => O<Button>("btn_save").Enabled));
            Chay(() => O<ComboBox>("cbo_data_130").Text = "XEM_GIO");
            Bam("btn_save");
            Assert.Contains(LayThongBao(), t => t.Contains("Lưu Config thành công"));
            // Clears the fields and reloads them from config to prove the save was written out.
            Chay(() => { O<TextBox>("txt_server_130").Text = ""; O<ComboBox>("cbo_data_130").Text = ""; form.load_config_4750(); });
            Assert.Equal(may_chu, Chay(() => O<TextBox>("txt_server_130").Text));
            Assert.Equal("XEM_GIO", Chay(() => O<ComboBox>("cbo_data_130").Text));
        }

        [Fact]
        public void co_phien_ban_moi_thi_hoi_cap_nhat_va_Cancel_chay_tiep()
        {
            // Writes a newer version into the update file. finally puts back the current version
            // for later tests.
            GhiUpdateXml("26.01.01.01");
            try
            {
                TraLoi("ĐÃ CÓ PHIÊN BẢN MỚI", DialogResult.Cancel);
                Goi("check_ver");
                Assert.Contains(LayThongBao(), t => t.StartsWith("THÔNG BÁO CẬP NHẬT|ĐÃ CÓ PHIÊN BẢN MỚI: 26.01.01.01"));
                // After Cancel the form stays open and the version label is unchanged.
                Assert.True(Chay(() => form.Visible && !form.IsDisposed));
                Assert.Equal(phien_ban, Chay(() => O<Label>("lbl_ver").Text));
            }
            finally
            {
                GhiUpdateXml(phien_ban);
            }
        }
    }
}

using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Xem_gio.Tests.ChuongTrinh;

namespace Xem_gio.Tests
{
    /// <summary>J1 khởi động, J2 thiết lập kết nối, J13 cập nhật phiên bản</summary>
    public class KhoiDongTests
    {
        public KhoiDongTests() { BatDau(); }

        [Fact]
        public void J1_khong_co_config_bao_loi_va_mo_tab_cau_hinh()
        {
            Assert.Contains(thong_bao_khoi_dong, t => t.Contains("Lỗi config. Thông tin config trống."));
            Assert.Equal(2, tab_khoi_dong);
        }

        [Fact]
        public void J1_nap_config_doc_CAUHINH_va_dung_o_cong_ban_quyen()
        {
            NapCauHinh();
            System.Collections.Generic.List<string> tb = LayThongBao();
            Assert.Contains(tb, t => t.Contains("Bạn chưa đăng ký serial key"));
            Assert.Equal("localhost", Chay(() => O<TextBox>("txt_server_his").Text));
            Assert.Equal("3.0", Chay(() => O<ComboBox>("cbo_phien_ban_his").Text));
            Assert.Equal("mabhyt", Chay(() => O<TextBox>("txt_ten_cot_madv").Text));
            Assert.False(Chay(() => O<Button>("bnt_nap_ngay").Enabled));
            Assert.Null(form.Connection_his);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Xem_gio.Tests
{
    /// <summary>
    /// Khởi động Form_xem_gio thật bằng Program.Main trên một luồng giao diện riêng (một lần cho cả
    /// lượt kiểm thử, vì mutex "XemGio"), trả lời các hộp thông báo và ghi lại nội dung của chúng.
    /// </summary>
    public static class ChuongTrinh
    {
        public static readonly string may_chu = Environment.GetEnvironmentVariable("XEMGIO_SQL_SERVER") ?? "localhost";
        public const string nguoi_dung = "sa";
        public const string mat_khau = "Xemgio_2026";
        public const string phien_ban = "25.05.12.01";
        public static Form_xem_gio form;
        public static string thu_muc;
        public static List<string> thong_bao_khoi_dong;
        public static int tab_khoi_dong = -1;
        static readonly List<string> thong_bao = new List<string>();
        static readonly List<Tuple<string, DialogResult>> tra_loi = new List<Tuple<string, DialogResult>>();
        static readonly object khoa = new object();
        static readonly ManualResetEvent da_hien = new ManualResetEvent(false);

        static bool da_chay;

        /// <summary>Khởi động chương trình một lần, trong một thư mục làm việc mới chưa có config.sys</summary>
        public static void BatDau()
        {
            if (da_chay) return;
            da_chay = true;
            thu_muc = Path.Combine(Path.GetTempPath(), "xem_gio_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(thu_muc);
            Directory.SetCurrentDirectory(thu_muc);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Form_xem_gio).Assembly.Location), "Check_file.txt"), "");
            GhiUpdateXml(phien_ban);
            Thread luong = new Thread(() =>
            {
                System.Windows.Forms.Timer dong_ho = new System.Windows.Forms.Timer { Interval = 50 };
                dong_ho.Tick += (s, e) => TraLoiHopThoai();
                dong_ho.Start();
                Program.Main();
            });
            luong.SetApartmentState(ApartmentState.STA);
            luong.IsBackground = true;
            luong.Start();
            if (!da_hien.WaitOne(180000)) throw new TimeoutException("Form_xem_gio không khởi động được");
            thong_bao_khoi_dong = LayThongBao();
        }

        static void TraLoiHopThoai()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form == null && f is Form_xem_gio chinh)
                {
                    form = chinh;
                    chinh.Shown += (s, e) => { tab_khoi_dong = O<TabControl>("tabControl").SelectedIndex; da_hien.Set(); };
                }
                if (f.GetType().Name != "MessageBoxForm" || f.Tag != null) continue;
                f.Tag = "đã trả lời";
                string noi_dung = f.Text + "|" + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                DialogResult ket_qua = DialogResult.OK;
                lock (khoa)
                {
                    thong_bao.Add(noi_dung);
                    Tuple<string, DialogResult> luat = tra_loi.FirstOrDefault(t => noi_dung.Contains(t.Item1));
                    if (luat != null) { ket_qua = luat.Item2; tra_loi.Remove(luat); }
                }
                f.DialogResult = ket_qua;
            }
        }

        /// <summary>Các hộp thông báo đã hiện (dạng "tiêu đề|nội dung") từ lần lấy trước</summary>
        public static List<string> LayThongBao()
        {
            lock (khoa) { List<string> ds = thong_bao.ToList(); thong_bao.Clear(); return ds; }
        }

        /// <summary>Hộp thông báo kế tiếp có chứa đoạn văn này được trả lời bằng ket_qua (mặc định OK)</summary>
        public static void TraLoi(string chua, DialogResult ket_qua)
        {
            lock (khoa) { tra_loi.Add(Tuple.Create(chua, ket_qua)); }
        }

        public static void Chay(Action ham) { form.Invoke(ham); }

        public static T Chay<T>(Func<T> ham) { return (T)form.Invoke(ham); }

        /// <summary>Control hoặc trường của form theo tên</summary>
        public static T O<T>(string ten)
        {
            return (T)typeof(Form_xem_gio).GetField(ten, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Gọi một hàm của form (kể cả hàm xử lý sự kiện riêng) trên luồng giao diện</summary>
        public static object Goi(string ham, params object[] tham_so)
        {
            MethodInfo m = typeof(Form_xem_gio).GetMethod(ham, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            return Chay(() => m.Invoke(form, tham_so));
        }

        public static void Bam(string ten_nut) { Goi(ten_nut + "_Click", null, EventArgs.Empty); }

        /// <summary>Bảng theo máy mà chương trình tạo, đặt tên theo lbl_ProcessorId</summary>
        public static string BangTheoMay() { return Chay(() => O<Label>("lbl_ProcessorId").Text); }

        /// <summary>Mật khẩu quản trị của giờ hiện tại (ddHHmm) mở các nút lưu</summary>
        public static void MatKhauQuanTri() { Chay(() => O<TextBox>("txt_admin_password").Text = DateTime.Now.ToString("ddHHmm")); }

        /// <summary>Dòng đầu của câu truy vấn, các giá trị nối bằng " | "</summary>
        public static string Dong(string du_lieu, string lenh) { return string.Join(" | ", Sql(du_lieu, lenh).Rows[0].ItemArray); }

        public static string ChuoiKetNoi(string du_lieu)
        {
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", may_chu, du_lieu, nguoi_dung, mat_khau);
        }

        /// <summary>Chạy câu lệnh trên một cơ sở dữ liệu để kiểm tra hoặc trả lại dữ liệu mẫu</summary>
        public static DataTable Sql(string du_lieu, string lenh)
        {
            using (SqlConnection ket_noi = new SqlConnection(ChuoiKetNoi(du_lieu)))
            {
                DataTable bang = new DataTable();
                new SqlDataAdapter(lenh, ket_noi).Fill(bang);
                return bang;
            }
        }

        /// <summary>Chạy ham khi bảng tạm không có (chuyển sang bảng_tam), rồi trả bảng lại như cũ</summary>
        public static void KhiMatBang(string du_lieu, string bang, Action ham)
        {
            Sql(du_lieu, "SELECT * INTO " + bang + "_tam FROM " + bang + "; DROP TABLE " + bang);
            try { ham(); }
            finally { Sql(du_lieu, "SELECT * INTO " + bang + " FROM " + bang + "_tam; DROP TABLE " + bang + "_tam"); }
        }

        public static void GhiUpdateXml(string phien_ban_moi)
        {
            string xml = "<Danh_Muc_Phan_Mem><Phan_Mem><TEN>XEM_GIO</TEN><VERSION>" + phien_ban_moi + "</VERSION></Phan_Mem></Danh_Muc_Phan_Mem>";
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Form_xem_gio).Assembly.Location), "UPDATE.xml"), xml);
        }

        /// <summary>Ghi config.sys bằng Load_Config rồi nạp lại như lúc khởi động (load_config_4750)</summary>
        public static void NapCauHinh()
        {
            LoadConfig.Load_Config cau_hinh = new LoadConfig.Load_Config();
            File.WriteAllLines(Path.Combine(thu_muc, "config.sys"), new[] {
                cau_hinh.Save_config(may_chu, "1"), cau_hinh.Save_config(nguoi_dung, "2"),
                cau_hinh.Save_config(mat_khau, "3"), cau_hinh.Save_config("XEM_GIO", "4") });
            Chay(() => form.load_config_4750());
        }

        /// <summary>
        /// Sau cổng bản quyền: dựng kết nối HIS từ các thiết lập CAUHINH như load_setting làm khi có
        /// mã hợp lệ, rồi mở các nút (mo_btn). Không tạo mã mở khoá nào.
        /// </summary>
        public static void MoKhoa(string phien_ban_his = "3.0", string du_lieu_his = "HIS_ST")
        {
            if (form.Connection_4750 == null) NapCauHinh();
            Chay(() =>
            {
                O<ComboBox>("cbo_phien_ban_his").Text = phien_ban_his;
                O<ComboBox>("cbo_data_his").Text = du_lieu_his;
                O<TextBox>("txt_server_his").Text = may_chu;
                form.connectionString_his = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                    O<TextBox>("txt_server_his").Text, O<ComboBox>("cbo_data_his").Text, O<TextBox>("txt_user_name_his").Text, O<TextBox>("txt_password_his").Text);
                form.Connection_his = new SqlConnection(form.connectionString_his);
                form.da_load = "";
                form.mo_btn();
            });
            LayThongBao();
        }
    }
}

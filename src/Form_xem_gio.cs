/*
 * Prepares the main form at start-up and controls which of its features are enabled. The load
 * sequence does several things in order: it resets the user's date format in the registry if dates
 * do not print as dd/MM/yyyy HH:mm:ss, and unpacks a library bundle once. It then shows a disk
 * serial or MAC address as the machine ID, allows only one running instance through a named mutex,
 * reports the installed .NET 4.x release, loads configuration and checks for a newer version.
 * load_config_4750 reads config.sys into the first SQL connection and calls load_setting, which
 * reads the CAUHINH table into the form's text boxes and builds the HIS connection. Both methods
 * then compare a date decoded from the key with the current date and call khoa_btn once it has
 * passed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;


namespace Xem_gio
{
    public partial class Form_xem_gio : Form
    {
        /// <summary>
        /// Built in load_config_4750 from the four config.sys lines. It stays null if the file has
        /// fewer than four lines or a line cannot be read.
        /// </summary>
        public SqlConnection Connection_4750;
        /// <summary>
        /// Built only in load_setting, and only when the facility username parses as a number.
        /// Otherwise it stays null.
        /// </summary>
        public SqlConnection Connection_his;
        public string connectionString_4750 = "";
        /// <summary>
        /// Filled from the SERVER_HIS, DATA_HIS, USERNAME_HIS and PASSWORD_HIS rows of CAUHINH.
        /// </summary>
        public string connectionString_his = "";
        // Định dạng ngày ngắn của hệ thống và định dạng ngày giờ cổng giám định trả về
        public string sys_Date_Format = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        public string format_date = "yyyyMMddHHmm";
        /// <summary>
        /// Whole days left before the key date. Both key checks write it, and it is forced to 0
        /// when the key has expired or cannot be read.
        /// </summary>
        public int ngay_con = 0;
        public int danap = 0;
        public int dongchon = 0;
        public string da_load = "";
        public int load_dskhoa = 0;
        public int load_dskhoa_giuong = 0;
        public int laytt = 0;
        /// <summary>
        /// Set by get_ip to the first non-loopback IPv4 address found. It keeps "" when none is
        /// found.
        /// </summary>
        public string dia_chi_ip = "";
        // Giữ mutex "XemGio" suốt lúc chương trình chạy, để nó không bị thu gom và nhả ra sớm
        Mutex mutex_chuong_trinh;

        public Form_xem_gio()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters here. Download_lib runs first and catches its own errors. The later
        /// steps share one try block whose step counter names the stage that failed, while get_ip
        /// and chu_thich run even after a failure.
        /// </summary>
        private void Form_xem_gio_Load(object sender, EventArgs e)
        {
            /// Check định dạnh ngày giờ
            DateTime check_date_time = new DateTime(2000, 12, 31);
            string step;
            // DateTime.ToString uses the current culture, so any pattern other than day/month/year
            // with 24-hour time fails this test. sys_Date_Format was already captured from the
            // culture before this line runs, so the registry values written below do not change it
            // for this run.
            if (check_date_time.ToString() != "31/12/2000 00:00:00")
            {
                MessageBox.Show("Định dạng ngày giờ hệ thống không đúng: " + check_date_time.ToString(), "CẢNH BÁO");
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\International", true);
                key.SetValue("sShortDate", "dd/MM/yyyy");
                key.SetValue("sLongDate", "dd MMMM yyyy");
                key.SetValue("sTimeFormat", "HH:mm");
                key.SetValue("sLongFormat", "HH:mm:ss");
            }
            // Download_lib only does work when Check_file.txt is absent next to the executable. It
            // reports its own failures in message boxes and does not throw.
            Download_lib();
            // step records the last stage reached, so the message in the catch below points to the
            // failing call.
            step = "0";
            try
            {
                step = "1";
                try
                {
                    // WMI returns one object per physical disk, and the loop overwrites the label
                    // each time, so it ends with the last disk's serial. A disk whose SerialNumber
                    // is null makes ToString throw, which sends control to the MAC fallback below.
                    ManagementObjectSearcher myProcessorObject = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    step = "2";
                    foreach (ManagementObject obj in myProcessorObject.Get())
                    {
                        lbl_ProcessorId.Text = obj.GetPropertyValue("SerialNumber").ToString();
                    }
                }
                catch
                {
                    // Fallback machine ID: the first interface whose status is Up, with "MAC"
                    // prefixed to its physical address. If no interface is up, the label keeps
                    // whatever the disk loop already wrote.
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus == OperationalStatus.Up)
                        {
                            lbl_ProcessorId.Text = "MAC" + ni.GetPhysicalAddress().ToString();
                            break;
                        }
                    }
                }
                step = "4";
                Boolean createdNew;
                // With initiallyOwned true, createdNew comes back false when another process
                // already holds the name "XemGio". Keeping the Mutex in a field holds ownership
                // for the life of the form.
                mutex_chuong_trinh = new Mutex(true, "XemGio", out createdNew);
                if (!createdNew)
                {
                    MessageBox.Show("Chương trình đã được mở rồi. Bạn hãy kiểm tra lại!", "CẢNH BÁO!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // There is no return after Close, so the remaining steps of this method still
                    // execute for the second instance.
                    this.Close();
                }
                step = "5";
                step = "6";
                // The Registry32 view reads the 32-bit registry branch. If the .NET 4 Full key is
                // missing, ndpKey is null, the call below throws, and the catch reports step 6.
                using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    // Convert.ToInt32 turns a missing Release value (null) into 0, which maps to
                    // the "No 4.5 or later" text.
                    int releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));
                    lbl_dotnet_ver.Text = "DotNet Version: " + CheckFor45DotVersion(releaseKey);


                }
                step = "7";
                // Configuration must load before check_ver. check_ver then sets lbl_ver, which
                // Bao_cao_online later sends as the program version.
                load_config_4750();
                step = "8";
                check_ver();
                step = "9";
                // The date fields are set from strings formatted by the current culture. The same
                // culture parses them back.
                txt_ngay_cb.Text = System.DateTime.Now.ToString();
                dateTimePicker_tu_ngay_xem.Text = System.DateTime.Now.ToString();
                dateTimePicker_den_ngay_xem.Text = System.DateTime.Now.ToString();
            }
            catch (Exception ex)
            {
                // The message box shows the stage number and the exception text, and the text is
                // also placed on the clipboard.
                MessageBox.Show("Step = " + step + " - " + ex.Message, "E5598532");
                Clipboard.SetText(ex.Message);
            }
            get_ip();
            chu_thich();

        }
        /// <summary>
        /// Phiên bản .NET Framework theo khoá Release (bảng của Microsoft)
        /// </summary>
        public string CheckFor45DotVersion(int releaseKey)
        {
            // Thresholds are tested from highest to lowest, so the first match is the newest
            // release the key satisfies. For example, 461814 fails 528040, passes 461808 and
            // returns "4.7.2"; 0 or any value below 378389 reaches the last line.
            if (releaseKey >= 528040) return "4.8 or later";
            if (releaseKey >= 461808) return "4.7.2";
            if (releaseKey >= 461308) return "4.7.1";
            if (releaseKey >= 460798) return "4.7";
            if (releaseKey >= 394802) return "4.6.2";
            if (releaseKey >= 394254) return "4.6.1";
            if (releaseKey >= 393295) return "4.6";
            if (releaseKey >= 379893) return "4.5.2";
            if (releaseKey >= 378675) return "4.5.1";
            if (releaseKey >= 378389) return "4.5";
            return "No 4.5 or later version detected";
        }

        /// <summary>
        /// Lấy địa chỉ IPv4 của máy, Bao_cao_online gửi kèm
        /// </summary>
        public void get_ip()
        {
            // Any exception while reading interfaces is swallowed, leaving dia_chi_ip at its
            // earlier value.
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down are skipped, and the first IPv4 address that is not
                    // loopback ends the search. The result depends on the order in which the OS
                    // lists interfaces.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation dia_chi in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (dia_chi.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(dia_chi.Address))
                        {
                            dia_chi_ip = dia_chi.Address.ToString();
                            return;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Báo cáo lần nạp dữ liệu về máy chủ cập nhật; lỗi kết nối bỏ qua như check_ver
        /// </summary>
        public void Bao_cao_online()
        {
            // Newtonsoft serializes the anonymous object with its property names as JSON keys. The
            // dates are the picker texts as shown on screen, in the current culture's format.
            string bao_cao = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                may = lbl_ProcessorId.Text,
                ip = dia_chi_ip,
                co_so = txt_username_gdbh.Text,
                phien_ban = lbl_ver.Text,
                tu_ngay = dateTimePicker_tu_ngay_xem.Text,
                den_ngay = dateTimePicker_den_ngay_xem.Text
            });
            // UploadStringAsync returns as soon as the upload starts. The catch therefore only
            // sees errors raised while starting it, and no reply from the server is read.
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadStringAsync(new Uri("https://update-server.example/BAO_CAO"), bao_cao);
                }
            }
            catch { }
        }

        public void chu_thich()
        {
            // One ToolTip instance serves every control listed. Calling this method again would
            // attach a second ToolTip to the same controls.
            ToolTip tt = new ToolTip();
            tt.SetToolTip(chk_auto_check_cb, "Nạp dữ liệu và tự động chạy kiểm tra");
            tt.SetToolTip(chk_trung_cb, "Kiểm tra cán bộ trùng giờ thực hiện");
            tt.SetToolTip(chk_dong_thoi_cb, "Kiểm tra bệnh nhân thực hiện đồng thời với dịch vụ khác");
            tt.SetToolTip(chk_trung_gio_bn, "Kiểm tra cán bộ trùng giờ thực hiện");
            tt.SetToolTip(chk_dong_thoi_bn, "Kiểm tra bệnh nhân thực hiện đồng thời với dịch vụ khác");
            tt.SetToolTip(chk_auto_check, "Nạp dữ liệu và tự động chạy kiểm tra");
            tt.SetToolTip(chk_trung_gio_ngay, "Kiểm tra cán bộ trùng giờ thực hiện");
            tt.SetToolTip(chk_dong_thoi_ngay, "Kiểm tra bệnh nhân thực hiện đồng thời với dịch vụ khác");
            tt.SetToolTip(chk_thoi_gian_bn, "Kiểm tra thời gian thực hiện dịch vụ");
            tt.SetToolTip(chk_thoi_gian_ngay, "Kiểm tra thời gian thực hiện dịch vụ");
            tt.SetToolTip(txt_ma_bs_bn, "Giữ Ctrl và bấm chuột để tìm cán bộ");
            tt.SetToolTip(txt_ma_ktv_bn, "Giữ Ctrl và bấm chuột để tìm cán bộ");
            tt.SetToolTip(txt_ma_bs_cb, "Giữ Ctrl và bấm chuột để tìm cán bộ");
            tt.SetToolTip(txt_ma_ktv_cb, "Giữ Ctrl và bấm chuột để tìm cán bộ");
            tt.SetToolTip(txt_ma_bs_all, "Giữ Ctrl và bấm chuột để tìm cán bộ");
            tt.SetToolTip(txt_ma_ktv_all, "Giữ Ctrl và bấm chuột để tìm cán bộ");
            tt.SetToolTip(chk_mo_ta_ngay, "Kiểm tra kết quả và mô tả dịch vụ");
            tt.SetToolTip(chk_mo_ta_cb, "Kiểm tra kết quả và mô tả dịch vụ");
            tt.SetToolTip(chk_mo_ta_bn, "Kiểm tra kết quả và mô tả dịch vụ");
            tt.SetToolTip(chk_sua_gio_cd, "Mở chức năng sửa giờ chỉ định");
            tt.SetToolTip(checkBox_giuong_trong, "Tìm kiếm giường còn trống");

        }


        /// <summary>
        /// Makes a one-time library install. The zip is downloaded into the executable's folder and
        /// extracted there. Files from its LIB folder are moved up beside the executable, and then
        /// the zip and the LIB folder are removed. Each step has its own try, so a failed step
        /// shows a message or is skipped and the next step still runs.
        /// </summary>
        public void Download_lib()
        {
            try
            {
                #region download
                // All paths are built from the executable's own folder, not the working directory.
                string path_exe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Kiem tra tep Check_file.txt
                if (File.Exists(path_exe + "\\Check_file.txt") == false)
                {
                    // Kiem tra xem co ket noi Internet khong
                    Ping ping = new Ping();
                    // A 200 ms ping decides whether there is Internet access. A DNS or network
                    // error makes Send throw, which the outer catch reports as an update error.
                    PingReply reply = ping.Send("www.google.com", 200);
                    if (reply.Status.ToString() == "Success")
                    {
                        string fileName = "LIB.zip";
                        // An old zip is removed first so the download writes a fresh copy. If the
                        // delete fails, the old zip is what gets extracted later.
                        if (File.Exists(path_exe + "\\" + fileName) == true)
                        {
                            try
                            {
                                File.Delete(path_exe + "\\" + fileName);
                                Thread.Sleep(1000);
                                System.Windows.Forms.Application.DoEvents();
                            }
                            catch { }
                        }
                        try
                        {
                            using (WebClient client = new WebClient())
                            {
                                // A failed download only shows a message. The extract step below
                                // then finds no zip, provided the old one was deleted, and does
                                // nothing.
                                client.DownloadFile(new Uri("https://update-server.example/UPDATE/LIB.zip"), path_exe + "\\" + fileName);
                            }
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("Lỗi mất kết nối", "LỖI CẬP NHẬT");
                        }

                        try
                        {
                            // The LIB folder is cleared before extraction because
                            // ZipFile.ExtractToDirectory throws when a file it would write already
                            // exists.
                            Directory.Delete(path_exe + "\\LIB", true);
                        }
                        catch { }
                        // The Sleep and DoEvents pairs pause between file operations while keeping
                        // the window able to repaint.
                        Thread.Sleep(3000);
                        System.Windows.Forms.Application.DoEvents();
                        // giai phong tep thu vien
                        try
                        {
                            if (File.Exists(path_exe + "\\" + fileName) == true)
                            {
                                // The zip is extracted into the executable's folder itself. Files
                                // at the top level of the archive land there directly, and those
                                // under LIB land in the LIB subfolder.
                                ZipFile.ExtractToDirectory(path_exe + "\\" + fileName, path_exe);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Lỗi: " + ex.Message, "LỖI GIẢI NÉN");
                        }
                        Thread.Sleep(2000);
                        System.Windows.Forms.Application.DoEvents();
                        try
                        {
                            if (Directory.Exists(path_exe + "\\LIB"))
                            {
                                DirectoryInfo thu_muc_lib = new DirectoryInfo(path_exe + "\\LIB");
                                // GetFiles is not recursive, so only files directly inside LIB are
                                // moved. Subfolders are left behind and deleted with LIB below.
                                foreach (FileInfo file in thu_muc_lib.GetFiles())
                                {
                                    if (File.Exists(path_exe + "\\LIB\\" + file.Name) == true)
                                    {
                                        try
                                        {
                                            // A file that already exists beside the executable is
                                            // never overwritten. Only missing files are moved up,
                                            // so an existing library keeps its current copy.
                                            if (File.Exists(path_exe + "\\" + file.Name) == false)
                                            {
                                                File.Move(path_exe + "\\LIB\\" + file.Name, path_exe + "\\" + file.Name);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Lỗi: " + ex.Message, "LỖI GHI FILE");
                        }
                        try
                        {
                            // Cleanup runs whatever happened above, and errors here are ignored.
                            File.Delete(path_exe + "\\LIB.zip");
                        }
                        catch { }
                        try
                        {
                            Directory.Delete(path_exe + "\\LIB", true);
                        }
                        catch { }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message, "LỖI CẬP NHẬT");
            }       

        }



        /// <summary>
        /// The running version is fixed in code and compared with the version in UPDATE.xml, or in
        /// Version.txt when UPDATE.xml is absent. Any difference, including an empty version when
        /// no entry is found, leads either to closing a running updater or to offering a download
        /// of update.exe. Both files are then fetched again in the background, so new copies take
        /// effect on the next start.
        /// </summary>
        public void check_ver()
        {
            lbl_ver.Text = "25.05.12.01";
            lbl_ver_1.Text = lbl_ver.Text;
            lbl_ver_2.Text = lbl_ver.Text;
            lbl_ver_3.Text = lbl_ver.Text;            
            String version = "";
            String path_exe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            String path_version_txt = path_exe + "\\Version.txt";
            String path_update_xml = path_exe + "\\UPDATE.xml";
            try
            {
                if (File.Exists(path_version_txt) == true || File.Exists(path_update_xml) == true)
                {
                    if (File.Exists(path_update_xml) == false)
                    {
                        string[] lines = System.IO.File.ReadAllLines(path_version_txt);
                        if (lines.Length >= 1)
                        {
                            for (int i = 0; i <= (lines.Length - 1); i++)
                            {
                                if (lines[i].IndexOf("XEM") > -1)
                                {
                                    version = lines[i].Replace("2: XEM  - ", "");
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            XmlDocument doc = new XmlDocument();
                            // A null XmlResolver stops the loader from fetching external DTDs or
                            // entities.
                            doc.XmlResolver = null;
                            doc.Load(path_update_xml);
                            // doc.ChildNodes also contains the XML declaration, so the name test
                            // picks out the root element. Each child of the root is one software
                            // entry with TEN and VERSION children.
                            foreach (XmlNode node_danh_muc in doc.ChildNodes)
                            {
                                if(node_danh_muc.Name == "Danh_Muc_Phan_Mem")
                                {
                                    foreach (XmlNode node_phan_mem in node_danh_muc.ChildNodes)
                                    {
                                        String TEN = "", VERSION = "";
                                        foreach (XmlNode node in node_phan_mem.ChildNodes)
                                        {                       
                                            if (node.Name == "TEN") { TEN = node.InnerText; }
                                            if (node.Name == "VERSION") { VERSION = node.InnerText; }
                                            // The test runs after every child node, so version is
                                            // set whether VERSION comes before or after TEN inside
                                            // the entry.
                                            if (TEN == "XEM_GIO") { version = VERSION; }
                                        }
                                    }
                                }                                
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "E4814183");
                        }


                    }
                    // This is a string inequality, not a newer/older comparison. A local version
                    // higher than the listed one also counts as different.
                    if (lbl_ver.Text != version)
                    {
                        // Dong chuong trinh update
                        Process[] listProc = Process.GetProcessesByName("update");                        
                        // If a process named "update" is already running, it is asked to close its
                        // main window and the user is not prompted.
                        if (listProc.Length > 0)
                        {
                            foreach (Process p in listProc)
                            {
                                if (p.ProcessName == "update") p.CloseMainWindow();
                            }
                            while (listProc.Length == 0)
                            {
                                Thread.Sleep(1000);
                                System.Windows.Forms.Application.DoEvents();
                            }
                        }
                        else
                        {
                            if (MessageBox.Show("ĐÃ CÓ PHIÊN BẢN MỚI: " + version + "\r\n \r\nBẠN CÓ MUỐN CẬP NHẬT KHÔNG?", "THÔNG BÁO CẬP NHẬT", MessageBoxButtons.OKCancel) == DialogResult.OK)
                            {
                                try
                                {
                                    // File.Delete does not throw for a missing file. On Windows,
                                    // "Update.exe" and the "update.exe" downloaded below are the
                                    // same path.
                                    File.Delete(path_exe + "\\Update.exe");
                                    File.Delete(path_exe + "\\Program.txt");
                                    Thread.Sleep(2000);
                                    System.Windows.Forms.Application.DoEvents();
                                    // Program.txt is recreated with the executable name as its
                                    // only line, since it was deleted just before. FileMode.Append
                                    // creates the file when it is absent.
                                    FileStream fs = new FileStream(path_exe + "\\Program.txt", FileMode.Append);
                                    StreamWriter w = new StreamWriter(fs, System.Text.Encoding.UTF8);
                                    w.WriteLine("Xem_gio.exe");
                                    w.Flush();
                                    w.Close();
                                    try
                                    {
                                        using (WebClient client = new WebClient())
                                        {
                                            client.DownloadFile(new Uri("https://update-server.example/UPDATE/Update.exe"), path_exe + "\\update.exe");
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        MessageBox.Show("Lỗi mất kết nối", "LỖI CẬP NHẬT");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Lỗi E1: " + ex.Message, "LỖI CẬP NHẬT");
                                }
                                Thread.Sleep(2000);
                                System.Windows.Forms.Application.DoEvents();
                                // The form closes only when the updater file exists and has been
                                // started. Otherwise the program keeps running on the current
                                // version.
                                if (File.Exists(path_exe + "\\update.exe"))
                                {
                                    Process.Start(path_exe + "\\update.exe");
                                    this.Close();
                                }
                                else
                                {
                                    MessageBox.Show("Lỗi E10: Không thấy file " + path_exe + "\\update.exe", "LỖI CẬP NHẬT");
                                }
                            }
                        }

                    }           
                }
                else
                {
                    // With neither version file present, only a message is shown, and the
                    // downloads below still fetch both files for the next start.
                    MessageBox.Show("Lỗi không thấy file : " + path_update_xml);
                }

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        // DownloadFileAsync writes the file in the background after the version
                        // check has already read the local copy. The catch only covers errors
                        // raised when the download starts.
                        client.DownloadFileAsync(new Uri("https://update-server.example/UPDATE/UPDATE.xml"), path_update_xml);
                    }
                }
                catch { }
                Thread.Sleep(1000);
                System.Windows.Forms.Application.DoEvents();
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFileAsync(new Uri("https://update-server.example/UPDATE/Version.txt"), path_version_txt);
                    }
                }
                catch { }

            }
            catch(Exception ex)
            {
                MessageBox.Show("Lỗi E2: " + ex.Message, "LỖI CẬP NHẬT");
            }
        }

        /// <summary>
        /// Reads the four connection lines from config.sys and builds Connection_4750, then calls
        /// load_setting. That method runs its own key check first, and this method's check follows.
        /// Lines beyond the fourth are ignored, and a file with fewer than four lines leaves every
        /// field untouched without any message.
        /// </summary>
        public void load_config_4750()
        {
            DateTime ngay_lau_nhat;
            try
            {
                String file_config = "config.sys";
                // The relative name is resolved against the current working directory, unlike the
                // other files here, which use the executable's folder. A missing file throws,
                // which shows the config error and switches to tab index 2.
                String[] var_line_config = System.IO.File.ReadAllLines(file_config);
                if (var_line_config.Length >= 4)
                {
                    LoadConfig.Load_Config x1 = new LoadConfig.Load_Config();
                    try
                    {
                        for (int i = 0; i < var_line_config.Length; i++)
                        {
                            if (i == 0)
                            {
                                txt_server_130.Text = x1.unlock_config(var_line_config[i]);
                            }
                            if (i == 1)
                            {
                                txt_username_130.Text = x1.unlock_config(var_line_config[i]);
                            }
                            if (i == 2)
                            {
                                txt_password_130.Text = x1.unlock_config(var_line_config[i]);
                            }
                            if (i == 3)
                            {
                                cbo_data_130.Text = x1.unlock_config(var_line_config[i]);
                            }
                        }
                        // ket noi server
                        connectionString_4750 = String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", txt_server_130.Text, cbo_data_130.Text, txt_username_130.Text, txt_password_130.Text);
                        Connection_4750 = new SqlConnection(connectionString_4750);
                        // Errors from unlock_config or load_setting are swallowed by the empty
                        // catch below, so the key check still runs afterwards.
                        load_setting();
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {
                MessageBox.Show("Lỗi config. Thông tin config trống.", "Lôi E0001", MessageBoxButtons.OK, MessageBoxIcon.Error);
                tabControl.SelectedIndex = 2;
            }
            // The key date defaults to now, so an unreadable key counts as expired in the
            // comparison below.
            ngay_lau_nhat = DateTime.Now;
            try
            {
                double ngay_con_lai = 0;
                DateTime date1 = DateTime.Now;
                // TIM LAY NGAY HIEN TAI
                try
                {
                    // The current date comes from the Date header of a web response, parsed as
                    // GMT. With AssumeUniversal, ParseExact returns it converted to local time. If
                    // the request fails, date1 keeps the local clock time.
                    using (WebResponse response = WebRequest.Create("http://www.google.com").GetResponse())
                        date1 = DateTime.ParseExact(response.Headers["date"],
                            "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                            CultureInfo.InvariantCulture.DateTimeFormat,
                            DateTimeStyles.AssumeUniversal);
                    lbl_open_date.Text = date1.ToString();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Gặp lỗi khi kết nối Internet: " + ex.Message, "Internet Error");
                }
                DateTime date2 = DateTime.Now;
                // An empty open key (none loaded from CAUHINH) locks the buttons at once.
                if (txt_open_key.Text == "")
                {
                    MessageBox.Show("Bạn chưa đăng ký serial key, hãy liên hệ: 0900.000.000 để được cung cấp", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    khoa_btn();
                }
                else
                {
                    if (txt_open_key.Text != "")
                    {
                        txt_key.Enabled = true;
                        try
                        {
                            // The key is decoded in several steps. The first character is dropped,
                            // the rest is Base64-decoded, the facility marker txt_key and the text
                            // "Read_XML" are removed, and the remainder is Base64-decoded again.
                            // The result must parse as dd/MM/yyyy and is then re-formatted in the
                            // system short date pattern.
                            String ngay4 = Encoding.UTF8.GetString(Convert.FromBase64String(txt_open_key.Text.Substring(1))).Replace(txt_key.Text, "").Replace("Read_XML", "");
                            String ngay3 = Encoding.UTF8.GetString(Convert.FromBase64String(ngay4));
                            String ngay2 = DateTime.ParseExact(ngay3, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString(sys_Date_Format);
                            lbl_ngay_key.Text = ngay2;
                            date2 = Convert.ToDateTime(ngay2);
                            ngay_lau_nhat = Convert.ToDateTime(ngay2);
                        }
                        catch
                        {
                            try
                            {
                                // The fallback reads lbl_ngay_key, which load_setting filled with
                                // the raw dd/MM/yyyy text, and swaps day and month before parsing.
                                // For example, "31/12/2025" becomes "12/31/2025", which parses
                                // only in a month-first culture.
                                String[] tin = lbl_ngay_key.Text.Split('/');
                                String date_2 = tin[1] + "/" + tin[0] + "/" + tin[2];
                                ngay_lau_nhat = Convert.ToDateTime(date_2);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Gặp lỗi khi nạp serial: " + ex.Message, "Lỗi nạp serial");
                            }
                        }
                    }
                }
                // t is the key date minus the web or local current date. The "dd" format gives
                // only its whole-day part.
                TimeSpan t = ngay_lau_nhat - date1;
                String v_date = "0";
                if (ngay_lau_nhat > date1)
                {
                    // Hours are dropped. A key date of 10 Jan 00:00 checked at 1 Jan 15:00 gives 8
                    // days 9 hours, so "08" and ngay_con = 8. With under one full day left the
                    // text is "00", which counts as expired below.
                    v_date = t.ToString(@"dd");
                    ngay_con = int.Parse(v_date);
                }
                else
                {
                    v_date = "0";
                }
                ngay_con_lai = double.Parse(v_date);
                if (ngay_con_lai <= 0)
                {
                    ngay_con = 0;
                    MessageBox.Show("Thời hạn bảo trì phần mềm đã hết\r\nLiên hệ 0900.000.000 để nôp phí bảo trì\r\nXin trân trọng cảm ơn!", "Thông báo");
                    khoa_btn();
                }
                lbl_day.Text = t.ToString(@"dd");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi KEY_E_01");
            }
        }

        /// <summary>
        /// Loads every CAUHINH row into the matching form field and derives the facility marker
        /// txt_key. It builds the HIS connection and then runs the key-date check, which enables or
        /// disables the three load buttons. It only queries when connectionString_4750 has been
        /// set, but the key check after the try runs either way.
        /// </summary>
        public void load_setting()
        {
            DateTime ngay_lau_nhat;
            try
            {
                if (connectionString_4750 != "")
                {
                    String lenh_sql = "SELECT * FROM " + "CAUHINH";
                    // The connection is opened explicitly, so Fill leaves it open, and it must be
                    // closed after the row loop. The catch below also closes it when any step
                    // fails.
                    SqlCommand SqlCommand_4750 = new SqlCommand(lenh_sql, Connection_4750);
                    Connection_4750.Open();
                    SqlDataAdapter SqlDataAdapter_4750 = new SqlDataAdapter(SqlCommand_4750);
                    DataTable Table_4750 = new DataTable();
                    SqlDataAdapter_4750.Fill(Table_4750);
                    foreach (DataRow z in Table_4750.Rows)
                    {
                        try
                        {
                            // Names are matched exactly and are case-sensitive. Rows with other
                            // names are ignored, and a later row with the same name overwrites an
                            // earlier one. An error on one row shows a message and the loop moves
                            // on.
                            String ten_cau_hinh = z["ten_cau_hinh"].ToString();
                            String cau_hinh = z["cau_hinh"].ToString();
                            if (ten_cau_hinh == "ten_dang_nhap_cong")
                            {
                                txt_username_gdbh.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "mat_khau_dang_nhap_cong")
                            {
                                txt_password_gdbh.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "ma_mo_khoa_phan_mem")
                            {
                                txt_open_key.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "Ten_cot_ma_dv")
                            {
                                txt_ten_cot_madv.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "Ten_cot_ma_thuoc")
                            {
                                txt_ten_cot_ma_thuoc.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "SERVER_HIS")
                            {
                                txt_server_his.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "USERNAME_HIS")
                            {
                                txt_user_name_his.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "PASSWORD_HIS")
                            {
                                txt_password_his.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "DATA_HIS")
                            {
                                cbo_data_his.Text = cau_hinh;
                            }
                            if (ten_cau_hinh == "phien_ban_HIS")
                            {
                                cbo_phien_ban_his.Text = cau_hinh;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Lỗi thiết lập1" + txt_username_gdbh.Text);
                        }
                    }
                    Connection_4750.Close();
                    try
                    {
                        if (txt_username_gdbh.Text != "")
                        {
                            // The marker is "Rxml" plus the Base64 of the username with "_BV"
                            // removed, passed through double.Parse and back to text. For example,
                            // "01234_BV" becomes "1234", and its Base64 "MTIzNA==" gives
                            // "RxmlMTIzNA==". A non-numeric username throws, so the HIS connection
                            // is not built.
                            txt_key.Text = "Rxml" + Convert.ToBase64String(Encoding.UTF8.GetBytes(double.Parse(txt_username_gdbh.Text.Replace("_BV", "")).ToString()));
                            String ngay = Encoding.UTF8.GetString(Convert.FromBase64String(txt_open_key.Text.Substring(1))).Replace(txt_key.Text, "").Replace("Read_XML", "");
                            // The twice-decoded key text is shown as is. The expiry check uses it
                            // later both as a dd/MM/yyyy string and, in the fallback, as day/month
                            // parts to swap.
                            lbl_ngay_key.Text = Encoding.UTF8.GetString(Convert.FromBase64String(ngay));
                            connectionString_his = String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", txt_server_his.Text, cbo_data_his.Text, txt_user_name_his.Text, txt_password_his.Text);
                            Connection_his = new SqlConnection(connectionString_his);
                        }
                        else
                        {
                            MessageBox.Show("Cơ sở KCB chưa đăng ký", "THÔNG BÁO");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message + "\r\n" + connectionString_his, "Lỗi kết nối E0003");
                    }


                    // Called once the first query and its row loop finish without throwing,
                    // whether or not the key and the HIS connection were set up.
                    load_ds_khoa();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi config. Thông tin config trống." + ex.Message + "\r\n", "Lỗi E0002", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Connection_4750.Close();
                tabControl.SelectedIndex = 2;
            }
            // As in load_config_4750, the default of now makes an unreadable key count as expired.
            ngay_lau_nhat = DateTime.Now;
            try
            {
                double ngay_con_lai = 0;
                DateTime date1 = DateTime.Now;
                // TIM LAY NGAY HIEN TAI
                try
                {
                    using (WebResponse response = WebRequest.Create("http://www.google.com").GetResponse())
                        date1 = DateTime.ParseExact(response.Headers["date"],
                            "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                            CultureInfo.InvariantCulture.DateTimeFormat,
                            DateTimeStyles.AssumeUniversal);
                    lbl_open_date.Text = date1.ToString();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Gặp lỗi khi kết nối Internet: " + ex.Message, "Internet Error");
                }
                DateTime date2 = DateTime.Now;
                if (txt_open_key.Text == "")
                {
                    MessageBox.Show("Bạn chưa đăng ký serial key, hãy liên hệ: 0900.000.000 để được cung cấp", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    khoa_btn();
                }
                else
                {
                    if (txt_open_key.Text != "")
                    {
                        txt_key.Enabled = true;
                        try
                        {
                            String ngay4 = Encoding.UTF8.GetString(Convert.FromBase64String(txt_open_key.Text.Substring(1))).Replace(txt_key.Text, "").Replace("Read_XML", "");
                            String ngay3 = Encoding.UTF8.GetString(Convert.FromBase64String(ngay4));
                            String ngay2 = DateTime.ParseExact(ngay3, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString(sys_Date_Format);
                            lbl_ngay_key.Text = ngay2;
                            date2 = Convert.ToDateTime(ngay2);
                            ngay_lau_nhat = Convert.ToDateTime(ngay2);
                        }
                        catch
                        {
                            try
                            {
                                String[] tin = lbl_ngay_key.Text.Split('/');
                                String date_2 = tin[1] + "/" + tin[0] + "/" + tin[2];
                                ngay_lau_nhat = Convert.ToDateTime(date_2);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Gặp lỗi khi nạp serial: " + ex.Message, "Lỗi nạp serial");
                            }
                        }
                    }
                }
                long ndate2, ndate1;
                // lbl_ngay_key must hold dd/MM/yyyy here. Under any other sys_Date_Format this
                // parse throws, and control jumps to the catch, skipping the enable and disable
                // steps below.
                ndate2 = long.Parse(DateTime.ParseExact(lbl_ngay_key.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyyMMdd"));
                ndate1 = long.Parse(DateTime.Now.ToString("yyyyMMdd"));
                System.DateTime fromDate = System.DateTime.Now;
                // Convert.ToDateTime parses with the current culture, so this succeeds only when
                // that culture reads the label's day-first text correctly.
                System.DateTime toDate = Convert.ToDateTime(lbl_ngay_key.Text);
                TimeSpan difference = toDate - fromDate;
                // Days truncates toward zero. A key date 2 days 20 hours ahead gives 2, and one 5
                // hours in the past gives 0.
                int differenceInHours = difference.Days;
                ngay_con = differenceInHours;
                String v_date = "0";
                // The test uses the key date against the web date date1, while the day count comes
                // from difference, which is measured from the local clock. A valid key therefore
                // overwrites ngay_con with the whole days of difference.
                if (ngay_lau_nhat > date1)
                {
                    v_date = difference.ToString(@"dd");
                    ngay_con = int.Parse(v_date);
                    // The three load buttons are enabled only on this path, and disabled again
                    // below if the whole-day count is 0.
                    button_xem_cb.Enabled = true;
                    button_xem_bn.Enabled = true;
                    bnt_nap_ngay.Enabled = true;
                }
                else
                {
                    v_date = "0";
                }
                ngay_con_lai = double.Parse(v_date);
                // As in load_config_4750, less than one full day left gives "00" and is treated as
                // expired.
                if (ngay_con_lai <= 0)
                {
                    ngay_con = 0;
                    MessageBox.Show("Phiên bản đã hết hạn. Liên hệ: 0900.000.000 để mua KEY.", "Thông báo");
                    button_xem_cb.Enabled = false;
                    button_xem_bn.Enabled = false;
                    bnt_nap_ngay.Enabled = false;
                    khoa_btn();
                }
                // The label shows the whole-day part of difference even when the key date is
                // already in the past.
                lbl_day.Text = difference.ToString(@"dd");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Lỗi KEY_E_01");
            }
        }
    }
}

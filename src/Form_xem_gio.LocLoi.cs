/*
 * Checks one patient's billing rows for empty tender information, and builds, filters and shows
 * work tables named after lbl_ProcessorId.Text. kiem_tra_thuoc and kiem_tra_vat_tu1 query the HIS
 * database through Connection_his and append one log line per matching row to
 * richTextBox_log_loi_bn. tao_tabel_temp and tao_tabel_temp_bn drop and recreate a table and its
 * "BN"-suffixed twin on Connection_4750. dua_ra_dataGridView and loc_loi read those tables back
 * into one of three grids, chosen by a "BN", "CB" or "HN" argument. The click handlers lock the
 * buttons with khoa_btn, load through nap_ngay, then run kiem_tra or unlock with mo_btn, and the
 * shared field danap records whether a load has already been done.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Management;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows.Forms;
using LoadConfig;
using Newtonsoft.Json;
using Microsoft.VisualBasic;
namespace Xem_gio
{
    public partial class Form_xem_gio : Form
    {
        /// <summary>
        /// Wraps each dot-separated part in square brackets and doubles any "]" inside it, so a
        /// typed column name can go into SQL text as an identifier. For example "dm.mabhyt" becomes
        /// "[dm].[mabhyt]" and " a]b " becomes "[a]]b]".
        /// </summary>
        private static string ten_cot_sql(string ten)
        {
            return string.Join(".", ten.Split('.').Select(p => "[" + p.Trim().Replace("]", "]]") + "]"));
        }

        /// <summary>
        /// Lists each billed line of the patient in txt_makcb where TTThau130 is null and tienbh is
        /// not '0', leaving out rows whose code column equals '40.17'. For HIS version "3.0" it
        /// then runs a second check on dangky.
        /// </summary>
        public void kiem_tra_thuoc()
        {
            // The column name comes from a text box, so it is bracket-quoted into the text; SQL
            // parameters can carry only values, not identifiers.
            string ten_cot = ten_cot_sql(txt_ten_cot_ma_thuoc.Text);
            string lenh_sql = "select * from thanhtoanct ct JOIN thanhtoan tt on tt.sophieu = ct. sophieu JOIN dmthuocvattu dm on dm.mahh = ct.mahh where TTThau130 IS NULL"
                + " AND tienbh <>'0' AND makcb = @makcb"
                + " AND ("+ten_cot+" <>'40.17' OR " + ten_cot + " IS NULL)";

            // Version "6.0" joins on mathanhtoan against the per-date catalogue table and uses the
            // fixed column mabhyt, so txt_ten_cot_ma_thuoc has no effect there.
            if (this.cbo_phien_ban_his.Text == "6.0")
            {
                lenh_sql = "select * from thanhtoanct ct JOIN thanhtoan tt on tt.mathanhtoan  = ct.mathanhtoan "
                    + " JOIN dmttthuocvattutheongay dm on dm.mahh = ct.mahh where TTThau130 IS NULL "
                    + " AND tienbh <>'0' AND makcb = @makcb"
                    + " AND (mabhyt <>'40.17' OR mabhyt IS NULL)";
            }
            // Holding Alt while this runs shows the query, and OK puts it on the clipboard.
            // Without Alt, or on Cancel, the query runs as usual.
            if (ModifierKeys == Keys.Alt && MessageBox.Show(lenh_sql, "OK để copy 19", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                Clipboard.SetText(lenh_sql);
            }
            SqlCommand cmd = new SqlCommand(lenh_sql, Connection_his);
            // AddWithValue types the parameter from the .NET string, so makcb is sent as nvarchar.
            cmd.Parameters.AddWithValue("@makcb", txt_makcb.Text);
            try
            {
                Connection_his.Open();
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // An empty result leaves the log untouched.
                if (dt.Rows.Count.ToString() != "0")
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string sophieu = row["sophieu"].ToString();
                        string tenhh = row["tenhh"].ToString();
                        string mahh1 = row["mahh1"].ToString();
                        // ngay is parsed with the current culture and rewritten as day/month/year.
                        // A DBNull value becomes an empty string, which Parse rejects, sending
                        // control to the catch below.
                        string ngay = DateTime.Parse(row["ngay"].ToString()).ToString("dd/MM/yyyy");
                        this.richTextBox_log_loi_bn.Text = this.richTextBox_log_loi_bn.Text + "\r\n - Ngày " + ngay + " - " + sophieu + " - " + tenhh + " - " + mahh1 + " (Thông tin thầu trống)";
                    }
                }
                // Closed here on success; the catch closes it on failure, so both paths leave the
                // connection shut for the next Open.
                Connection_his.Close();
            }
            catch (Exception ex)
            {
                // The failed query text is shown in the message and also appended to
                // richTextBox_sql.
                MessageBox.Show("E0541: " + ex.Message + "\r\n" + lenh_sql, "Lỗi kiểm tra thuốc");
                richTextBox_sql.Text = richTextBox_sql.Text + "\r\n" + lenh_sql;
                // Closed so that the temporary card check below can open it again.
                Connection_his.Close();
            }
            // This check runs even when the query above failed, because the catch has already
            // closed the connection.
            if (this.cbo_phien_ban_his.Text == "3.0")
            {
                try
                {
                    // Any row marked thetam = 1 for this makcb triggers the warning. Only the
                    // first row is read, so the warning is added once at most.
                    SqlCommand cmd_the_tam = new SqlCommand("SELECT * FROM dangky where thetam = 1 AND makcb = @makcb", Connection_his);
                    cmd_the_tam.Parameters.AddWithValue("@makcb", txt_makcb.Text);
                    Connection_his.Open();
                    SqlDataReader dr_the_tam = cmd_the_tam.ExecuteReader();
                    if (dr_the_tam.Read())
                    {
                        this.richTextBox_log_loi_bn.Text = this.richTextBox_log_loi_bn.Text + "\r\n\r\n * Kiểm tra kỹ mã thẻ tạm, BN đang được chọn trạng thải thẻ BHYT là thẻ tạm";
                    }
                    Connection_his.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E0073*", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Connection_his.Close();
                }
            }
        }

        /// <summary>
        /// Same drug check as kiem_tra_thuoc, except the "6.0" query filters on TTThau against
        /// dmthuocvattu, and errors are not copied into richTextBox_sql.
        /// </summary>
        public void kiem_tra_vat_tu1()
        {

            // Same identifier quoting as kiem_tra_thuoc, from the same text box.
            string ten_cot = ten_cot_sql(txt_ten_cot_ma_thuoc.Text);
            string lenh_sql = "select * from thanhtoanct ct JOIN thanhtoan tt on tt.sophieu = ct. sophieu JOIN dmthuocvattu dm on dm.mahh = ct.mahh where TTThau130 IS NULL "
                + " AND tienbh <>'0' AND makcb = @makcb"
                + " AND (" + ten_cot + " <>'40.17' OR " + ten_cot + " IS NULL)";

            if (this.cbo_phien_ban_his.Text == "6.0")
            {
                lenh_sql = "select * from thanhtoanct ct JOIN thanhtoan tt on tt.mathanhtoan  = ct.mathanhtoan  JOIN dmthuocvattu dm on dm.mahh = ct.mahh where TTThau IS NULL "
                    + " AND tienbh <>'0' AND makcb = @makcb"
                    + " AND (mabhyt <>'40.17' OR mabhyt IS NULL)";
            }
            // Alt shows the query with an option to copy it, as in kiem_tra_thuoc.
            if (ModifierKeys == Keys.Alt && MessageBox.Show(lenh_sql, "OK để copy 19", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                Clipboard.SetText(lenh_sql);
            }

            SqlCommand cmd = new SqlCommand(lenh_sql, Connection_his);
            cmd.Parameters.AddWithValue("@makcb", txt_makcb.Text);

            try
            {
                Connection_his.Open();
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // Each matching row adds one line built from the date, sophieu, tenhh and mahh1,
                // in the same format as kiem_tra_thuoc.
                if (dt.Rows.Count.ToString() != "0")
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string sophieu = row["sophieu"].ToString();
                        string tenhh = row["tenhh"].ToString();
                        string mahh1 = row["mahh1"].ToString();
                        string ngay = DateTime.Parse(row["ngay"].ToString()).ToString("dd/MM/yyyy");
                        this.richTextBox_log_loi_bn.Text = this.richTextBox_log_loi_bn.Text + "\r\n - Ngày " + ngay + " - " + sophieu + " - " + tenhh + " - " + mahh1 + " (Thông tin thầu trống)";
                    }
                }
                Connection_his.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("E0541: " + ex.Message + "\r\n" + lenh_sql, "Lỗi kiểm tra thuốc");
                Connection_his.Close();
            }
        }

        /// <summary>
        /// Loads the table named by lbl_ProcessorId.Text into the grid for loai, ordered by
        /// ngaygiobd. "BN" reads the BN twin, "CB" keeps the rows where txt_manv matches manv or
        /// manvktv, and "HN" reads the whole table. Any other value opens and closes the connection
        /// without loading anything.
        /// </summary>
        public void dua_ra_dataGridView(string loai)
        {
            // Declared before the try so the catch can still see how far query building got.
            string lenh_sql = "";
            try
            {
                Connection_4750.Open();
                // This default text is the query that the "HN" branch runs.
                lenh_sql = "SELECT * FROM " + lbl_ProcessorId.Text + "  ORDER BY ngaygiobd";
                SqlDataAdapter da = new SqlDataAdapter();
                if (loai == "BN")
                {
                    lenh_sql = "SELECT * FROM " + lbl_ProcessorId.Text + "BN ORDER BY ngaygiobd";
                    da = new SqlDataAdapter(lenh_sql, Connection_4750);
                    DataTable dt_bn = new DataTable();
                    da.Fill(dt_bn);
                    dataGridView_cls_bn.DataSource = dt_bn;
                }
                if (loai == "CB")
                {
                    lenh_sql = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE manv = @manv OR manvktv = @manv ORDER by ngaygiobd";
                    da = new SqlDataAdapter(lenh_sql, Connection_4750);
                    da.SelectCommand.Parameters.AddWithValue("@manv", txt_manv.Text);
                    DataTable dt_cb = new DataTable();
                    da.Fill(dt_cb);
                    dataGridView_cls_cb.DataSource = dt_cb;
                }
                if (loai == "HN")
                {
                    Clipboard.SetText(lenh_sql);
                    da = new SqlDataAdapter(lenh_sql, Connection_4750);
                    DataTable dt_hn = new DataTable();
                    da.Fill(dt_hn);
                    dataGridView_xem_ngay.DataSource = dt_hn;
                }
                Connection_4750.Close();
            }
            catch(Exception exep)
            {
                MessageBox.Show("Không thực hiện được câu lệnh truy vấn. Lỗi: " + exep.Message, "LỖI THỰC THI CLS EL_11", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Connection_4750.Close();
                // lenh_sql is still empty only when Open itself failed, so a query is put on the
                // clipboard only if one was built.
                if (lenh_sql != "")
                {
                    Clipboard.SetText(lenh_sql);
                }
            }

        }

        /// <summary>
        /// Works like dua_ra_dataGridView but keeps only rows whose ketqua is not empty. Rows with
        /// NULL ketqua are also dropped, since NULL &lt;&gt; '' is not true in SQL.
        /// </summary>
        public void loc_loi(string loai)
        {
            try
            {
                // Default filter, used by "HN" when no department is picked.
                string lenh_sql = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE ketqua <> ''";
                Connection_4750.Open();
                if (loai == "BN")
                {
                    lenh_sql = "SELECT * FROM " + lbl_ProcessorId.Text + "BN WHERE ketqua <> ''";
                    SqlDataAdapter da = new SqlDataAdapter(lenh_sql, Connection_4750);
                    DataTable dt_bn = new DataTable();
                    da.Fill(dt_bn);
                    dataGridView_cls_bn.DataSource = dt_bn;
                }
                if (loai == "CB")
                {
                    // Only the rows of the staff member on view, as dua_ra_dataGridView lists them.
                    lenh_sql = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE ketqua <> '' AND (manv = @manv OR manvktv = @manv)";
                    SqlDataAdapter da = new SqlDataAdapter(lenh_sql, Connection_4750);
                    da.SelectCommand.Parameters.AddWithValue("@manv", txt_manv.Text);
                    DataTable dt_cb = new DataTable();
                    da.Fill(dt_cb);
                    dataGridView_cls_cb.DataSource = dt_cb;
                }
                if (loai == "HN")
              {
                    // When cbo_khoa_all has text, the "HN" view narrows to the department code
                    // held in lbl_ma_khoa.
                    if (cbo_khoa_all.Text != "")
                  {
                       lenh_sql = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE  ketqua <> '' AND makhoa = @makhoa";
                   }
                    SqlDataAdapter da = new SqlDataAdapter(lenh_sql, Connection_4750);
                    da.SelectCommand.Parameters.AddWithValue("@makhoa", lbl_ma_khoa.Text);
                    DataTable dt_hn = new DataTable();
                    da.Fill(dt_hn);
                    dataGridView_xem_ngay.DataSource = dt_hn;
                }
                Connection_4750.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thực hiện được câu lệnh truy vấn. Lỗi: " + ex.Message, "LỖI KHI LỌC LỖI EL_12", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Connection_4750.Close();
            }

        }

        /// <summary>
        /// Rebuilds the BN twin of the work table from empty: it drops the table, then creates it
        /// again with the same columns as tao_tabel_temp plus mahh1.
        /// </summary>
        public void tao_tabel_temp_bn()
        {
            // Closed first so the Open below does not throw if an earlier caller left the
            // connection open.
            Connection_4750.Close();
            // DROP fails when the table does not exist yet, for example on a first run. That error
            // is swallowed so the CREATE still runs.
            try
            {
                Connection_4750.Open();
                SqlCommand cmd = new SqlCommand("DROP TABLE " + lbl_ProcessorId.Text + "BN", Connection_4750);
                // ExecuteReader runs the DDL statement; the reader is not read and ends when the
                // connection closes.
                cmd.ExecuteReader();
                Connection_4750.Close();
            }
            catch (Exception)
            {
                Connection_4750.Close();
            }
            try
            {
                // stt is an identity that numbers rows from 1. ketqua is the column that loc_loi
                // filters on, and ngaygiobd is the sort key used by dua_ra_dataGridView.
                string lenh_sql = "CREATE TABLE [dbo].[" + lbl_ProcessorId.Text + "BN]([stt] [int] IDENTITY(1,1) NOT NULL, [ngaychidinh] [datetime] NULL, [ngaygiobd] [datetime] NULL, [ngaygiokt] [datetime] NULL,[makcb] [nvarchar](20) NULL,[tenhh] [nvarchar](500) NULL, [trung] [nvarchar](MAX) NULL, [dongthoi] [nvarchar](MAX) NULL, [ketqua] [nvarchar](MAX) NULL,[sophieu] [nvarchar](20) NULL,[manv] [nvarchar](30) NULL,[manvktv] [nvarchar](30) NULL,[mahh] [nvarchar](50) NULL ,[madv] [nvarchar](20) NULL,[manhom] [nvarchar](2) NULL,[batloitrung] [nvarchar](1) NULL, [ngayravien] [datetime] NULL, [idtt] [nvarchar](20) NULL, [so_phut_lam] [nvarchar](3) NULL, [mamay] [nvarchar](50) NULL, [makhoa] [nvarchar](3) NULL, [madoituong] [nvarchar](3) NULL, [mahh1] [nvarchar](30) NULL, [ngay_dk] [datetime] NULL, [bs_chi_dinh] [nvarchar](30) NULL )";
                Connection_4750.Open();
                SqlCommand cmd = new SqlCommand(lenh_sql, Connection_4750);
                cmd.ExecuteReader();
                Connection_4750.Close();
            }
            catch (Exception ex)
            {
                // If DROP failed for any reason other than a missing table, the table still
                // exists, so CREATE fails and the error is reported here.
                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E019*", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Connection_4750.Close();
            }

        }

        /// <summary>
        /// Same drop-then-create sequence as tao_tabel_temp_bn, for the base table, whose columns
        /// do not include mahh1.
        /// </summary>
        public void tao_tabel_temp()
        {
            Connection_4750.Close();
            try
            {
                Connection_4750.Open();
                SqlCommand cmd = new SqlCommand("DROP TABLE " + lbl_ProcessorId.Text, Connection_4750);
                cmd.ExecuteReader();
                Connection_4750.Close();
            }
            catch (Exception)
            {
                Connection_4750.Close();
            }
            try
            {
                string lenh_sql = "CREATE TABLE [dbo].[" + lbl_ProcessorId.Text + "]([stt] [int] IDENTITY(1,1) NOT NULL, [ngaychidinh] [datetime] NULL, [ngaygiobd] [datetime] NULL, [ngaygiokt] [datetime] NULL,[makcb] [nvarchar](20) NULL,[tenhh] [nvarchar](500) NULL, [trung] [nvarchar](MAX) NULL, [dongthoi] [nvarchar](MAX) NULL, [ketqua] [nvarchar](MAX) NULL, [sophieu] [nvarchar](20) NULL,[manv] [nvarchar](30) NULL,[manvktv] [nvarchar](30) NULL,[mahh] [nvarchar](50) NULL ,[madv] [nvarchar](20) NULL,[manhom] [nvarchar](2) NULL,[batloitrung] [nvarchar](1) NULL, [ngayravien] [datetime] NULL, [idtt] [nvarchar](20) NULL, [so_phut_lam] [nvarchar](3) NULL, [mamay] [nvarchar](50) NULL, [makhoa] [nvarchar](3) NULL, [madoituong] [nvarchar](3) NULL, [ngay_dk] [datetime] NULL, [bs_chi_dinh] [nvarchar](30) NULL )";
                Connection_4750.Open();
                SqlCommand cmd = new SqlCommand(lenh_sql, Connection_4750);
                cmd.ExecuteReader();
                Connection_4750.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E019*", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Connection_4750.Close();
            }

        }

        /// <summary>
        /// Decides whether to reload the staff schedule into dataGridView_cls_cb. A count of 1 is
        /// treated as an empty grid, matching the RowCount - 1 total shown at the end.
        /// </summary>
        private void button_xem_cb_Click(object sender, EventArgs e)
        {
            int count = dataGridView_cls_cb.Rows.Count;
            // Trace: the date equals a picker date and the grid has 5 rows. The user is asked; OK
            // sets count to 1 and danap to 0, so nap_ngay reloads. Cancel leaves count at 5, so
            // nothing happens and danap stays 1.
            if (txt_ngay_cb.Text == dateTimePicker_tu_ngay_xem.Text || txt_ngay_cb.Text == dateTimePicker_den_ngay_xem.Text)
            {
                if (count > 1)
                {
                    danap = 1;
                    if (MessageBox.Show("BẠN CÓ MUỐN THỰC HIỆN NẠP LẠI LỊCH KHÔNG???", "NẠP LỊCH CÁN BỘ", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        count = 1;
                        danap = 0;
                    }
                }
            }
            else
            {
                // A different date always proceeds, with danap left at whatever value it had.
                count = 1;
            }
            if (count == 1)
            {
                dataGridView_cls_cb.ReadOnly = true;
                khoa_btn();
                // With danap at 1 the day is not loaded again; only the existing table is queried.
                if (danap == 0)
                {
                    nap_ngay("CB");
                }
                try
                {
                    Connection_4750.Open();
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter("SELECT * FROM " + lbl_ProcessorId.Text + " WHERE manv = @manv OR manvktv = @manv and batloitrung<>''", Connection_4750);
                    sqlDataAdapter.SelectCommand.Parameters.AddWithValue("@manv", txt_manv.Text);
                    DataTable dataTable = new DataTable();
                    sqlDataAdapter.Fill(dataTable);
                    dataGridView_cls_cb.DataSource = dataTable;
                    Connection_4750.Close();
                }
                catch(Exception exep)
                {
                    MessageBox.Show("Không thực hiện được câu lệnh truy vấn. Lỗi: " + exep.Message, "LỖI THỰC THI CLS EL_10", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Connection_4750.Close();
                }
                // With auto-check on, this handler does not call mo_btn, so the buttons stay
                // locked here and any unlocking is left to the kiem_tra call.
                if (chk_auto_check_cb.Checked)
                {
                    kiem_tra("CB");
                }
                else
                {
                    mo_btn();
                }
                lbl_tong.Text = "Tổng: " + (dataGridView_cls_cb.RowCount - 1);
            }
        }

        /// <summary>
        /// Resets the copy label and clears the patient name, since both belonged to the previous
        /// code.
        /// </summary>
        private void txt_makcb_TextChanged(object sender, EventArgs e)
        {
            lbl_copy_makcb.Text = "COPY";
            txt_ho_ten_bn.Text = "";
            // Removing spaces keeps them out of every query that later reads txt_makcb.Text as
            // @makcb.
            this.txt_makcb.Text = txt_makcb.Text.Replace(" ", "");
        }

        private void button_kt_cb_Click(object sender, EventArgs e)
        {
            kiem_tra("CB");
            dua_ra_dataGridView("CB");
        }

        private void button_kt_bn_Click(object sender, EventArgs e)
        {
            kiem_tra("BN");
        }

        /// <summary>
        /// A new date clears danap, so the next button_xem_cb click runs nap_ngay instead of only
        /// re-querying.
        /// </summary>
        private void txt_ngay_cb_ValueChanged(object sender, EventArgs e)
        {
            danap = 0;
        }

        /// <summary>
        /// Disables the eight load and check buttons while a long operation runs. mo_btn enables
        /// exactly the same eight, so both lists have to change together.
        /// </summary>
        public void khoa_btn()
        {
            bnt_nap_ngay.Enabled = false;
            button_xem_cb.Enabled = false;
            button_xem_bn.Enabled = false;
            btn_kiem_tra_ngay.Enabled = false;
            btn_loc_loi_all.Enabled = false;
            button_kt_cb.Enabled = false;
            button_kt_bn.Enabled = false;
            bnt_xem_lich_kham.Enabled = false;
        }

        public void mo_btn()
        {
            bnt_xem_lich_kham.Enabled = true;
            bnt_nap_ngay.Enabled = true;
            button_xem_cb.Enabled = true;
            button_xem_bn.Enabled = true;
            btn_kiem_tra_ngay.Enabled = true;
            btn_loc_loi_all.Enabled = true;
            button_kt_cb.Enabled = true;
            button_kt_bn.Enabled = true;
        }

        /// <summary>
        /// Loads the day view into dataGridView_xem_ngay. When danap is 0 it always reloads. When
        /// danap is 1, it reloads only if the grid count is exactly 1, or if the count is above 1
        /// and the user confirms.
        /// </summary>
        private void bnt_nap_ngay_Click(object sender, EventArgs e)
        {
            int count = dataGridView_xem_ngay.Rows.Count;
            if (danap == 1)
            {
                if (count > 1 && MessageBox.Show("BẠN CÓ MUỐN THỰC HIỆN NẠP LẠI LỊCH KHÔNG???", "NẠP LỊCH", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    count = 1;
                }
            }
            else
            {
                count = 1;
            }
            if (count == 1)
            {
                // Marks the day as loaded, so a later click asks before reloading.
                danap = 1;
                dataGridView_xem_ngay.ReadOnly = true;
                khoa_btn();
                nap_ngay("HN");
                lbl_st.Text = "HOÀN THÀNH QUÁ TRÌNH NẠP DỮ LIỆU";
                // DoEvents lets the status label repaint before the grid load blocks the UI thread
                // again.
                Thread.Sleep(1);
                Application.DoEvents();
                dua_ra_dataGridView("HN");
                if (chk_auto_check.Checked)
                {
                    kiem_tra("HN");
                }
                else
                {
                    mo_btn();
                }
            }
            // Runs on every click, including when the reload was declined.
            Bao_cao_online();
        }
    }
}

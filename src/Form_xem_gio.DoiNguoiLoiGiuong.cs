/*
 * Serves several tabs of the form. It moves a day's work records from one staff code to another,
 * browses and dismisses rows of the DS_HS_LOI error table, tests a SQL Server login and lists its
 * databases, and shows bed occupancy for one department with duplicate beds flagged and free beds
 * listed. Combo boxes are filled with "name (code)" strings, and their SelectedIndexChanged
 * handlers split that text to put the code into a textbox or label that later queries bind as
 * parameters. The shared Connection_his and Connection_4750 fields are opened and closed inside
 * single handlers, so each handler needs them closed on entry. Other handlers build their own
 * SqlConnection from connectionString_his or connectionString_4750.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using LoadConfig;
using System.Diagnostics;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Net.Http;
using System.Globalization;
using Microsoft.VisualBasic.Logging;
using System.Net.Http.Formatting;

namespace Xem_gio
{
    public partial class Form_xem_gio : Form
    {
        /// <summary>
        /// Loads up to 1000 rows for the chosen day and staff code into dataGridView_ds_lam,
        /// matching the code in either the main or the technician column; btn_update_nv_Click later
        /// walks exactly these rows.
        /// </summary>
        private void btn_nap_ds_lam_Click(object sender, EventArgs e)
        {
            // The picker text must be dd/MM/yyyy or ParseExact throws before the try; the time
            // part is always 00:00:00, so the equality test only finds rows stored at midnight of
            // that day.
            string ngay = (DateTime.ParseExact(dateTimePicker_ngay_lam.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd HH:mm:ss");

            string sql_ds_lam = "SELECT TOP 1000 * FROM dalam WHERE ngay=@ngay and (manv = @manv OR manvktv = @manv)";
            // Version "6.0" of cbo_phien_ban_his switches to the ketquacls table and its column
            // names; any other text keeps dalam.
            if (cbo_phien_ban_his.Text == "6.0")
            {
                sql_ds_lam = "SELECT TOP 1000 * FROM ketquacls WHERE ngaylam = @ngay and (manvlam = @manv OR maktvlam = @manv)";
            }
            if (txt_manv_tim_doi.Text != "")
            {
                try
                {
                    Connection_4750.Open();
                    // The adapter gets its own connection from connectionString_his, which
                    // SqlDataAdapter opens and closes around Fill by itself.
                    SqlDataAdapter ad_ds_lam = new SqlDataAdapter(sql_ds_lam, connectionString_his);
                    ad_ds_lam.SelectCommand.Parameters.AddWithValue("@ngay", ngay);
                    ad_ds_lam.SelectCommand.Parameters.AddWithValue("@manv", txt_manv_tim_doi.Text);


                    DataTable dt_ds_lam = new DataTable();
                    ad_ds_lam.Fill(dt_ds_lam);

                    this.dataGridView_ds_lam.DataSource = dt_ds_lam;

                    Connection_4750.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không thực hiện được câu lệnh truy vấn. Lỗi: " + ex.Message, "LỖI THỰC THI CLS EL_11", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Closing in the catch returns the shared connection to the closed state so
                    // the next handler's Open does not throw.
                    Connection_4750?.Close();
                }
            }
            else
            {
                MessageBox.Show("chưa chọn vị trí");
            }
        }
        /// <summary>
        /// Rewrites every loaded row from the old code in txt_manv_tim_doi to the code in
        /// txt_ma_nv_moi, keyed per row by idtt and the day; the old code is read at click time, so
        /// changing it after loading makes the WHERE clauses match nothing.
        /// </summary>
        private void btn_update_nv_Click(object sender, EventArgs e)
        {
            if (txt_ma_nv_moi.Text != "")
            {
                string ngay = (DateTime.ParseExact(dateTimePicker_ngay_lam.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd HH:mm:ss");
                // The last grid row is treated as the empty new-row line: with RowCount 6 the loop
                // visits rows 0 to 4.
                int so_dong = dataGridView_ds_lam.RowCount;
                // One connection serves the whole loop and is opened and closed once per row.
                SqlConnection sqlConnection = new SqlConnection(connectionString_his);
                for (int ii = 0; ii <= so_dong - 2; ii++)
                {
                    // This read is outside the try, so an empty idtt cell throws and stops the
                    // rest of the loop.
                    string idtt = this.dataGridView_ds_lam.Rows[ii].Cells["idtt"].Value.ToString();

                    string query_dalam_khanh = " UPDATE dalam SET manv  = @manv_moi WHERE manv=@manv_cu and ngay = @ngay AND idtt= @idtt";
                    string query_dalam_gm = "\r\n UPDATE dalam SET manvktv  = @manv_moi WHERE manvktv=@manv_cu and ngay = @ngay AND idtt= @idtt";
                    if (cbo_phien_ban_his.Text == "6.0")
                    {
                        query_dalam_khanh = " UPDATE ketquacls SET manvlam  = @manv_moi WHERE manvlam=@manv_cu and ngaylam = @ngay AND idtt= @idtt";
                        query_dalam_gm = "\r\n UPDATE ketquacls SET maktvlam  = @manv_moi WHERE maktvlam=@manv_cu and ngaylam = @ngay AND idtt= @idtt";
                    }

                    // Both UPDATEs run as one batch: each changes only its own column and only
                    // where that column held the old code, so a row holding the old code in both
                    // columns gets both replaced.
                    string query_dalam = query_dalam_khanh + query_dalam_gm;

                    try
                    {
                        sqlConnection.Open();
                        SqlCommand Sqlcmd = new SqlCommand(query_dalam, sqlConnection);
                        Sqlcmd.Parameters.AddWithValue("@manv_moi", txt_ma_nv_moi.Text);
                        Sqlcmd.Parameters.AddWithValue("@manv_cu", txt_manv_tim_doi.Text);
                        Sqlcmd.Parameters.AddWithValue("@ngay", ngay);
                        Sqlcmd.Parameters.AddWithValue("@idtt", idtt);
                        Sqlcmd.ExecuteNonQuery();
                        sqlConnection.Close();
                    }
                    catch (Exception ex)
                    {
                        // A failed row is reported and the loop goes on to the next row.
                        MessageBox.Show("E3424: " + ex.Message, "Lỗi lưu giờ");
                        sqlConnection.Close();
                    }
                    // The caption shows the last index, one less than the row count: 5 rows give
                    // "4"; with no data rows the loop never runs and no message appears.
                    if (ii == so_dong - 2)
                    {
                        MessageBox.Show("Hoàn thành", ii.ToString());
                    }
                }
            }
            else
            {
                MessageBox.Show("chưa chọn mã NV mới");
            }
        }
        /// <summary>
        /// Refills cbo_ten_nv_cu with staff whose name contains the typed text, or with every staff
        /// row when the box is empty, sorted by name.
        /// </summary>
        private void label96_Click(object sender, EventArgs e)
        {
            string query_manv_cu = "SELECT * FROM dmnhanvien  ORDER BY tennv";
            string ten_nv_tim = cbo_ten_nv_cu.Text;
            if (cbo_ten_nv_cu.Text != "")
            {
                query_manv_cu = "SELECT * FROM dmnhanvien WHERE tennv LIKE N'%' + @tennv + N'%'  ORDER BY tennv";
            }
            // Items are cleared before the query runs, so a failed load leaves the combo empty.
            this.cbo_ten_nv_cu.Items.Clear();
            this.cbo_ten_nv_cu.ResetText();
            try
            {
                Connection_his.Open();

                SqlCommand command = new SqlCommand(query_manv_cu, Connection_his);
                command.Parameters.AddWithValue("@tennv", ten_nv_tim);
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                DataTable table = new DataTable();
                adapter.Fill(table);

                foreach (DataRow dr in table.Rows)
                {
                    // The " (code)" suffix is what cbo_ten_nv_cu_SelectedIndexChanged splits to
                    // find the staff code.
                    this.cbo_ten_nv_cu.Items.Add(dr["tennv"].ToString() + " (" + dr["manv"].ToString() + ")");//Hiển thị cột nhân viên làm               
                }
                Connection_his.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không nạp được danh sách cán bộ do máy của bạn bị mất kết nối đến máy chủ. Hãy kiểm tra kết nối mạng và thử lại.", "THÔNG BÁO");
                MessageBox.Show(ex.Message);
                Connection_his?.Close();
            }
        }
        private void cbo_ten_nv_cu_SelectedIndexChanged(object sender, EventArgs e)
        {

            // Splits on the first "(": "Name (123)" gives words[1] = "123)", and removing ")"
            // leaves "123"; text with no "(" makes words[1] throw IndexOutOfRangeException.
            string[] words = this.cbo_ten_nv_cu.Text.Split(new string[] { "(" }, StringSplitOptions.None);
            txt_manv_tim_doi.Text = words[1].Replace(")", "");    //Lấy ra mã cán bộ theo tên cán bộ
        }

        /// <summary>
        /// Same search as label96_Click, but fills the combo for the new staff member.
        /// </summary>
        private void label99_Click(object sender, EventArgs e)
        {
            string query_ds_nv_moi = "SELECT * FROM dmnhanvien  ORDER BY tennv";
            string ten_nv_tim = cbo_ten_nv_moi.Text;
            if (cbo_ten_nv_moi.Text != "")
            {
                query_ds_nv_moi = "SELECT * FROM dmnhanvien WHERE tennv LIKE N'%' + @tennv + N'%'  ORDER BY tennv";
            }
            this.cbo_ten_nv_moi.Items.Clear();
            this.cbo_ten_nv_moi.ResetText();

            try
            {

                Connection_his.Open();
                SqlCommand command = new SqlCommand(query_ds_nv_moi, Connection_his);
                command.Parameters.AddWithValue("@tennv", ten_nv_tim);
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                DataTable table = new DataTable();
                adapter.Fill(table);

                foreach (DataRow dr in table.Rows)
                {
                    this.cbo_ten_nv_moi.Items.Add(dr["tennv"].ToString() + " (" + dr["manv"].ToString() + ")");//Hiển thị cột nhân viên làm               
                }
                Connection_his.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không nạp được danh sách cán bộ do máy của bạn bị mất kết nối đến máy chủ. Hãy kiểm tra kết nối mạng và thử lại.", "THÔNG BÁO");
                MessageBox.Show(ex.Message);
                Connection_his?.Close();
            }
        }

        private void cbo_ten_nv_moi_SelectedIndexChanged(object sender, EventArgs e)
        {

            string[] words = this.cbo_ten_nv_moi.Text.Split(new string[] { "(" }, StringSplitOptions.None);
            // Sets the new code, which also fires txt_ma_nv_moi_TextChanged.
            this.txt_ma_nv_moi.Text = words[1].Replace(")", "");    //Lấy ra mã cán bộ theo tên cán bộ
        }

        /// <summary>
        /// Enables the update button only when the new code equals one fixed value; nothing in this
        /// handler disables it again for other values.
        /// </summary>
        private void txt_ma_nv_moi_TextChanged(object sender, EventArgs e)
        {
            if (txt_ma_nv_moi.Text == "38710")
            {
                btn_update_nv.Enabled = true;
            }
        }

        /// <summary>
        /// Enter in the record-code box runs the same lookup as the view button.
        /// </summary>
        private void txt_makcb_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                Xem_bn();
            }
        }

        private void button_xem_bn_Click(object sender, EventArgs e)
        {
            Xem_bn();
        }

        /// <summary>
        /// The label keeps "ĐÃ COPY" after this; nothing here resets it.
        /// </summary>
        private void lbl_copy_makcb_Click(object sender, EventArgs e)
        {
            if (txt_makcb.Text != "")
            {
                Clipboard.SetText(txt_makcb.Text);
                lbl_copy_makcb.Text = "ĐÃ COPY";
            }
        }

        private void tabPage_doi_nguoi_Click(object sender, EventArgs e)
        {

        }

        private void btn_excel_log_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Copies the MA_LK values of dataGridView_LOG as one ";"-joined string; tong leaves out
        /// the new-row line, and more than one data row is required, so a single row is never
        /// copied.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            int tong = dataGridView_LOG.RowCount - 1;
            if (tong > 1)
            {
                string xuat = "";
                // Walking from the last row to the first and prepending keeps grid order with a
                // trailing separator: rows A, B, C give "A;B;C;".
                for (int i = tong - 1; i >= 0; i--)
                {
                    xuat = dataGridView_LOG.Rows[i].Cells["MA_LK"].Value.ToString() + ";" + xuat;
               }
                if (MessageBox.Show("Đã copy danh sách " + tong.ToString() + " bệnh nhân. Bạn hãy Paste vào HIS và xuất lại", "THÔNG BÁO", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    // The clipboard is set only after OK, even though the message already says the
                    // list was copied.
                    Clipboard.SetText(xuat);
                }
            }

        }

        /// <summary>
        /// Shows the clicked row's LOI_4750 text; errors such as a header click (row index -1) or a
        /// null cell are swallowed and leave the box empty.
        /// </summary>
        private void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            richTextBox_loi_4750.Text = "";
            try
            {
                DataGridViewRow row = this.dataGridView_LOG.Rows[e.RowIndex];
                this.richTextBox_loi_4750.Text = row.Cells["LOI_4750"].Value.ToString();
            }
            catch (Exception)
            {
            }
            // With auto-pick on, the row's MA_LK and LOAI_HS go into txt_makcb_bo_loi and
            // lbl_loai_hs, the two keys btn_bo_loi_Click uses, and MA_LK is also put on the
            // clipboard.
            if (chk_au_to_get_makcb.Checked == true)
            {
                try
                {
                    this.txt_makcb.Text = this.dataGridView_LOG.Rows[e.RowIndex].Cells["MA_LK"].Value.ToString();
                    Clipboard.SetText(txt_makcb.Text);
                    this.txt_makcb_bo_loi.Text = this.dataGridView_LOG.Rows[e.RowIndex].Cells["MA_LK"].Value.ToString();
                    this.lbl_loai_hs.Text = this.dataGridView_LOG.Rows[e.RowIndex].Cells["LOAI_HS"].Value.ToString();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Requeries on every drop-down, listing only departments whose ten appears in
        /// DS_HS_LOI.khoa; there is no try, so a connection failure propagates.
        /// </summary>
        private void cbo_khoa_rv_DropDown(object sender, EventArgs e)
        {
            SqlConnection connection_khoa_rv = new SqlConnection(connectionString_4750);
            connection_khoa_rv.Open();
            SqlCommand command = new SqlCommand("SELECT * from DM_KHOA_AX WHERE ten in (SELECT khoa FROM DS_HS_LOI)", connection_khoa_rv);
            SqlDataAdapter adapter = new SqlDataAdapter(command);
            DataTable table = new DataTable();
            adapter.Fill(table);
            cbo_khoa_rv.Text = "";
            cbo_khoa_rv.Items.Clear();

            foreach (DataRow dr in table.Rows)
            {
                cbo_khoa_rv.Items.Add(dr["ten"].ToString() + " (" + dr["ma"].ToString() + ")");
            }
            connection_khoa_rv.Close();
        }

        private void cbo_khoa_rv_SelectedIndexChanged(object sender, EventArgs e)
        {
            string[] words = this.cbo_khoa_rv.Text.Split(new string[] { "(" }, StringSplitOptions.None);
            // Keeps the name part before "(", with its trailing space: "Name (12)" gives "Name ".
            // That text is bound as @khoa, and SQL Server's = ignores trailing spaces when
            // comparing strings.
            this.label_ten_khoa.Text = words[0].Replace(")", "");
        }

        /// <summary>
        /// Switches between a month/year filter, defaulted to the current two-digit month and
        /// four-digit year, and a single-day picker; btn_nap_loi_Click builds its WHERE clause from
        /// this combo's text.
        /// </summary>
        private void cbo_dang_xem_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbo_dang_xem.Text == "Xem theo tháng")
            {
                this.dateTimePicker_ngay_log_4750.Visible = false;
                this.cbo_thang_xem.Visible = true;
                this.cbo_nam_thanh_toan.Visible = true;
                this.label105.Text = "Tháng thanh toán";
                this.cbo_nam_thanh_toan.Text = DateTime.Now.ToString("yyyy");
                this.cbo_thang_xem.Text = DateTime.Now.ToString("MM");
            }
            if (cbo_dang_xem.Text == "Xem theo ngày")
            {
                this.dateTimePicker_ngay_log_4750.Visible = true;
                this.cbo_thang_xem.Visible = false;
                this.cbo_nam_thanh_toan.Visible = false;
                this.label105.Text = "Ngày thanh toán";
            }
        }

        /// <summary>
        /// Marks the selected error as dismissed by stamping ngay_bo_loi with the local current
        /// time, then reloads the list.
        /// </summary>
        private void btn_bo_loi_Click(object sender, EventArgs e)
        {
            string query = "UPDATE DS_HS_LOI set ngay_bo_loi = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE MA_LK = @ma_lk AND LOAI_HS = @loai_hs";
            Connection_4750.Open();
            // Open sits before the try, and finally closes even when ExecuteNonQuery throws; the
            // exception then propagates and the reload is skipped.
            try
            {
                SqlCommand command = new SqlCommand(query, Connection_4750);
                command.Parameters.AddWithValue("@ma_lk", txt_makcb_bo_loi.Text);
                command.Parameters.AddWithValue("@loai_hs", lbl_loai_hs.Text);
                command.ExecuteNonQuery();                   //Thực thi query
            }
            finally
            {
                Connection_4750.Close();
            }

            btn_nap_loi.PerformClick();

        }

        /// <summary>
        /// Builds the error-list query from the view mode, department, dismissed filter and content
        /// text.
        /// </summary>
        private void btn_nap_loi_Click(object sender, EventArgs e)
        {
            SqlConnection connection_loi = new SqlConnection(connectionString_4750);
            string query_load_loi = "SELECT * FROM DS_HS_LOI WHERE loi <>'' ";
            if (this.cbo_dang_xem.Text == "Xem theo tháng")
            {
                // @thang_nam is the year text, a hyphen and the month text, matched anywhere
                // inside NGAY_RV.
                query_load_loi = query_load_loi + " AND NGAY_RV like N'%' + @thang_nam + N'%'";
            }
            if (this.cbo_dang_xem.Text == "Xem theo ngày")
            {
                string ngay = (DateTime.ParseExact(dateTimePicker_ngay_log_4750.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd");

                // The bounds are strict, so times at exactly 00:00 or from 23:59 onward are
                // excluded.
                query_load_loi = query_load_loi + " AND NGAY_RV > '" + ngay + " 00:00' AND NGAY_RV < '" + ngay + " 23:59'";
            }

            if (this.cbo_khoa_rv.Text != "")
            {
                // The parameter value comes from label_ten_khoa, not from the combo's "name
                // (code)" text.
                query_load_loi = query_load_loi + " AND Khoa = @khoa";
            }
            if (this.cbo_loai_loi.Text != "")
            {
                // Any non-empty loai_loi selection limits the list to rows not yet dismissed.
                query_load_loi = query_load_loi + " AND ngay_bo_loi IS NULL";
            }


            // Always added; an empty content box gives '%%', which matches every non-NULL LOI.
            query_load_loi = query_load_loi + " AND LOI like N'%' + @noi_dung + N'%'";

            try
            {
                // Holding Alt while clicking shows the generated SQL and offers to copy it.
                if (Control.ModifierKeys == Keys.Alt)
                {
                    if (MessageBox.Show(query_load_loi, "Kẹt phím Ctrl E19", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        Clipboard.SetText(query_load_loi);
                    }
                }
                connection_loi.Open();
                // ORDER BY is appended here, and all three parameters are bound whether or not the
                // query uses them.
                SqlDataAdapter ad_ds_loi = new SqlDataAdapter(query_load_loi + " ORDER BY ngay", connection_loi);
                ad_ds_loi.SelectCommand.Parameters.AddWithValue("@thang_nam", cbo_nam_thanh_toan.Text + "-" + cbo_thang_xem.Text);
                ad_ds_loi.SelectCommand.Parameters.AddWithValue("@khoa", label_ten_khoa.Text);
                ad_ds_loi.SelectCommand.Parameters.AddWithValue("@noi_dung", cbo_noi_dung_chi_tiet.Text);
                DataTable dt_ds_loi = new DataTable();
                ad_ds_loi.Fill(dt_ds_loi);
                dataGridView_LOG.DataSource = dt_ds_loi;
                connection_loi.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message, "Lỗi thực thi E0076", MessageBoxButtons.OK, MessageBoxIcon.Error);
                connection_loi.Close();
                MessageBox.Show(query_load_loi);
            }
        }

        private void button_update_Click(object sender, EventArgs e)
        {
            // The relative name is resolved against the process's working directory; a missing
            // file throws out of the handler.
            System.Diagnostics.Process.Start("Update.exe");
        }

        /// <summary>
        /// Checks the server, user and password boxes in that order, with one combined message when
        /// all three are empty, then tests a SQL login and lists the server's databases into
        /// cbo_data_130.
        /// </summary>
        private void label7_Click(object sender, EventArgs e)
        {
            if (txt_username_130.Text.Length == 0 && txt_password_130.Text.Length == 0 && txt_server_130.Text.Length == 0) MessageBox.Show("Bạn chưa nhập thông tin đăng nhập. Hãy nhập vào để tiếp tục!", "LỖI ĐĂNG NHẬP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else if (txt_server_130.Text.Length == 0) MessageBox.Show("Bạn chưa nhập tên máy chủ hoặc IP. Hãy nhập vào để tiếp tục!", "LỖI ĐĂNG NHẬP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else if (txt_username_130.Text.Length == 0) MessageBox.Show("Bạn chưa nhập tên đăng nhập.Hãy nhập vào để tiếp tục!", "LỖI ĐĂNG NHẬP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else if (txt_password_130.Text.Length == 0) MessageBox.Show("Bạn chưa nhập mật khẩu. Hãy nhập vào để tiếp tục!", "LỖI ĐĂNG NHẬP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
            {
                // An empty Initial Catalog connects to the login's default database.
                var Server_chung = String.Format("Data Source={0};Initial Catalog='';User ID={1};Password={2};", txt_server_130.Text, txt_username_130.Text, txt_password_130.Text);
               
                using (SqlConnection sqlConnection1 = new SqlConnection(Server_chung))
                {
                    try
                    {
                        sqlConnection1.Open();
                        MessageBox.Show("KẾT NỐI THÀNH CÔNG ĐẾN MÁY CHỦ: " + txt_server_130.Text, "KẾT NỐI THÀNH CÔNG", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        sqlConnection1.Close();
                        string sql = "SELECT name FROM master.dbo.sysdatabases";
                        // A second connection reads the database names; any error here is
                        // swallowed and leaves cbo_data_130 unchanged.
                        using (SqlConnection sqlConnection = new SqlConnection(Server_chung))
                        {
                            try
                            {
                                sqlConnection.Open();

                                SqlCommand command = new SqlCommand(sql, sqlConnection);
                                SqlDataReader reader = command.ExecuteReader();
                                DataTable dt = new DataTable();
                                // Adding the column before Load makes sure "name" exists for
                                // ValueMember.
                                dt.Columns.Add("name", typeof(string));
                                dt.Load(reader);

                                cbo_data_130.ValueMember = "name";
                                cbo_data_130.DataSource = dt;
                                sqlConnection.Close();
                            }
                            catch (Exception)
                            {
                            }

                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Hãy kiểm tra lại thông tin đăng nhập!", "*LỖI ĐĂNG NHẬP*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Every click resets the bed date to now, but the department list loads only once:
        /// load_dskhoa_giuong turns 1 after success, and a failure leaves it 0 so the next click
        /// retries.
        /// </summary>
        private void cbo_khoa_xep_giuong_MouseClick(object sender, MouseEventArgs e)
        {
            dateTimePicker_giuong.Text = DateTime.Now.ToString();
            if (load_dskhoa_giuong == 0)
            {
                string query_ds_khoa = "SELECT * FROM dmkk where makk in (select makk from xepphonggiuong)";
                try
                {
                    Connection_his.Open();

                    SqlCommand command = new SqlCommand(query_ds_khoa, Connection_his);
                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    DataTable table = new DataTable();
                    adapter.Fill(table);

                    foreach (DataRow dr in table.Rows)
                    {
                        this.cbo_khoa_xep_giuong.Items.Add(dr["tenkk"].ToString() + " (" + dr["makk"].ToString() + ")");
                    }
                    Connection_his.Close();
                    load_dskhoa_giuong = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không nạp được danh sách khoa do máy của bạn bị mất kết nối đến máy chủ. Hãy kiểm tra kết nối mạng và thử lại.", "THÔNG BÁO");
                    MessageBox.Show(ex.Message);

                    MessageBox.Show(query_ds_khoa);
                    Connection_his?.Close();
                }
            }
        }
        private void btn_nap_giuong_Click(object sender, EventArgs e)
        {
            this.richTextBox1.Text = "";
            this.richTextBox_giuong_trong.Text = "";

            // Picks stays that overlap the chosen day: started by its end and ending on or after
            // its start, or still open; DateTime.Parse reads the picker text with the current
            // culture.
            string query_ds_hs = "SELECT ROW_NUMBER() OVER (order by g.sogiuong) AS STT, makcb ,sogiuong,tungay,denngay,x.magiuong FROM xepphonggiuong x JOIN dmgiuong g on g.magiuong = x.magiuong JOIN dmkk kk on kk.makk = g.makk WHERE tungay <= '" + DateTime.Parse(dateTimePicker_giuong.Text).ToString("yyyy-MM-dd 23:59:59") + "' AND (denngay >= '" + DateTime.Parse(dateTimePicker_giuong.Text).ToString("yyyy-MM-dd 00:00:00") + "' OR denngay IS NULL) AND kk.makk = @makk ORDER BY g.sogiuong";
            richTextBox1.Text = "";
            // Open is outside the try, but both catches swallow their errors, so the Close below
            // still runs.
            Connection_his.Open();
            try
            {
                SqlDataAdapter ad_ds_hs = new SqlDataAdapter(query_ds_hs, Connection_his);
                ad_ds_hs.SelectCommand.Parameters.AddWithValue("@makk", label_ma_kk_giuong.Text);
                DataTable dt_ds_hs = new DataTable();
                ad_ds_hs.Fill(dt_ds_hs);
                this.dataGridView_giuong.DataSource = dt_ds_hs;
                        try
                        {
                            // Runs on the rows just bound; its own catch keeps its errors apart
                            // from query errors.
                            kiem_tra_giuong();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Lỗi E512");
                        }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thực hiện được câu lệnh truy vấn. Lỗi: " + ex.Message, "LỖI K001", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Connection_his.Close();
        }

        /// <summary>
        /// For each occupied row it fills doituong with one database call per row, collects
        /// magiuong, and marks "Trùng" when another row has the same sogiuong. It then lists the
        /// department's beds that are not in the collected set.
        /// </summary>
        public void kiem_tra_giuong()
        {
            // hang is the index of the last data row, leaving out the new-row line.
            int hang = dataGridView_giuong.RowCount-2;
            List<string> ds_magiuong = new List<string>();
            for (int ii = 0; ii <= hang; ii++)
            {
                // The first value opens with a quote and later ones with "','"; with the closing
                // quote at the end, beds 7 and 9 give '7','9'.
                string dau_ngan = "','";
                if (ii == 0) { dau_ngan = "'"; }
                string stt = this.dataGridView_giuong.Rows[ii].Cells["stt"].Value.ToString();
                string makcb = this.dataGridView_giuong.Rows[ii].Cells["makcb_g"].Value.ToString();
                string sogiuong = this.dataGridView_giuong.Rows[ii].Cells["sogiuong"].Value.ToString();
                string magiuong = this.dataGridView_giuong.Rows[ii].Cells["magiuong"].Value.ToString();
                this.dataGridView_giuong.Rows[ii].Cells["doituong"].Value = doituong_kcb(makcb);
                richTextBox1.Text = richTextBox1.Text + dau_ngan + magiuong;
                ds_magiuong.Add(magiuong);
                for (int jj = 0; jj <= hang; jj++)
                {
                    string stt_tam = this.dataGridView_giuong.Rows[jj].Cells["stt"].Value.ToString();
                    string makcb_tam = this.dataGridView_giuong.Rows[jj].Cells["makcb_g"].Value.ToString();
                    string sogiuong_tam = this.dataGridView_giuong.Rows[jj].Cells["sogiuong"].Value.ToString();

                    // Rows are told apart by stt, which ROW_NUMBER makes distinct, so both rows of
                    // a duplicate pair are marked; the scan is quadratic in the row count.
                    if (stt != stt_tam && sogiuong == sogiuong_tam)
                    {
                        dataGridView_giuong.Rows[ii].Cells["trangthai"].Value = "Trùng";
                    }
                }
            }
            richTextBox1.Text = richTextBox1.Text + "'";
            // One parameter name per collected bed, @magiuong0 to @magiuongN-1, so bed codes never
            // go into the SQL text.
            string[] ten_tham_so = new string[ds_magiuong.Count];
            for (int kk = 0; kk < ds_magiuong.Count; kk++)
            {
                ten_tham_so[kk] = "@magiuong" + kk.ToString();
            }
            // With no occupied rows the list becomes a single quoted literal so the NOT IN clause
            // stays valid SQL.
            string ds_in = ten_tham_so.Length > 0 ? string.Join(",", ten_tham_so) : "''";
            string query_giuong_trong = "SELECT * FROM dmgiuong WHERE magiuong NOT in (" + ds_in + ") and makk = @makk ORDER BY sogiuong";
            SqlConnection sqlConnection = new SqlConnection(connectionString_his);
            SqlCommand Sqlcmd = new SqlCommand(query_giuong_trong, sqlConnection);
            Sqlcmd.Parameters.AddWithValue("@makk", label_ma_kk_giuong.Text);
            for (int kk = 0; kk < ds_magiuong.Count; kk++)
            {
                Sqlcmd.Parameters.AddWithValue(ten_tham_so[kk], ds_magiuong[kk]);
            }
            sqlConnection.Open();
            SqlDataAdapter adapter = new SqlDataAdapter(Sqlcmd);
            DataTable dt = new DataTable();
            adapter.Fill(dt);

            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    string so_giuong_trong = row["sogiuong"].ToString();
                    richTextBox_giuong_trong.Text = richTextBox_giuong_trong.Text + so_giuong_trong + "\r\n";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Lỗi");
                }
            }
            sqlConnection.Close();
        }

        /// <summary>
        /// Returns "Viện phí" unless dangkythebhyt has a row for makcb; then it returns the first
        /// row's five card columns joined as sothe. A NULL part makes the joined value NULL, which
        /// ToString turns into an empty string.
        /// </summary>
        public string doituong_kcb(string makcb)

        {
            string doituong = "Viện phí";
            SqlConnection conn = new SqlConnection(connectionString_his);
            // Open is outside the try, so a connection failure propagates to the caller, here
            // kiem_tra_giuong.
            conn.Open();
            SqlCommand command;
            try
            {
                command = new SqlCommand("SELECT mathe + maql + matinh+maquan+thutu as sothe, * FROM dangkythebhyt WHERE makcb=@makcb", conn);
                command.Parameters.AddWithValue("@makcb", makcb);
                SqlDataReader dataReader = command.ExecuteReader();
                if (dataReader.Read())
                {
                    doituong = dataReader["sothe"].ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E0071*", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            conn.Close();
            return doituong;
        }
        private void cbo_khoa_xep_giuong_SelectedIndexChanged(object sender, EventArgs e)
        {
            string[] words = this.cbo_khoa_xep_giuong.Text.Split(new string[] { "(" }, StringSplitOptions.None);
            // Takes the department code from inside the parentheses; btn_nap_giuong_Click and
            // kiem_tra_giuong bind it as @makk.
            label_ma_kk_giuong.Text = words[1].Replace(")", "");    //Lấy ra mã khoa
        }

        /// <summary>
        /// Disposes designer components only on explicit disposal, then lets Form release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

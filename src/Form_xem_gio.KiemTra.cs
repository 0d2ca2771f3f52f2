/*
 * Runs a batch of rule checks over service rows and writes the findings back to a SQL table. The
 * table is named by lbl_ProcessorId.Text, with a "BN" suffix in BN mode. loai_kt picks the source
 * of the rows. "HN" walks the rows of dataGridView_xem_ngay. "CB" walks table rows whose manv or
 * manvktv equals txt_manv.Text. "BN" walks every row of the BN table. Each row can be checked for
 * time order, a minimum worked duration, result and description text in the HIS database, and
 * overlaps with other rows; which checks run depends on its group and batloitrung values and on
 * the form's checkboxes. Everything runs on the calling thread, using Thread.Sleep with
 * Application.DoEvents to keep the window repainting. The counters so_loi and so_dong pick the
 * closing dialog.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Net.Http;
using LoadConfig;

namespace Xem_gio
{
    public partial class Form_xem_gio : Form
    {
        /// <summary>
        /// loai_kt is compared case-sensitively with "HN", "CB" and "BN". Any other value still
        /// clears ketqua in the table without the BN suffix and calls dua_ra_dataGridView. No row
        /// is then visited, so so_dong stays 0 and the run ends with the "no services" message.
        /// </summary>
        public void kiem_tra(string loai_kt)
        {
            // The short pause and DoEvents let queued window messages run before the long
            // synchronous database work begins. Because DoEvents pumps the message loop, the user
            // can still click controls while the check is running.
            Thread.Sleep(100);
            Application.DoEvents();
            // so_loi counts findings that go into the summary dialog and so_dong counts visited
            // rows. Both are incremented in every mode. Their combination at the end decides
            // between the success message, the prompt to filter errors, and the empty-selection
            // message.
            int so_loi = 0;
            int so_dong = 0;
            // Connection is shared by the reset below and by the CB and BN branches. The CB and BN
            // branches keep it open for their whole loop, while the per-row lookups use separate
            // connections.
            SqlConnection Connection = new SqlConnection(connectionString_4750);
            // The UPDATE has no WHERE clause, so every row of the target table loses its previous
            // ketqua. Without this reset, rows that now pass would keep messages from an earlier
            // run. The table name is concatenated from the label text rather than passed as a
            // parameter.
            string select_string = "UPDATE " + lbl_ProcessorId.Text + " set ketqua = ''";
            if (loai_kt == "BN")
            {
                select_string = "UPDATE " + lbl_ProcessorId.Text + "BN set ketqua = ''";
            }
            SqlCommand Command = new SqlCommand(select_string, Connection);
            Connection.Open();
            Command.ExecuteNonQuery();
            Connection.Close();
            // Called after the reset and before the HN loop reads dataGridView_xem_ngay. The HN
            // checks therefore work on whatever the grid holds at that moment.
            dua_ra_dataGridView(loai_kt);
            // These two headings are only used by the CB branch, where they overwrite
            // richTextBox_log_loi_bn.
            string tieu_de_trung_gio = " *** BS/KTV THỰC HIỆN TRÙNG GIỜ *** \r\n";
            string tieu_de_dong_thoi = "\r\n *** BỆNH NHÂN THỰC HIỆN ĐỒNG THỜI *** \r\n";
            if (loai_kt == "HN")
            {
                // The loop below runs i from 0 through RowCount - 2 inclusive, so the last grid
                // row is never visited. For example, a RowCount of 5 visits rows 0 to 3. A
                // RowCount of 1 or 0 gives a negative bound and no iterations.
                int so_dong_hn = dataGridView_xem_ngay.RowCount - 2;
                button_kt_bn.Enabled = true;
                // select_string_hn collects the UPDATE statements for the current row. They are
                // sent together as one batch near the end of the iteration and the text is cleared
                // right before that batch runs.
                string select_string_hn = "";
                for (int i = 0; i <= so_dong_hn; i++)
                {

                    // Each grid row has its own try block. A conversion error, a null cell
                    // (Value.ToString() on null throws), or a failed database call stops only that
                    // row. The catch below reports it with the row index and the loop moves on.
                    try
                    {
                        // so_dong is incremented before any cell is read, so rows that later throw
                        // still count as visited for the final summary.
                        so_dong = so_dong + 1;
                        string stt = dataGridView_xem_ngay.Rows[i].Cells["stt_all"].Value.ToString();
                        string tenhh = dataGridView_xem_ngay.Rows[i].Cells["tenhh_all"].Value.ToString();
                        string batloitrung = dataGridView_xem_ngay.Rows[i].Cells["batloitrung"].Value.ToString();
                        string makcb = dataGridView_xem_ngay.Rows[i].Cells["makcb_all"].Value.ToString();
                        string idtt = dataGridView_xem_ngay.Rows[i].Cells["idtt"].Value.ToString();
                        string madv = dataGridView_xem_ngay.Rows[i].Cells["madv"].Value.ToString();
                        string manv = dataGridView_xem_ngay.Rows[i].Cells["manv"].Value.ToString();
                        string manvktv = dataGridView_xem_ngay.Rows[i].Cells["manvktv"].Value.ToString();

                        // The order date is cut to midnight, so only its calendar day takes part
                        // in the comparisons. For example, an order at 14:00 and a start at 09:00
                        // on the same day compare as midnight against 09:00, and no
                        // order-after-start message is produced.
                        string ngaychidinh = DateTime.Parse(dataGridView_xem_ngay.Rows[i].Cells["ngaychidinh_all"].Value.ToString()).ToString("yyyy-MM-dd") + " 00:00:00";
                        // Start, end and discharge are normalised to "yyyy-MM-dd HH:mm:ss"
                        // strings. These strings are re-parsed for the comparisons and also
                        // spliced into the overlap SQL as literals, so any change to this format
                        // changes the SQL text as well.
                        string ngaygiobd = DateTime.Parse(dataGridView_xem_ngay.Rows[i].Cells["ngaygiobd_all"].Value.ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                        string ngaygiokt = DateTime.Parse(dataGridView_xem_ngay.Rows[i].Cells["ngaygiokt_all"].Value.ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                        string ngayravien = DateTime.Parse(dataGridView_xem_ngay.Rows[i].Cells["ngayravien"].Value.ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                        // ketqua gathers this row's messages. The date-order messages each begin
                        // with '-' and are simply concatenated, for example "-…-…" when two checks
                        // fail.
                        string ketqua = "";
                        // Three ordering rules follow: order date before start, order date before
                        // end, and start before end. Each failing rule adds its message and one to
                        // so_loi, so a single row can add up to three findings here.
                        if (DateTime.Parse(ngaychidinh) > DateTime.Parse(ngaygiobd))
                        {
                            ketqua = ketqua + "-Ngày chỉ định > ngày bắt đầu";
                            so_loi++;
                        }
                        if (DateTime.Parse(ngaychidinh) > DateTime.Parse(ngaygiokt))
                        {
                            ketqua = ketqua + "-Ngày chỉ định > ngày kết thúc";
                            so_loi++;
                        }
                        if (DateTime.Parse(ngaygiobd) > DateTime.Parse(ngaygiokt))
                        {
                            ketqua = ketqua + "-Ngày bắt đầu > ngày kết thúc";
                            so_loi++;
                        }
                        // When the discharge year formats as "1900", the three discharge
                        // comparisons are skipped entirely. Any other year compares the order
                        // date, end and start against ngayravien.
                        if (DateTime.Parse(ngayravien).ToString("yyyy") != "1900")
                        {
                            if (DateTime.Parse(ngaychidinh) > DateTime.Parse(ngayravien))
                            {
                                ketqua = ketqua + "-Ngày chỉ định > ngày ra viện";
                                so_loi++;
                            }
                            if (DateTime.Parse(ngaygiokt) > DateTime.Parse(ngayravien))
                            {
                                ketqua = ketqua + "-Ngày kết thúc > ngày ra viện";
                                so_loi++;
                            }
                            if (DateTime.Parse(ngaygiobd) > DateTime.Parse(ngayravien))
                            {
                                ketqua = ketqua + "-Ngày bắt đầu > ngày ra viện";
                                so_loi++;
                            }
                        }
                        string manhom = dataGridView_xem_ngay.Rows[i].Cells["manhom"].Value.ToString();

                        // The result and description check runs only when chk_mo_ta_ngay is
                        // ticked, the row's manhom is "2", and cbo_phien_ban_his shows "3.0". It
                        // reads ketquadichvu in the HIS database through its own connection.
                        if (chk_mo_ta_ngay.Checked && manhom == "2" && cbo_phien_ban_his.Text == "3.0")
                        {
                            SqlConnection connection_his_mo_ta = new SqlConnection(connectionString_his);
                            string select_string_his_mo_ta = "SELECT * FROM ketquadichvu WHERE idtt = @idtt";
                            try
                            {
                                connection_his_mo_ta.Open();
                                SqlCommand cmd = new SqlCommand(select_string_his_mo_ta, connection_his_mo_ta);
                                cmd.Parameters.AddWithValue("@idtt", idtt);
                                SqlDataReader dr = cmd.ExecuteReader();
                                // Findings here change ketqua but never so_loi, so a row with only
                                // missing text does not stop the success dialog. A description of
                                // four characters or fewer counts as empty: "abcd" fails and
                                // "abcde" passes. When both result and description are empty, all
                                // three messages are appended with no separator.
                                if (dr.Read())
                                {
                                    string ket_qua = dr["ketqua"].ToString();
                                    string mo_ta = dr["motaketqua"].ToString();
                                    if (ket_qua == "")
                                    {
                                        ketqua += "Kết quả trống";
                                    }
                                    if (mo_ta == "" || mo_ta.Length <= 4)
                                    {
                                        ketqua += "Mô tả trống";
                                    }
                                    if ((mo_ta == "" || mo_ta.Length <= 4) && ket_qua == "")
                                    {
                                        ketqua += "kết quả & Mô tả trống";
                                    }
                                }
                                else
                                {
                                    // When no ketquadichvu row exists, this is an assignment, not
                                    // an append. It replaces any date-order messages already in
                                    // ketqua for this row.
                                    ketqua = "Kết quả & mô tả trống";
                                }

                                connection_his_mo_ta.Close();
                            }
                            catch (Exception ex)
                            {
                                // A failed HIS lookup only shows a dialog. The row continues with
                                // whatever ketqua held before the lookup.
                                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THÊM LỖI E082*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }

                        // Connection_hn serves every later query of this row. Each use opens and
                        // closes it around a single command, so it is never opened twice at once.
                        SqlConnection Connection_hn = new SqlConnection(connectionString_4750);

                        if (chk_thoi_gian_ngay.Checked)
                        {
                            DateTime timBD1 = DateTime.Parse(ngaygiobd);
                            // Elapsed minutes are truncated and then one is added. For example,
                            // 09:00:00 to 09:29:30 is 29.5 minutes, which becomes 29, and the
                            // result is 30. An end equal to the start gives 1.
                            int so_phut = (int)DateTime.Parse(ngaygiokt).Subtract(timBD1).TotalMinutes + 1;
                            string so_phut_lam = "";
                            try
                            {
                                Connection_hn.Open();
                                // The required minutes come from the table row whose stt matches
                                // the grid row, and the table name comes from the label.
                                SqlCommand Cmd = new SqlCommand("SELECT * FROM " + lbl_ProcessorId.Text + " WHERE stt=@stt", Connection_hn);
                                Cmd.Parameters.AddWithValue("@stt", stt);
                                SqlDataReader Dr = Cmd.ExecuteReader();
                                if (Dr.Read())
                                {
                                    so_phut_lam = Dr["so_phut_lam"].ToString();
                                }
                                Connection_hn.Close();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THÊM LỖI E078*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            // If no table row matched or so_phut_lam is empty, the text stays ""
                            // and int.Parse throws. That exception jumps to the row's catch and
                            // skips every remaining check and the write-back for this row.
                            int phut_lam = int.Parse(so_phut_lam);
                            // A required value of 0 disables the rule. For example, with a
                            // required 45 and a measured 30 minutes, "Thiếu thời gian: 45" is
                            // added, using a comma separator if ketqua already has text.
                            if (so_phut < phut_lam && phut_lam != 0)
                            {
                                ketqua = (ketqua == "" ? "" : ketqua + ", ") + "Thiếu thời gian: " + phut_lam.ToString();
                                so_loi++;
                            }

                        }
                        // The calendar days are compared as yyyyMMdd integers. A start at 23:50
                        // and an end at 00:10 the next day give different integers and are
                        // flagged. The finding is also appended to richTextBox_log_loi_bn, even in
                        // this HN mode.
                        int ngay_giobd = int.Parse(DateTime.Parse(ngaygiobd).ToString("yyyyMMdd"));
                        int ngay_giokt = int.Parse(DateTime.Parse(ngaygiokt).ToString("yyyyMMdd"));
                        if (ngay_giobd != ngay_giokt)
                        {
                            ketqua = (ketqua == "" ? "" : ketqua + ", ") + "Ngày BĐ khác ngày KT";
                            so_loi++;
                            richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + stt + " - " + tenhh + ketqua + " - \r\n";
                        }
                        // tmp_ketqua lists conflicting rows found by the same-staff overlap query,
                        // and tmp_dongthoi lists rows found by the same-patient overlap query.
                        // Both are written to their own columns below.
                        string tmp_ketqua = "";
                        string tmp_dongthoi = "";
                        // A batloitrung of "0" switches off both overlap queries for this row. "1"
                        // and "2" select the overlap rule that is used.
                        if (batloitrung != "0")
                        {
                            if (chk_trung_gio_ngay.Checked)
                            {
                                try
                                {
                                    if (loai_kt == "HN")
                                    {
                                        lbl_st.Text = "Kiểm tra trùng: " + stt + " - " + tenhh;
                                    }
                                    if (loai_kt == "CB")
                                    {
                                        lbl_dv.Text = "Kiểm tra trùng: " + stt + " - " + tenhh;
                                    }
                                    if (loai_kt == "BN")
                                    {
                                        lbl_st_bn.Text = "Kiểm tra trùng: " + stt + " - " + tenhh;
                                    }
                                    // The UI gets a chance to repaint every 20th visited row.
                                    // so_dong counts grid rows here, so rows 20, 40, and so on
                                    // yield.
                                    if (so_dong % 20 == 0)
                                    {
                                        Thread.Sleep(1);
                                        Application.DoEvents();
                                    }
                                    string kiem_tra_trung = "";
                                    if (batloitrung == "1")
                                    {
                                        // For "1" the four OR branches match another row that
                                        // starts inside this interval, ends inside it, spans this
                                        // start, or spans this end. Bounds are inclusive, so
                                        // touching intervals match. For example, this row
                                        // 09:00–09:30 and another row 09:30–10:00 overlap, because
                                        // 09:30 lies between 09:00 and 09:30.
                                        kiem_tra_trung = " ((ngaygiobd >= '" + ngaygiobd + "' AND ngaygiobd <= '" + ngaygiokt + "') OR (ngaygiokt >= '" + ngaygiobd + "' AND ngaygiokt <= '" + ngaygiokt + "') OR (ngaygiobd <= '" + ngaygiobd + "' AND ngaygiokt >= '" + ngaygiobd + "') OR (ngaygiobd <= '" + ngaygiokt + "' AND ngaygiokt >= '" + ngaygiokt + "'))";

                                    }
                                    if (batloitrung == "2")
                                    {
                                        // For "2" only an identical start timestamp counts as an
                                        // overlap.
                                        kiem_tra_trung = " (ngaygiobd = '" + ngaygiobd + "')";
                                    }
                                    // The staff clause matches the row's doctor or technician code
                                    // in either column of the other row. An empty manv drops its
                                    // half, and an empty manvktv drops the technician half. If
                                    // both are empty, the later tests win and the clause compares
                                    // against the empty @manv.
                                    string kiem_tra_trungbs = " AND (manv = @manv OR manv = @manvktv OR manvktv = @manv OR manvktv = @manvktv)";
                                    if (manv == "")
                                    {
                                        kiem_tra_trungbs = " AND (manv = @manvktv OR manvktv = @manvktv)";
                                    }
                                    if (manvktv == "")
                                    {
                                        kiem_tra_trungbs = " AND (manv = @manv OR manvktv = @manv)";
                                    }
                                    if (manvktv == "")
                                    {
                                        kiem_tra_trungbs = " AND (manv = @manv OR manvktv = @manv)";
                                    }
                                    // Rows in group '1' and rows with the same idtt are excluded,
                                    // so a service never matches itself. The time clause is
                                    // concatenated text, while idtt and the staff codes are passed
                                    // as parameters.
                                    string select_string_tg = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE manhom <>'1' AND idtt <> @idtt AND " + kiem_tra_trung + kiem_tra_trungbs;
                                    // Holding Alt while this line runs shows the generated SQL,
                                    // and OK copies it to the clipboard. The same pattern recurs
                                    // before the other queries and updates in this method.
                                    if (Control.ModifierKeys == Keys.Alt)
                                    {
                                        if (MessageBox.Show(select_string_tg, "OK để copy 21", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(select_string_tg);
                                        }
                                    }
                                    SqlCommand Command_tg = new SqlCommand(select_string_tg, Connection_hn);
                                    Command_tg.Parameters.AddWithValue("@idtt", idtt);
                                    Command_tg.Parameters.AddWithValue("@manv", manv);
                                    Command_tg.Parameters.AddWithValue("@manvktv", manvktv);
                                    try
                                    {
                                        Connection_hn.Open();
                                        SqlDataAdapter sda = new SqlDataAdapter(Command_tg);
                                        DataTable dt = new DataTable();
                                        sda.Fill(dt);
                                        // Comparing the count's string to "0" is equivalent to
                                        // checking that the query returned rows.
                                        if (dt.Rows.Count.ToString() != "0")
                                        {
                                            foreach (DataRow row in dt.Rows)
                                            {
                                                // so_dong does not change inside this inner loop.
                                                // For a row whose so_dong is a multiple of 50, every
                                                // match yields to the UI; for any other row, no
                                                // match does.
                                                if (so_dong % 50 == 0)
                                                {
                                                    Thread.Sleep(1);
                                                    Application.DoEvents();
                                                }
                                                lbl_dv.Text = stt + " - " + tenhh;
                                                string trung = row["batloitrung"].ToString();
                                                string mhom = row["manhom"].ToString();
                                                // group '1' is already excluded by the SQL, so in
                                                // practice only matches whose own batloitrung is "1"
                                                // are listed. Each one appends "STT: x - sophieu"
                                                // with no separator, adds one to so_loi, and scrolls
                                                // to and selects grid row i.
                                                if (mhom != "1" && trung == "1")
                                                {
                                                    tmp_ketqua = tmp_ketqua + "STT: " + row["STT"].ToString() + " - " + row["sophieu"].ToString();
                                                    dataGridView_xem_ngay.FirstDisplayedScrollingRowIndex = i;
                                                    dataGridView_xem_ngay.ClearSelection();
                                                    dataGridView_xem_ngay.Rows[i].Selected = true;
                                                    so_loi++;

                                                }

                                            }
                                        }
                                        Connection_hn.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        // After reporting the failure, the SQL text is offered for
                                        // copying, whether or not Alt is held.
                                        MessageBox.Show("Lỗi: " + ex.Message, "*LỖI KT_TG_E001*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        if (MessageBox.Show(select_string_tg, "OK để copy 2", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(select_string_tg);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Lỗi: " + ex.Message, "*LỖI E_TG_E001*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }

                            }

                            if (chk_dong_thoi_ngay.Checked)
                            {
                                // This overlap clause begins with AND because it follows the
                                // parameterised filters. It uses the same inclusive four-branch
                                // test as the batloitrung "1" rule, so touching intervals count.
                                string kiem_tra_trung_thoi = " AND ((ngaygiobd >= '" + ngaygiobd + "' AND ngaygiobd <= '" + ngaygiokt + "') OR (ngaygiokt >= '" + ngaygiobd + "' AND ngaygiokt <= '" + ngaygiokt + "') OR (ngaygiobd <= '" + ngaygiobd + "' AND ngaygiokt >= '" + ngaygiobd + "') OR (ngaygiobd <= '" + ngaygiokt + "' AND ngaygiokt >= '" + ngaygiokt + "'))";
                                // Another row of the same makcb with a different madv, outside
                                // group '1', and with an overlapping time is reported. Unlike the
                                // staff check, this query does not depend on batloitrung values
                                // "1" or "2" beyond the outer non-"0" test.
                                string select_string_tgd = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE makcb = @makcb AND manhom <>'1' AND madv <> @madv" + kiem_tra_trung_thoi;
                                try
                                {
                                    if (loai_kt == "HN")
                                    {
                                        lbl_st.Text = "Kiểm tra đồng thời: " + stt + " - " + tenhh;
                                    }
                                    if (loai_kt == "CB")
                                    {
                                        lbl_dv.Text = "Kiểm tra đồng thời: " + stt + " - " + tenhh;
                                    }
                                    if (loai_kt == "BN")
                                    {
                                        lbl_st_bn.Text = "Kiểm tra đồng thời: " + stt + " - " + tenhh;
                                    }
                                    if (Control.ModifierKeys == Keys.Alt)
                                    {
                                        if (MessageBox.Show(select_string_tgd, "OK để copy 5", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(select_string_tgd);
                                        }
                                    }
                                    SqlCommand Command_tgd = new SqlCommand(select_string_tgd, Connection_hn);
                                    Command_tgd.Parameters.AddWithValue("@makcb", makcb);
                                    Command_tgd.Parameters.AddWithValue("@madv", madv);
                                    try
                                    {
                                        Connection_hn.Open();
                                        SqlDataAdapter sda = new SqlDataAdapter(Command_tgd);
                                        DataTable dt = new DataTable();
                                        sda.Fill(dt);
                                        if (dt.Rows.Count.ToString() != "0")
                                        {
                                            foreach (DataRow row in dt.Rows)
                                            {
                                                if (so_dong % 50 == 0)
                                                {
                                                    Thread.Sleep(1);
                                                    Application.DoEvents();
                                                }
                                                lbl_dv.Text = stt + " - " + tenhh;
                                                // Every concurrent row adds one finding and appends
                                                // "STT: x - sophieu", again with no separator
                                                // between entries.
                                                tmp_dongthoi = tmp_dongthoi + "STT: " + row["STT"].ToString() + " - " + row["sophieu"].ToString();
                                                so_loi++;


                                            }
                                        }
                                        Connection_hn.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Lỗi: " + ex.Message, "*LỖI KT_DT_E002*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Lỗi: " + ex.Message, "*LỖI E_DT_050*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }

                            }

                        }
                        // Up to four UPDATE statements are queued for this row, each keyed by
                        // @stt. They set ketqua, trung and dongthoi in the label-named table.
                        if (ketqua != "")
                        {
                            string update_kq = "\r\n UPDATE " + lbl_ProcessorId.Text + " set ketqua = @ketqua WHERE stt= @stt ";
                            select_string_hn = select_string_hn + update_kq;
                        }

                        if (tmp_ketqua != "")
                        {
                            string update_tmp_ketqua = "\r\n UPDATE " + lbl_ProcessorId.Text + " set trung = @trung WHERE stt= @stt";
                            select_string_hn = select_string_hn + update_tmp_ketqua;
                        }


                        if (tmp_dongthoi != "")
                        {
                            string update_tmp_dongthoi = "\r\n UPDATE " + lbl_ProcessorId.Text + " set dongthoi = @dongthoi WHERE stt= @stt";
                            select_string_hn = select_string_hn + update_tmp_dongthoi;
                        }
                        // When only overlaps were found, ketqua would stay empty after the reset.
                        // This statement sets it to the literal error prefix instead. For example,
                        // a row with one concurrent match gets the dongthoi update plus this
                        // prefix update.
                        if (ketqua == "" && (tmp_ketqua != "" || tmp_dongthoi != ""))
                        {
                            string update_tmp_rong = "\r\n UPDATE " + lbl_ProcessorId.Text + " set ketqua = N'Lỗi: ' WHERE stt= @stt ";
                            select_string_hn = select_string_hn + update_tmp_rong;
                        }

                        if (select_string_hn != "")
                        {
                            Connection_hn.Open();
                            SqlCommand SqlCommand_tgd = new SqlCommand(select_string_hn, Connection_hn);
                            // All four parameters are added whatever statements the batch
                            // contains, so each queued statement finds its value.
                            SqlCommand_tgd.Parameters.AddWithValue("@stt", stt);
                            SqlCommand_tgd.Parameters.AddWithValue("@ketqua", ketqua);
                            SqlCommand_tgd.Parameters.AddWithValue("@trung", tmp_ketqua);
                            SqlCommand_tgd.Parameters.AddWithValue("@dongthoi", tmp_dongthoi);
                            // The text is cleared before ExecuteNonQuery, so the next row starts
                            // from an empty batch even if this execution throws.
                            select_string_hn = "";
                            SqlCommand_tgd.ExecuteNonQuery();
                            Connection_hn.Close();
                        }

                    }
                    catch (Exception ex)
                    {
                        // The dialog shows the zero-based grid index, which points to the row that
                        // failed.
                        MessageBox.Show(i.ToString() + " Lỗi: " + ex.Message, "*LỖI KT_HN E045*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }



            }
            if (loai_kt == "CB")
            {
                int so_stt_cb = 0;
                // CB mode takes every table row where the code typed in txt_manv appears as doctor
                // or technician. These rows are read once into dt_cb while Connection stays open
                // for the whole loop.
                string select_string_cb = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE manv = @manv OR manvktv = @manv";
                SqlCommand Command_cb = new SqlCommand(select_string_cb, Connection);
                Command_cb.Parameters.AddWithValue("@manv", txt_manv.Text);
                try
                {
                    Connection.Open();
                    SqlDataAdapter sda = new SqlDataAdapter(Command_cb);
                    DataTable dt_cb = new DataTable();
                    sda.Fill(dt_cb);
                    if (dt_cb.Rows.Count.ToString() != "0")
                    {
                        foreach (DataRow row in dt_cb.Rows)
                        {
                            // so_dong counts every fetched row, including group '1' rows, which
                            // skip all checks below. A selection made only of group '1' rows
                            // therefore ends in the success dialog.
                            so_dong++;
                            string manhomcb = row["manhom"].ToString();
                            if (manhomcb != "1")
                            {
                                string sttcb = row["stt"].ToString();
                                string tenhhcb = row["tenhh"].ToString();
                                string batloitrung = row["batloitrung"].ToString();
                                string makcbcb = row["makcb"].ToString();
                                string idttcb = row["idtt"].ToString();
                                string manv = row["manv"].ToString();
                                string manvktv = row["manvktv"].ToString();
                                string ngaybdcb = DateTime.Parse(row["ngaygiobd"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                string ngayktcb = DateTime.Parse(row["ngaygiokt"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                lbl_dv.Text = sttcb + " - " + tenhhcb;
                                if (so_dong % 20 == 0)
                                {
                                    Thread.Sleep(1);
                                    Application.DoEvents();
                                }
                                string ketquacb = "";
                                // Connection_mt is this row's connection for the required-minutes
                                // read, both overlap queries and the final update. Each use opens
                                // and closes it around one command.
                                SqlConnection Connection_mt = new SqlConnection(connectionString_4750);
                                // This is the same result and description rule as HN mode, gated
                                // by chk_mo_ta_cb, but without the combined message. These
                                // findings never touch so_loi, and a missing ketquadichvu row
                                // replaces ketquacb.
                                if (chk_mo_ta_cb.Checked && manhomcb == "2" && cbo_phien_ban_his.Text == "3.0")
                                {
                                    SqlConnection connection_his_mo_ta = new SqlConnection(connectionString_his);
                                    string select_string_his_mo_ta = "SELECT * FROM ketquadichvu WHERE idtt = @idtt";
                                    try
                                    {
                                        connection_his_mo_ta.Open();
                                        SqlCommand cmd = new SqlCommand(select_string_his_mo_ta, connection_his_mo_ta);
                                        cmd.Parameters.AddWithValue("@idtt", idttcb);
                                        SqlDataReader dr = cmd.ExecuteReader();
                                        if (dr.Read())
                                        {
                                            string ket_qua = dr["ketqua"].ToString();
                                            string mo_ta = dr["motaketqua"].ToString();
                                            if (ket_qua == "")
                                            {
                                                ketquacb += "Kết quả trống";
                                            }
                                            if (mo_ta == "" || mo_ta.Length <= 4)
                                            {
                                                ketquacb += "Mô tả trống";
                                            }

                                        }
                                        else
                                        {
                                            ketquacb = "Kết quả & mô tả trống";
                                        }

                                        connection_his_mo_ta.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THÊM LỖI E079*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                                int ngay_giobd = int.Parse(DateTime.Parse(ngaybdcb).ToString("yyyyMMdd"));
                                int ngay_giokt = int.Parse(DateTime.Parse(ngayktcb).ToString("yyyyMMdd"));
                                if (ngay_giobd != ngay_giokt)
                                {
                                    // This is an assignment, not an append. A start and end on
                                    // different days discards any result or description messages
                                    // found above for this row.
                                    ketquacb = "Ngày BĐ khác ngày KT";
                                    so_loi++;
                                    richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttcb + " - " + tenhhcb + ketquacb + " - \r\n";
                                }
                                if (chk_thoi_gian_cb.Checked)
                                {
                                    DateTime timBD1 = DateTime.Parse(ngaybdcb);
                                    // Same minute arithmetic as in HN mode: truncated minutes plus
                                    // one. An empty so_phut_lam makes int.Parse throw at the next
                                    // parse, which reaches the catch that wraps the whole CB loop
                                    // and ends the walk for all remaining rows.
                                    int so_phut = (int)DateTime.Parse(ngayktcb).Subtract(timBD1).TotalMinutes + 1;
                                    string so_phut_lam = "";
                                    try
                                    {
                                        Connection_mt.Open();
                                        SqlCommand Cmd_mt = new SqlCommand("SELECT * FROM " + lbl_ProcessorId.Text + " WHERE stt=@stt", Connection_mt);
                                        Cmd_mt.Parameters.AddWithValue("@stt", sttcb);
                                        SqlDataReader Dr = Cmd_mt.ExecuteReader();
                                        if (Dr.Read())
                                        {
                                            so_phut_lam = Dr["so_phut_lam"].ToString();
                                        }
                                        Connection_mt.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THÊM LỖI E080*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                    int phut_lam = int.Parse(so_phut_lam);
                                    if (so_phut < phut_lam && phut_lam != 0)
                                    {
                                        if (ketquacb == "")
                                        {
                                            ketquacb = "Thiếu thời gian: " + phut_lam.ToString();
                                            so_loi++;
                                        }
                                        else
                                        {
                                            ketquacb = ketquacb + ", Thiếu thời gian: " + phut_lam.ToString();
                                            so_loi++;
                                        }


                                    }
                                }
                                if (batloitrung != "0")
                                {
                                    if (chk_trung_cb.Checked)
                                    {
                                        // The SQL uses the inclusive four-branch overlap test for
                                        // every batloitrung value. The per-pair rules below then
                                        // narrow what actually counts.
                                        string kiem_tra_trung_cb = " ((ngaygiobd >= '" + ngaybdcb + "' AND ngaygiobd <= '" + ngayktcb + "') OR (ngaygiokt >= '" + ngaybdcb + "' AND ngaygiokt <= '" + ngayktcb + "') OR (ngaygiobd <= '" + ngaybdcb + "' AND ngaygiokt >= '" + ngaybdcb + "') OR (ngaygiobd <= '" + ngayktcb + "' AND ngaygiokt >= '" + ngayktcb + "'))";
                                        // Besides excluding the same stt and idtt, @manv is bound
                                        // to txt_manv.Text, not to the row's own manv. The query
                                        // therefore looks for other work by the person being
                                        // checked.
                                        string select_string_cbcb = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE stt <> @stt AND (manv = @manv OR manvktv = @manv) AND manhom <>'1' AND idtt <> @idtt AND " + kiem_tra_trung_cb;

                                        if (Control.ModifierKeys == Keys.Alt)
                                        {
                                            if (MessageBox.Show(select_string_cbcb, "OK để copy 11", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                            {
                                                Clipboard.SetText(select_string_cbcb);
                                            }
                                        }
                                        SqlCommand Command_cbcb = new SqlCommand(select_string_cbcb, Connection_mt);
                                        Command_cbcb.Parameters.AddWithValue("@stt", sttcb);
                                        Command_cbcb.Parameters.AddWithValue("@manv", txt_manv.Text);
                                        Command_cbcb.Parameters.AddWithValue("@idtt", idttcb);
                                        try
                                        {
                                            Connection_mt.Open();
                                            SqlDataAdapter sda_cb = new SqlDataAdapter(Command_cbcb);
                                            DataTable dt_cbcb = new DataTable();
                                            sda_cb.Fill(dt_cbcb);
                                            if (dt_cbcb.Rows.Count.ToString() != "0")
                                            {
                                                foreach (DataRow row_cb in dt_cbcb.Rows)
                                                {
                                                    // so_stt_cb keeps counting across all rows and is
                                                    // used only in the progress label.
                                                    so_stt_cb++;
                                                    if (so_dong % 20 == 0)
                                                    {
                                                        Thread.Sleep(1);
                                                        Application.DoEvents();
                                                    }
                                                    lbl_st.Text = so_stt_cb.ToString() + " - " + tenhhcb;
                                                    string mhomcb_kt_c = row_cb["manhom"].ToString();
                                                    string trungcb = row_cb["batloitrung"].ToString();
                                                    string sttcb_kt_c = row_cb["stt"].ToString();
                                                    DateTime ngaybdcb_kt_c = DateTime.Parse(row_cb["ngaygiobd"].ToString());
                                                    DateTime ngayktcb_kt_c = DateTime.Parse(row_cb["ngaygiokt"].ToString());
                                                    DateTime ngaybd_cb = DateTime.Parse(ngaybdcb);
                                                    DateTime ngaykt_cb = DateTime.Parse(ngayktcb);
                                                    // The SQL already removed group '1' and this stt.
                                                    // These tests repeat the filter before the
                                                    // batloitrung pairings are applied.
                                                    if (mhomcb_kt_c != "1" && row_cb["stt"].ToString() != sttcb)
                                                    {
                                                        // This pair counts any returned match, since the SQL
                                                        // already required an overlap.
                                                        if (batloitrung == "1" && trungcb == "1")
                                                        {
                                                            // The "Trùng giờ" heading is added once, detected by
                                                            // searching ketquacb for "giờ"; later matches only
                                                            // add ", ". For example, the first match gives
                                                            // "Trùng giờ STT: 12 - P1" and the second appends ",
                                                            // STT: 15 - P2".
                                                            if (ketquacb.IndexOf("giờ") == -1)
                                                            {
                                                                if (ketquacb == "")
                                                                {
                                                                    ketquacb = ketquacb + "Trùng giờ ";
                                                                }
                                                                else
                                                                {
                                                                    ketquacb = ketquacb + ", Trùng giờ ";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                ketquacb = ketquacb + ", ";
                                                            }
                                                            ketquacb = ketquacb + "STT: " + row_cb["STT"].ToString() + " - " + row_cb["sophieu"].ToString();
                                                            so_loi++;
                                                        }

                                                        if (batloitrung == "1" && trungcb == "2")
                                                        {
                                                            // For this pair, the other row must start within
                                                            // [this start, this end). With this row at
                                                            // 09:00–09:30, another row starting at 09:15 is
                                                            // flagged, but one starting at 09:30 is not.
                                                            if (ngaybd_cb <= ngaybdcb_kt_c && ngaykt_cb > ngaybdcb_kt_c)
                                                            {
                                                                if (ketquacb.IndexOf("giờ") == -1)
                                                                {
                                                                    if (ketquacb == "")
                                                                    {
                                                                        ketquacb = ketquacb + "Trùng giờ ";
                                                                    }
                                                                    else
                                                                    {
                                                                        ketquacb = ketquacb + ", Trùng giờ ";
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    ketquacb = ketquacb + ", ";
                                                                }
                                                                ketquacb = ketquacb + "STT: " + row_cb["STT"].ToString() + " - " + row_cb["sophieu"].ToString();
                                                                so_loi++;
                                                            }

                                                        }
                                                        if (batloitrung == "2" && trungcb == "1")
                                                        {
                                                            // For this pair, this row's start must fall within
                                                            // [other start, other end).
                                                            if (ngaybd_cb >= ngaybdcb_kt_c && ngaybd_cb < ngayktcb_kt_c)
                                                            {
                                                                if (ketquacb.IndexOf("giờ") == -1)
                                                                {
                                                                    if (ketquacb == "")
                                                                    {
                                                                        ketquacb = ketquacb + "Trùng giờ ";
                                                                    }
                                                                    else
                                                                    {
                                                                        ketquacb = ketquacb + ", Trùng giờ ";
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    ketquacb = ketquacb + ", ";
                                                                }
                                                                ketquacb = ketquacb + "STT: " + row_cb["STT"].ToString() + " - " + row_cb["sophieu"].ToString();
                                                                so_loi++;
                                                            }
                                                        }
                                                        // For this pair, only equal start timestamps count.
                                                        // Any pairing that involves "0" on the other row is
                                                        // never counted.
                                                        if (batloitrung == "2" && trungcb == "2")
                                                        {
                                                            if (ngaybdcb_kt_c == ngaybd_cb)
                                                            {
                                                                if (ketquacb.IndexOf("giờ") == -1)
                                                                {
                                                                    if (ketquacb == "")
                                                                    {
                                                                        ketquacb = ketquacb + "Trùng giờ ";
                                                                    }
                                                                    else
                                                                    {
                                                                        ketquacb = ketquacb + ", Trùng giờ ";
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    ketquacb = ketquacb + ", ";
                                                                }
                                                                ketquacb = ketquacb + "STT: " + row_cb["STT"].ToString() + " - " + row_cb["sophieu"].ToString();
                                                                so_loi++;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            Connection_mt.Close();
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show("Lỗi: " + ex.Message, "*LỖI CB E055*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }
                                    if (chk_dong_thoi_cb.Checked)
                                    {
                                        try
                                        {
                                            string kiem_tra_trung_cb_thoi = " AND ((ngaygiobd >= '" + ngaybdcb + "' AND ngaygiobd <= '" + ngayktcb + "') OR (ngaygiokt >= '" + ngaybdcb + "' AND ngaygiokt <= '" + ngayktcb + "') OR (ngaygiobd <= '" + ngaybdcb + "' AND ngaygiokt >= '" + ngaybdcb + "') OR (ngaygiobd <= '" + ngayktcb + "' AND ngaygiokt >= '" + ngayktcb + "'))";
                                            // The concurrency query looks for the same makcb with
                                            // a different idtt and an overlapping time, outside
                                            // group '1'. Every match adds one finding.
                                            string select_string_cbcbd = "SELECT * FROM " + lbl_ProcessorId.Text + " WHERE makcb = @makcb AND manhom <>'1' AND idtt <> @idtt" + kiem_tra_trung_cb_thoi;
                                            if (Control.ModifierKeys == Keys.Alt)
                                            {
                                                if (MessageBox.Show(select_string_cbcbd, "OK để copy 5", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                                {
                                                    Clipboard.SetText(select_string_cbcbd);
                                                }
                                            }
                                            SqlCommand Command_cbcbd = new SqlCommand(select_string_cbcbd, Connection_mt);
                                            Command_cbcbd.Parameters.AddWithValue("@makcb", makcbcb);
                                            Command_cbcbd.Parameters.AddWithValue("@idtt", idttcb);
                                            try
                                            {
                                                Connection_mt.Open();
                                                SqlDataAdapter sda_cbd = new SqlDataAdapter(Command_cbcbd);
                                                DataTable dt_cbcbd = new DataTable();
                                                sda_cbd.Fill(dt_cbcbd);
                                                if (dt_cbcbd.Rows.Count.ToString() != "0")
                                                {
                                                    foreach (DataRow row_cb in dt_cbcbd.Rows)
                                                    {
                                                        if (so_dong % 20 == 0)
                                                        {
                                                            Thread.Sleep(1);
                                                            Application.DoEvents();
                                                        }
                                                        lbl_dv.Text = sttcb + " - " + tenhhcb;
                                                        // The concurrency heading is added once, detected by
                                                        // searching for "đồng". Later matches only append ",
                                                        // " before their "STT: x - sophieu" entry.
                                                        if (ketquacb != "")
                                                        {
                                                            if (ketquacb.IndexOf("đồng") == -1)
                                                            {
                                                                if (ketquacb == "")
                                                                {
                                                                    ketquacb = ketquacb + "Thực hiện đồng thời: ";
                                                                }
                                                                else
                                                                {
                                                                    ketquacb = ketquacb + ", Thực hiện đồng thời: ";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                ketquacb = ketquacb + ", ";
                                                            }

                                                        }
                                                        else
                                                        {
                                                            ketquacb = ketquacb + "Thực hiện đồng thời: ";
                                                        }

                                                        ketquacb = ketquacb + "STT: " + row_cb["STT"].ToString() + " - " + row_cb["sophieu"].ToString();
                                                        so_loi++;


                                                    }
                                                }
                                                Connection_mt.Close();
                                            }
                                            catch (Exception ex)
                                            {
                                                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI KT_DT_E002*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            }



                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show("Lỗi: " + ex.Message, "*LỖI E_DT_050*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }

                                }
                                // Ghi ketqua cả khi bỏ chọn "Đồng thời BN" hoặc dịch vụ không bắt lỗi trùng
                                if (ketquacb != "")
                                {
                                    // This update is keyed by stt only and uses Connection_mt. It
                                    // runs after all the checks for the row, so ketqua receives
                                    // the full combined message in one write.
                                    string update_ketquacb = "UPDATE " + lbl_ProcessorId.Text + " set ketqua = @ketqua WHERE stt= @stt";
                                    if (Control.ModifierKeys == Keys.Alt)
                                    {
                                        if (MessageBox.Show(update_ketquacb, "OK để 6", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(update_ketquacb);
                                        }
                                    }
                                    Connection_mt.Open();
                                    SqlCommand SqlCommand_cbd = new SqlCommand(update_ketquacb, Connection_mt);
                                    SqlCommand_cbd.Parameters.AddWithValue("@ketqua", ketquacb);
                                    SqlCommand_cbd.Parameters.AddWithValue("@stt", sttcb);
                                    SqlCommand_cbd.ExecuteNonQuery();
                                    Connection_mt.Close();
                                }

                            }
                            if (loai_kt == "BN")
                            {
                                richTextBox_log_loi_bn.Text = tieu_de_trung_gio + tieu_de_dong_thoi;
                            }
                        }
                    }
                    // Connection was opened before Fill and stays open through the loop. This
                    // close ends the CB walk; an exception anywhere inside the loop skips it and
                    // lands in the catch below.
                    Connection.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E176*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }

            if (loai_kt == "BN")
            {
                int so_stt_bn = 0;
                // BN mode reads every row of the BN-suffixed table. Connection stays open after
                // Fill because it was opened explicitly, and the per-row UPDATE near the end of
                // this loop relies on that.
                string select_string_bn = "SELECT * FROM " + lbl_ProcessorId.Text + "BN";
                SqlCommand Command_bn = new SqlCommand(select_string_bn, Connection);
                try
                {
                    Connection.Open();
                    SqlDataAdapter sda = new SqlDataAdapter(Command_bn);
                    DataTable dt_bn = new DataTable();
                    sda.Fill(dt_bn);
                    if (dt_bn.Rows.Count.ToString() != "0")
                    {
                        foreach (DataRow row in dt_bn.Rows)
                        {
                            so_dong++;
                            string manhombn = row["manhom"].ToString();
                            string sttbn = row["stt"].ToString();
                            string tenhhbn = row["tenhh"].ToString();
                            string batloitrung = row["batloitrung"].ToString();
                            string makcbbn = row["makcb"].ToString();
                            string idttbn = row["idtt"].ToString();
                            string manvbn = row["manv"].ToString();
                            string manvktvbn = row["manvktv"].ToString();
                            string ngaybdbn = DateTime.Parse(row["ngaygiobd"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                            // The time of day is placed on a fixed date prefix so that it can be
                            // compared with dl.gio in the HIS query. For example, a start at
                            // 14:35:00 becomes "1900-01-01 14:35:00".
                            string ngaybd_gio = "1900-01-01 " + DateTime.Parse(row["ngaygiobd"].ToString()).ToString("HH:mm:ss");
                            // The end's calendar day at midnight, compared for equality with
                            // dl.ngay in the overlap query.
                            string ngayktbn = DateTime.Parse(row["ngaygiokt"].ToString()).ToString("yyyy-MM-dd") + " 00:00:00";
                            string ngaykt_gio = "1900-01-01 " + DateTime.Parse(row["ngaygiokt"].ToString()).ToString("HH:mm:ss");
                            string ngaykt_gio_full = DateTime.Parse(row["ngaygiokt"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                            string ngaychidinh = DateTime.Parse(row["ngaychidinh"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                            string bs_chi_dinh = row["bs_chi_dinh"].ToString();
                            string tmp_ketqua = "";

                            if (cbo_phien_ban_his.Text == "3.0")
                            {
                                // The query finds a dalam record of the ordering doctor that
                                // started at or before the order time and whose combined ngay and
                                // gio is at or after it. Styles 23 and 108 produce "yyyy-mm-dd"
                                // and "hh:mi:ss". The combined string therefore sorts the same way
                                // as ngaychidinh and can be compared as text.
                                string select_string_ct = "SELECT * FROM dalam WHERE manv = @manv AND ngaygiobd <='" + ngaychidinh + "' AND CONVERT(varchar, ngay, 23) + ' ' + CONVERT(varchar, gio, 108) >= '" + ngaychidinh + "'";

                                SqlConnection connection_his_ct = new SqlConnection(connectionString_his);
                                try
                                {
                                    connection_his_ct.Open();
                                    SqlCommand cmd = new SqlCommand(select_string_ct, connection_his_ct);
                                    cmd.Parameters.AddWithValue("@manv", bs_chi_dinh);
                                    SqlDataReader dr = cmd.ExecuteReader();
                                    if (dr.Read())
                                    {
                                        string ailam = dr["ailam"].ToString();
                                        // An assignment that sets tmp_ketqua and counts one
                                        // finding when any such record exists.
                                        tmp_ketqua = "BS chỉ định đang thực hiện dịch vụ khác";
                                        so_loi++;
                                        richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + " - " + tmp_ketqua + " \r\n";
                                    }

                                    connection_his_ct.Close();
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Lỗi: " + ex.Message, "*LỖI E0181*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }

                            }

                            //so sánh 2 ngày giờ bắt đầu kết thúc
                            if (manhombn == "1")
                            {
                                // Group '1' rows get only this check: start and end strings that
                                // are identical down to the second. It assigns tmp_ketqua,
                                // replacing any finding from the ordering-doctor check above.
                                if (ngaybdbn == ngaykt_gio_full)
                                {
                                    tmp_ketqua = "Ngày giờ BĐ trùng ngày giờ KT, ";
                                    so_loi++;
                                    richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + tmp_ketqua + " - \r\n";
                                }
                            }

                            if (manhombn != "1")
                            {
                                // Same result and description rule as the other modes, gated by
                                // chk_mo_ta_bn. Each finding is also logged, and none of them
                                // changes so_loi.
                                if (chk_mo_ta_bn.Checked && manhombn == "2" && cbo_phien_ban_his.Text == "3.0")
                                {
                                    SqlConnection connection_his_mo_ta = new SqlConnection(connectionString_his);
                                    string select_string_his_mo_ta = "SELECT * FROM ketquadichvu WHERE idtt = @idtt";
                                    try
                                    {
                                        connection_his_mo_ta.Open();
                                        SqlCommand cmd = new SqlCommand(select_string_his_mo_ta, connection_his_mo_ta);
                                        cmd.Parameters.AddWithValue("@idtt", idttbn);
                                        SqlDataReader dr = cmd.ExecuteReader();
                                        if (dr.Read())
                                        {
                                            string ket_qua = dr["ketqua"].ToString();
                                            string mo_ta = dr["motaketqua"].ToString();
                                            if (ket_qua == "")
                                            {
                                                tmp_ketqua += "Kết quả trống";
                                                richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + " - Kết quả trống \r\n";
                                            }
                                            if (mo_ta == "" || mo_ta.Length <= 4)
                                            {
                                                tmp_ketqua += "Mô tả trống";
                                                richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + " - Mô tả trống \r\n";
                                            }
                                        }
                                        else
                                        {
                                            tmp_ketqua = "Kết quả & mô tả trống";
                                        }
                                        connection_his_mo_ta.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THÊM LỖI E081*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }

                                }

                                // A day mismatch is appended with no separator after any
                                // description messages and is counted once.
                                int ngay_giobd = int.Parse(DateTime.Parse(ngaybdbn).ToString("yyyyMMdd"));
                                int ngay_giokt = int.Parse(DateTime.Parse(ngaykt_gio_full).ToString("yyyyMMdd"));
                                if (ngay_giobd != ngay_giokt)
                                {
                                    tmp_ketqua += "Ngày BĐ khác ngày KT";
                                    so_loi++;
                                    richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + tmp_ketqua + " - \r\n";
                                }
                                if (chk_thoi_gian_bn.Checked)
                                {
                                    DateTime timBD1 = DateTime.Parse(ngaybdbn);
                                    // Same required-minutes rule, reading so_phut_lam from the BN
                                    // table through a connection of its own. An empty value makes
                                    // int.Parse throw, and that exception reaches the catch around
                                    // the whole BN loop.
                                    int so_phut = (int)DateTime.Parse(ngaykt_gio_full).Subtract(timBD1).TotalMinutes + 1;
                                    string so_phut_lam = "";
                                    SqlConnection ConnectionC = new SqlConnection(connectionString_4750);

                                    try
                                    {
                                        ConnectionC.Open();
                                        SqlCommand Cmd = new SqlCommand("SELECT * FROM " + lbl_ProcessorId.Text + "BN WHERE stt=@stt", ConnectionC);
                                        Cmd.Parameters.AddWithValue("@stt", sttbn);
                                        SqlDataReader Dr = Cmd.ExecuteReader();
                                        if (Dr.Read())
                                        {
                                            so_phut_lam = Dr["so_phut_lam"].ToString();
                                        }
                                        ConnectionC.Close();

                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THÊM LỖI E047*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                    int phut_lam = int.Parse(so_phut_lam);
                                    if (so_phut < phut_lam && phut_lam != 0)
                                    {
                                        if (tmp_ketqua == "")
                                        {
                                            tmp_ketqua = "Thiếu thời gian: " + phut_lam.ToString();
                                            so_loi++;
                                        }
                                        else
                                        {
                                            tmp_ketqua = tmp_ketqua + ", Thiếu thời gian: " + phut_lam.ToString();
                                            so_loi++;
                                        }
                                        richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + " - Thiếu thời gian \r\n";
                                    }

                                }

                                if (batloitrung != "0")
                                {

                                    /// trùng
                                    if (chk_trung_gio_bn.Checked)
                                    {
                                        try
                                        {
                                            // The staff clause targets dalam's manv and the
                                            // technician column. An empty technician code keeps
                                            // only the doctor half, and an empty doctor code keeps
                                            // only the technician half; when both are empty, the
                                            // doctor-empty test runs last and wins.
                                            string kiem_tra_trung_bs = "AND (dl.manv=@manv OR dl.manv = @manvktv OR manvktv = @manv OR manvktv = @manvktv)";
                                            if (manvktvbn == "")
                                            {
                                                kiem_tra_trung_bs = "AND (dl.manv=@manv OR manvktv = @manv)";
                                            }
                                            if (manvbn == "")
                                            {
                                                kiem_tra_trung_bs = "AND (dl.manv = @manvktv OR manvktv = @manvktv)";
                                            }
                                            // A match starts within this row's full start–end
                                            // range, or has a dl.gio time of day within this row's
                                            // start and end times. In both cases dl.ngay must
                                            // equal this row's end day at midnight. Style 120
                                            // parses the "yyyy-MM-dd HH:mm:ss" literals.
                                            string kiem_tra_trung_g = " ((ngaygiobd >= CONVERT(datetime,'" + ngaybdbn + "',120) AND ngaygiobd <= CONVERT(datetime,'" + ngaykt_gio_full + "',120)) OR ( dl.gio >= CONVERT(datetime,'" + ngaybd_gio + "',120) AND dl.gio <= CONVERT(datetime,'" + ngaykt_gio + "',120))) AND dl.ngay = CONVERT(datetime,'" + ngayktbn + "',120)";
                                            if (batloitrung == "2")
                                            {
                                                kiem_tra_trung_g = " ((ngaygiobd >= CONVERT(datetime,'" + ngaybdbn + "',120) AND ngaygiobd <= CONVERT(datetime,'" + ngaykt_gio_full + "',120)) OR (dl.gio >= CONVERT(datetime,'" + ngaybd_gio + "',120) AND dl.gio <= CONVERT(datetime,'" + ngaykt_gio + "',120))) AND dl.ngay =  CONVERT(datetime,'" + ngayktbn + "',120)";
                                            }
                                            // The joins link service lines to dalam and to dangky
                                            // for the patient. The query keeps dk.madt=1 and
                                            // excludes this row's own idtt.
                                            string left_join = " JOIN dalam dl ON dl.idtt = ct.idtt JOIN dangky dk on dk.makcb=tt.makcb WHERE dk.madt=1 AND dl.idtt<>@idtt " + kiem_tra_trung_bs + " AND " + kiem_tra_trung_g;

                                            // The service-code column of dmchitietdichvu is named
                                            // at run time by txt_ten_cot_madv and aliased as madv
                                            // for the loop below.
                                            string select_string_bsg = "SELECT dk.makcb,tt.sophieu,dl.manv,manvktv,tenhh,dm." + txt_ten_cot_madv.Text + " madv,dl.idtt FROM thanhtoan tt JOIN thanhtoanct ct ON ct.sophieu = tt.sophieu JOIN dmchitietdichvu dm on dm.mahh = ct.mahh " + left_join;
                                            // For "6.0", the query is rebuilt over ketquacls. Its
                                            // aliases match the 3.0 column names (makcb, sophieu,
                                            // manv, manvktv, tenhh, madv), so the same loop reads
                                            // either result.
                                            if (cbo_phien_ban_his.Text == "6.0")
                                            {
                                                kiem_tra_trung_bs = "(kq.manvlam  = @manv OR kq.manvlam  = @manvktv OR kq.maktvlam  = @manvktv OR kq.maktvlam  = @manv)";
                                                if (manvbn == "")
                                                {
                                                    kiem_tra_trung_bs = "(kq.maktvlam  = @manv OR kq.maktvlam = @manvktv)";
                                                }
                                                if (manvktvbn == "")
                                                {
                                                    kiem_tra_trung_bs = "(kq.manvlam  = @manv OR kq.manvlam = @manvktv)";
                                                }
                                                // The opening "((" is closed by the ")" placed right
                                                // after it in left_join_6. A match has either its
                                                // ngayth or its ngaylam inside this row's full
                                                // start–end range.
                                                kiem_tra_trung_g = "((kq.ngayth >= CONVERT(datetime,'" + ngaybdbn + "',120) AND  kq.ngayth <= CONVERT(datetime,'" + ngaykt_gio_full + "',120)) OR ( kq.ngaylam >= CONVERT(datetime,'" + ngaybdbn + "',120) AND kq.ngaylam <= CONVERT(datetime,'" + ngaykt_gio_full + "',120))";
                                                string select_string_6 = "SELECT  top 1000 kq.ngayth ngaygiobd, kq.ngaylam ngaygiokt,tt.ngay ngaychidinh, kq.makcb, dm.tendichvu tenhh, kq.manvlam manv, kq.maktvlam manvktv, mamay,tt.sophieu, tt.sophieu sophieutt, kq.mahh,'' ketquakt, dm." + txt_ten_cot_madv.Text + " madv ,tt.ngay ngaychidinh, kq.mathanhtoanct idtt, '' 'CD_6'  ";
                                                string from_join_6 = " FROM ketquacls kq JOIN dmdichvu dm on dm.mahh = kq.mahh JOIN thanhtoan tt on tt.mathanhtoan = kq.mathanhtoan JOIN dmmaycls on dmmaycls.InstrumentID = kq.InstrumentID";
                                                // The 6.0 query also requires ngaykhopBC to be null,
                                                // some docketqua or ketluan text, and a mahh that
                                                // appears in thanhtoanct with a non-'0' tienbh. TOP
                                                // 1000 caps the rows returned.
                                                string left_join_6 = " JOIN dangky dk on dk.makcb=tt.makcb WHERE dk.madoituong = 1 AND " + kiem_tra_trung_g + ")  AND " + kiem_tra_trung_bs + " AND ngaykhopBC IS NULL AND (docketqua <>'' OR ketluan<>'') AND kq.mahh in (select mahh from thanhtoanct where tienbh<>'0')";
                                                select_string_bsg = select_string_6 + from_join_6 + left_join_6;
                                            }


                                            if (Control.ModifierKeys == Keys.Alt)
                                            {
                                                if (MessageBox.Show(select_string_bsg, "OK để copy 7", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                                {
                                                    Clipboard.SetText(select_string_bsg);
                                                }
                                            }
                                            // The overlap query runs against the HIS database, not
                                            // the local table. Its connection is separate from
                                            // Connection, which stays open for the write-back.
                                            SqlConnection Connection_his_bsg = new SqlConnection(connectionString_his);
                                            SqlCommand Command_bsg = new SqlCommand(select_string_bsg, Connection_his_bsg);
                                            Command_bsg.Parameters.AddWithValue("@idtt", idttbn);
                                            Command_bsg.Parameters.AddWithValue("@manv", manvbn);
                                            Command_bsg.Parameters.AddWithValue("@manvktv", manvktvbn);
                                            try
                                            {
                                                Connection_his_bsg.Open();
                                                SqlDataAdapter sda_bsg = new SqlDataAdapter(Command_bsg);
                                                DataTable dt_bsg = new DataTable();
                                                sda_bsg.Fill(dt_bsg);
                                                if (dt_bsg.Rows.Count.ToString() != "0")
                                                {
                                                    foreach (DataRow row_bs in dt_bsg.Rows)
                                                    {
                                                        so_stt_bn++;
                                                        if (so_dong % 20 == 0)
                                                        {
                                                            Thread.Sleep(1);
                                                            Application.DoEvents();
                                                        }
                                                        lbl_dv.Text = so_stt_bn.ToString() + " - " + tenhhbn;
                                                        string madv = row_bs["madv"].ToString();
                                                        string manhom_dv = "";
                                                        // The group of each matched service is looked up in
                                                        // DM_TT39 by its madv, with a connection opened per
                                                        // match. An unknown code leaves manhom_dv empty,
                                                        // which does not equal "1", so the match stays
                                                        // eligible.
                                                        SqlConnection Connection_TT39 = new SqlConnection(connectionString_4750);
                                                        SqlCommand Command_TT39 = new SqlCommand("SELECT * FROM DM_TT39 WHERE ma_dv=@ma_dv", Connection_TT39);
                                                        Command_TT39.Parameters.AddWithValue("@ma_dv", madv);
                                                        Connection_TT39.Open();
                                                        SqlDataReader Dr = Command_TT39.ExecuteReader();
                                                        if (Dr.Read())
                                                        {
                                                            manhom_dv = Dr["MN_5937"].ToString();
                                                        }
                                                        Connection_TT39.Close();
                                                        string manv = row_bs["manv"].ToString();
                                                        string manvktv = row_bs["manvktv"].ToString();
                                                        string manv_trung = "";
                                                        string chi_tiet = "";
                                                        // Each matching code is appended to chi_tiet with a
                                                        // leading '-', and manv_trung keeps the last code
                                                        // that matched. For example, if the doctor matches
                                                        // the doctor and the technician matches the
                                                        // technician, chi_tiet is "-A-B" and manv_trung is
                                                        // B.
                                                        if (manv == manvbn)
                                                        {
                                                            manv_trung = manvbn; chi_tiet = chi_tiet + "-" + manvbn;
                                                        }
                                                        if (manv == manvktvbn)
                                                        {
                                                            manv_trung = manvktvbn; chi_tiet = chi_tiet + "-" + manvktvbn;
                                                        }
                                                        if (manvktv == manvbn)
                                                        {
                                                            manv_trung = manvbn; chi_tiet = chi_tiet + "-" + manvbn;
                                                        }
                                                        if (manvktv == manvktvbn)
                                                        {
                                                            manv_trung = manvktvbn; chi_tiet = chi_tiet + "-" + manvktvbn;
                                                        }
                                                        string thuchien = manv_trung;
                                                        string select_string_6 = "SELECT tennv FROM dmnhanvien WHERE manv = @manv";
                                                        if (cbo_phien_ban_his.Text == "6.0")
                                                        {
                                                            select_string_6 = "SELECT tennv FROM dmnhanvien WHERE manv = @manv";
                                                        }
                                                        // This lookup uses the form's Connection_his, opened
                                                        // and closed around this one read. A failure shows a
                                                        // dialog and leaves thuchien as the code.
                                                        SqlCommand Command_6 = new SqlCommand(select_string_6, Connection_his);
                                                        Command_6.Parameters.AddWithValue("@manv", manv_trung);
                                                        try
                                                        {
                                                            Connection_his.Open();
                                                            SqlDataReader dr = Command_6.ExecuteReader();
                                                            if (dr.Read())
                                                            {
                                                                thuchien = dr[0].ToString();

                                                            }
                                                            Connection_his.Close();
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            MessageBox.Show("Lỗi lấy tên nhân viên: " + ex.Message, "*Lỗi E_NV_01*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                        }
                                                        // An empty name from dmnhanvien falls back to the
                                                        // matched code.
                                                        if (thuchien == "")
                                                        {
                                                            thuchien = manv_trung;
                                                        }
                                                        // A match is reported only when its makcb differs
                                                        // from the code in txt_makcb, rather than from this
                                                        // row's makcbbn, and its group is not "1".
                                                        if (row_bs["makcb"].ToString() != txt_makcb.Text && manhom_dv != "1")
                                                        {
                                                            // The "Trùng giờ" heading is added once, found by
                                                            // searching for "giờ"; later matches only add ", "
                                                            // before the detail in parentheses. Each reported
                                                            // match is also logged and counted.
                                                            if (tmp_ketqua.IndexOf("giờ") == -1)
                                                            {
                                                                if (tmp_ketqua == "")
                                                                {
                                                                    tmp_ketqua = tmp_ketqua + "Trùng giờ ";
                                                                }
                                                                else
                                                                {
                                                                    tmp_ketqua = tmp_ketqua + ", Trùng giờ ";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                tmp_ketqua = tmp_ketqua + ", ";
                                                            }
                                                            tmp_ketqua = tmp_ketqua + " (" + chi_tiet + ": " + row_bs["makcb"].ToString() + " - " + row_bs["sophieu"].ToString() + " - " + row_bs["tenhh"].ToString() + ")";

                                                            richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + " - Trùng giờ  (" + chi_tiet + ": " + row_bs["makcb"].ToString() + " - " + row_bs["sophieu"].ToString() + " - " + row_bs["tenhh"].ToString() + ") \r\n";
                                                            so_loi++;
                                                        }

                                                    }
                                                }
                                                Connection_his_bsg.Close();
                                            }
                                            catch (Exception ex)
                                            {
                                                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E053*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E072*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }
                                    //// dong thoi
                                    if (chk_dong_thoi_bn.Checked)
                                    {
                                        try
                                        {
                                            // This is the inclusive four-branch overlap test
                                            // against the local BN table using full datetimes. It
                                            // has no makcb filter, so any other non-group-'1' row
                                            // with a different idtt and an overlapping time is
                                            // reported.
                                            string kiem_tra_trung_bsgd = " ((ngaygiobd >= CONVERT(datetime,'" + ngaybdbn + "',120) AND ngaygiobd <= CONVERT(datetime,'" + ngaykt_gio_full + "',120)) OR (ngaygiokt >= CONVERT(datetime,'" + ngaybdbn + "',120) AND ngaygiokt <= CONVERT(datetime,'" + ngaykt_gio_full + "',120)) OR (ngaygiobd <= CONVERT(datetime,'" + ngaybdbn + "',120) AND ngaygiokt >= CONVERT(datetime,'" + ngaybdbn + "',120)) OR (ngaygiobd <= CONVERT(datetime,'" + ngaykt_gio_full + "',120) AND ngaygiokt >= CONVERT(datetime,'" + ngaykt_gio_full + "',120)))";
                                            string select_string_bsgd = "SELECT * FROM " + lbl_ProcessorId.Text + "BN WHERE manhom <>'1' AND idtt <> @idtt AND " + kiem_tra_trung_bsgd;
                                            if (Control.ModifierKeys == Keys.Alt)
                                            {
                                                if (MessageBox.Show(select_string_bsgd, "OK để copy 9", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                                {
                                                    Clipboard.SetText(select_string_bsgd);
                                                }
                                            }
                                            SqlConnection Connection_bsgd = new SqlConnection(connectionString_4750);
                                            SqlCommand Command_bsgd = new SqlCommand(select_string_bsgd, Connection_bsgd);
                                            Command_bsgd.Parameters.AddWithValue("@idtt", idttbn);
                                            try
                                            {
                                                Connection_bsgd.Open();
                                                SqlDataAdapter sda_bsgd = new SqlDataAdapter(Command_bsgd);
                                                DataTable dt_bsgd = new DataTable();
                                                sda_bsgd.Fill(dt_bsgd);
                                                if (dt_bsgd.Rows.Count.ToString() != "0")
                                                {
                                                    foreach (DataRow row_bs in dt_bsgd.Rows)
                                                    {
                                                        so_stt_bn++;
                                                        if (so_dong % 20 == 0)
                                                        {
                                                            Thread.Sleep(1);
                                                            Application.DoEvents();
                                                        }
                                                        lbl_dv.Text = so_stt_bn.ToString() + " - " + tenhhbn;

                                                        // The concurrency heading is added once, detected by
                                                        // searching for "đồng". Each match appends "tenhh -
                                                        // sophieu", logs the match, and adds one finding.
                                                        if (tmp_ketqua != "")
                                                        {
                                                            if (tmp_ketqua.IndexOf("đồng") == -1)
                                                            {
                                                                if (tmp_ketqua == "")
                                                                {
                                                                    tmp_ketqua = tmp_ketqua + "Thực hiện đồng thời: ";
                                                                }
                                                                else
                                                                {
                                                                    tmp_ketqua = tmp_ketqua + ", Thực hiện đồng thời: ";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                tmp_ketqua = tmp_ketqua + ", ";
                                                            }

                                                        }
                                                        else
                                                        {
                                                            tmp_ketqua = tmp_ketqua + "Thực hiện đồng thời: ";
                                                        }

                                                        tmp_ketqua = tmp_ketqua + row_bs["tenhh"].ToString() + " - " + row_bs["sophieu"].ToString();
                                                        richTextBox_log_loi_bn.Text = richTextBox_log_loi_bn.Text + "\r\n" + sttbn + " - " + tenhhbn + " Thực hiện đồng thời: " + row_bs["tenhh"].ToString() + row_bs["stt"].ToString() + "\r\n";
                                                        so_loi++;


                                                    }
                                                }
                                                Connection_bsgd.Close();
                                            }
                                            catch (Exception ex)
                                            {
                                                MessageBox.Show("Lỗi: " + ex.Message, "*LỖI CB E054*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show("Lỗi: " + ex.Message, "*LỖI CB E073*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }

                                }
                            }
                            if (tmp_ketqua != "")
                            {
                                string update_kq_bn = "UPDATE " + lbl_ProcessorId.Text + "BN set ketqua =  @ketqua WHERE stt= @stt";
                                // This UPDATE runs on Connection, which has been open since before
                                // Fill. It works only because nothing in this loop closes
                                // Connection before the last row.
                                SqlCommand SqlCommand_kq_bn = new SqlCommand(update_kq_bn, Connection);
                                SqlCommand_kq_bn.Parameters.AddWithValue("@ketqua", tmp_ketqua);
                                SqlCommand_kq_bn.Parameters.AddWithValue("@stt", sttbn);
                                if (Control.ModifierKeys == Keys.Alt)
                                {
                                    if (MessageBox.Show(update_kq_bn, "OK để copy 8", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                    {
                                        Clipboard.SetText(update_kq_bn);
                                    }
                                }
                                SqlCommand_kq_bn.ExecuteNonQuery();
                            }
                            if (loai_kt == "BN")
                            {
                                lbl_st_bn.Text = "Thực hiện kiểm tra: " + sttbn + " - " + tenhhbn;
                            }
                            // There is a fixed 100 ms pause for every BN row. For example, 300
                            // rows spend at least 30 seconds sleeping, on top of the query time.
                            Thread.Sleep(100); Application.DoEvents();



                        }
                    }
                    Connection.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi: " + ex.Message, "*LỖI THỰC THI E016*", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // After the BN walk, dua_ra_dataGridView("BN") and kiem_tra_thuoc are called even
                // when the loop ended early in the catch above.
                dua_ra_dataGridView("BN");
                kiem_tra_thuoc();
            }
            // Each mode reports completion on its own label: lbl_st, lbl_dv or lbl_st_bn.
            if (loai_kt == "HN")
            {
                lbl_st.Text = "Thực hiện kiểm tra xong";
            }
            if (loai_kt == "CB")
            {
                lbl_dv.Text = "Thực hiện kiểm tra xong";
            }
            if (loai_kt == "BN")
            {
                lbl_st_bn.Text = "Thực hiện kiểm tra xong";
            }
            Thread.Sleep(100); Application.DoEvents();
            // mo_btn is called before any summary dialog appears.
            mo_btn();
            // Every so_loi increment happens after so_dong was incremented for the same row, so
            // findings with no visited rows cannot occur. Messages that do not touch so_loi, such
            // as empty result or description, still allow the success dialog and the check_ver
            // call.
            if (so_loi == 0 && so_dong != 0)
            {
                MessageBox.Show(" $_$_$_$__XIN CHÚC MỪNG BẠN__$_$_$_$ \r\n \r\n QUÁ TRÌNH KIỂM TRA KHÔNG PHÁT HIỆN LỖI", "THÔNG BÁO", MessageBoxButtons.OK);
                check_ver();
            }
            else if (so_loi != 0 && so_dong != 0)
            {
                // With chk_khong_hoi ticked, no prompt appears and neither loc_loi nor
                // dua_ra_dataGridView is called here. Otherwise OK waits one second and then calls
                // loc_loi with the same mode, and Cancel calls dua_ra_dataGridView.
                if (!chk_khong_hoi.Checked)
                {
                    if (MessageBox.Show("Chương trình phát hiện " + so_loi + " lỗi. Bạn có muốn lọc lỗi không?", "CÓ LỖI KHI KIỂM TRA", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        Thread.Sleep(1000); Application.DoEvents();
                        loc_loi(loai_kt);
                    }
                    else
                    {
                        dua_ra_dataGridView(loai_kt);
                    }
                }

            }
            else if (so_loi == 0 && so_dong == 0)
            {
                // This path is reached when no row was visited: an empty grid or selection, or a
                // loai_kt that matched no branch.
                MessageBox.Show("KHÔNG CÓ DỊCH VỤ THEO YÊU CẦU BẠN ĐÃ CHỌN", "THÔNG BÁO", MessageBoxButtons.OK);
            }
        }
    }
}

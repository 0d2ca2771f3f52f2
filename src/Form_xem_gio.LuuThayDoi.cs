/*
 * Lets a user edit the start and end times, doctor, technician and instrument codes of a record
 * and write them back to the HIS database, then copy the times into a second table. luu_thay_doi
 * reads one of three tabs, chosen by "HN", "CB" or "BN". It builds an UPDATE whose tables depend
 * on the HIS version in cbo_phien_ban_his ("3.0" or "6.0") and on whether the ticket number
 * contains "D" or "T". Date checks can cancel the UPDATE; otherwise it runs after confirmation
 * prompts. The other methods fill combo boxes with staff, departments and instruments and turn
 * typed codes into names, and event handlers keep codes and names linked both ways. Most methods
 * share Connection_his, opening and closing it around each query, so each expects it to be closed
 * on entry.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Management;
using LoadConfig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Sql;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using System.Net.Http.Formatting;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace Xem_gio
{
    public partial class Form_xem_gio : Form
    {
        /// <summary>
        /// loai picks which tab's controls feed the save. Any value other than "HN", "CB" or "BN"
        /// leaves gio_kt empty, so DateTime.Parse throws below and the outer catch reports E0482
        /// without saving anything.
        /// </summary>
        public void luu_thay_doi(string loai)
        {
            // Closing first means the Connection_his.Open() calls further down do not throw if an
            // earlier run, for instance one ended by an exception after Open, left the connection
            // open. Close on an already closed connection does nothing.
            Connection_his.Close();
            Connection_4750.Close();
            string sqlquery = "";
            try
            {
                DateTime ngaychidinh = DateTime.Now;
                DateTime ngaygiobd = DateTime.Now;
                DateTime ngaygiokt = DateTime.Now;
                DateTime ngayravien = DateTime.Now;
                string ngaygiobatdau = "";
                string ngay = "";
                string gio = "";
                string ngay_lap = "";
                string gio_lap = "";
                sqlquery = "";
                string manv = "";
                string idtt = "";
                string mahh = "";
                string makcb = "";
                string sophieu = "";
                string manvlam = "";
                string InstrumentID = "";
                string mabs_cls = "";
                string maktv_cls = "";
                string gio_kt = "";

                if (loai == "HN")
                {
                    // DateTime.Parse throws on text it cannot read, and the outer catch then
                    // reports E0482 before any SQL runs. Only the discharge time has its own
                    // fallback.
                    ngaychidinh = DateTime.Parse(lbl_ngay_cd_all.Text);
                    ngaygiobd = DateTime.Parse(DT_gio_bd_all.Text);
                    ngaygiokt = DateTime.Parse(DT_gio_kt_all.Text);
                    // If the discharge date cannot be parsed, ngayravien keeps DateTime.Now. The
                    // discharge checks below then compare the end time against the current time.
                    try
                    {
                        ngayravien = DateTime.Parse(DT_gio_rv_all.Text);
                    }
                    catch { }
                    // The start time is re-rendered in a fixed year-month-day order and sent as
                    // VarChar, so the string SQL Server receives does not depend on how the picker
                    // displays it.
                    ngaygiobatdau = DateTime.Parse(DT_gio_bd_all.Text).ToString("yyyy-MM-dd HH:mm:ss");
                    gio_kt = DT_gio_kt_all.Text;
                    InstrumentID = txt_ma_may_all.Text;
                    mabs_cls = txt_ma_bs_all.Text;
                    manvlam = lbl_manv_all.Text;
                    manv = lbl_ma_ktv_all.Text;
                    maktv_cls = txt_ma_ktv_all.Text;
                    idtt = lbl_idtt_all.Text;
                    mahh = lbl_mahh_all.Text;
                    sophieu = lbl_sophieu_all.Text;
                    makcb = lbl_makcb_all.Text;
                }
                if (loai == "CB")
                {
                    ngaychidinh = DateTime.Parse(lbl_ngay_cd_cb.Text);
                    ngaygiobd = DateTime.Parse(DT_gio_bd_cb.Text);
                    ngaygiokt = DateTime.Parse(DT_gio_kt_cb.Text);
                    try
                    {
                        ngayravien = DateTime.Parse(DT_gio_rv_cb.Text);
                    }
                    catch { }
                    ngaygiobatdau = DateTime.Parse(DT_gio_bd_cb.Text).ToString("yyyy-MM-dd HH:mm:ss");
                    gio_kt = DT_gio_kt_cb.Text;
                    InstrumentID = txt_ma_may_cb.Text;
                    mabs_cls = txt_ma_bs_cb.Text;
                    manvlam = lbl_manv_cb.Text;
                    maktv_cls = txt_ma_ktv_cb.Text;
                    manv = lbl_ma_ktv_cb.Text;
                    idtt = lbl_idtt_cb.Text;
                    mahh = lbl_mahh_cb.Text;
                    sophieu = lbl_sophieu_cb.Text;
                    makcb = lbl_makcb_cb.Text;
                }
                // Same mapping as the HN and CB tabs, except that the order time comes from
                // dateTimePicker_gio_chi_dinh rather than a label.
                if (loai == "BN")
                {
                    ngaychidinh = DateTime.Parse(dateTimePicker_gio_chi_dinh.Text);
                    ngaygiobd = DateTime.Parse(DT_gio_bd_bn.Text);
                    ngaygiokt = DateTime.Parse(DT_gio_kt_bn.Text);
                    try
                    {
                        ngayravien = DateTime.Parse(DT_gio_rv_bn.Text);
                    }
                    catch { }
                    ngaygiobatdau = DateTime.Parse(DT_gio_bd_bn.Text).ToString("yyyy-MM-dd HH:mm:ss");
                    gio_kt = DT_gio_kt_bn.Text;
                    InstrumentID = txt_ma_may_bn.Text;
                    mabs_cls = txt_ma_bs_bn.Text;
                    manvlam = lbl_manv_bn.Text;
                    maktv_cls = txt_ma_ktv_bn.Text;
                    manv = lbl_ma_ktv_bn.Text;
                    idtt = lbl_idtt_bn.Text;
                    mahh = lbl_mahh_bn.Text;
                    sophieu = lbl_sophieu_bn.Text;
                    makcb = lbl_makcb_bn.Text;
                }
                // All four strings come from the end time. For an end time of 14:05:30, ngay ends
                // in 00:00:00 (the day alone) and gio keeps 14:05:30 on the format's fixed base
                // date. ngay_lap ends in 00:00:00.000 and gio_lap in 14:05:30.000. Version 6.0 and
                // the 3.0 "T" path overwrite ngay or ngay_lap below.
                ngay = DateTime.Parse(gio_kt).ToString("yyyy-MM-dd 00:00:00");
                gio = DateTime.Parse(gio_kt).ToString("1900-01-01 HH:mm:ss");
				ngay_lap = DateTime.Parse(gio_kt).ToString("yyyy-MM-dd 00:00:00.000");
                gio_lap = DateTime.Parse(gio_kt).ToString("yyyy-MM-dd HH:mm:ss.000");


                sqlquery = "";
				// mauloi is the code reported when no SQL is left to run. It stays "UNKNOWN" when
				// the version is neither "3.0" nor "6.0", or when a 6.0 ticket has neither letter,
				// unless a date check below overwrites it.
				string mauloi = "UNKNOWN";
                if (cbo_phien_ban_his.Text == "3.0")
                {
                    // The letter tests use IndexOf, so "D" or "T" anywhere in the ticket counts. A
                    // ticket containing both letters ends up with the "T" query, because it is
                    // assigned afterwards and replaces the "D" one.
                    if (sophieu.IndexOf("D") != -1)
                    {
                        sqlquery = "UPDATE dalam set ngaygiobd=@ngaygiobd, ngay = @ngay, gio=@gio, manv=@mabs,manvktv=@maktv, InstrumentID = @instrumentid WHERE idtt=@idtt";
                    }

                    if (sophieu.IndexOf("T") != -1)
                    {
                        // Here ngay_lap takes the full end date and time for ngaygioktmo. The dsbn
                        // update later reads ngay_lap but runs only for tickets without "T", so
                        // this value never reaches it.
                        ngay_lap = DateTime.Parse(gio_kt).ToString("yyyy-MM-dd HH:mm:ss.000");
                        sqlquery = "UPDATE phauthuat set ngaygiobdmo=@ngaygiobd, ngaygioktmo = @ngay_lap WHERE sophieu = @sophieu AND mahh= @mahh";
                        // Both statements run as one batch in a single command. The performer row
                        // is matched on manvlam, the code loaded with the record, and is set to
                        // the code in the doctor box.
                        sqlquery += " UPDATE nguoithuchien SET manv=@mabs WHERE sophieu = @sophieu AND manv=@manvlam";
                    }
                    if (sophieu.IndexOf("T") == -1 && sophieu.IndexOf("D") == -1)
                    {
						mauloi = "E006 - " + sophieu;
                    }
                }
                // Under 6.0 the record lives in ketquacls, joined through thanhtoan by ticket, or
                // in phauthuat. Both are keyed by ticket, mahh, makcb and the idtt value.
                if (cbo_phien_ban_his.Text == "6.0")
                {
                    // Under 6.0, ngay carries the full end date and time instead of midnight, and
                    // feeds ngaylam or ngayketthucmo.
                    ngay = DateTime.Parse(gio_kt).ToString("yyyy-MM-dd HH:mm:ss");
                    if (sophieu.IndexOf("D") != -1)
                    {
                        sqlquery = "UPDATE ketquacls set ngayth=@ngaygiobd, ngaylam = @ngay, manvlam=@mabs,maktvlam=@maktv, InstrumentID = @instrumentid WHERE mathanhtoan in (select mathanhtoan from thanhtoan where sophieu = @sophieu) AND mahh= @mahh AND makcb = @makcb AND mathanhtoanct=@idtt";
                    }
                    if (sophieu.IndexOf("T") != -1)
                    {
                        // A 6.0 surgery save goes ahead only if a phauthuat row exists whose
                        // ngayduyetmo is at or before the new start. Having no such row gives
                        // E001, whether the cause is a later approval time or no matching row at
                        // all.
                        sqlquery = "SELECT * FROM phauthuat WHERE ngayduyetmo <= @ngaygiobd AND sophieu = @sophieu AND mahh= @mahh AND makcb = @makcb AND mathanhtoan=@idtt";
                        SqlCommand cmd_check_phauthuat = new SqlCommand(sqlquery, Connection_his);
                        cmd_check_phauthuat.Parameters.Add("@ngaygiobd", SqlDbType.VarChar).Value = ngaygiobatdau;
                        cmd_check_phauthuat.Parameters.Add("@sophieu", SqlDbType.VarChar).Value = sophieu;
                        cmd_check_phauthuat.Parameters.Add("@mahh", SqlDbType.VarChar).Value = mahh;
                        cmd_check_phauthuat.Parameters.Add("@makcb", SqlDbType.VarChar).Value = makcb;
                        cmd_check_phauthuat.Parameters.Add("@idtt", SqlDbType.VarChar).Value = idtt;
                        // The check opens and closes Connection_his itself, so the connection is
                        // closed again when the save below opens it. Closing it also ends this
                        // reader.
                        Connection_his.Open();
                        SqlDataReader data_check_phauthuat = cmd_check_phauthuat.ExecuteReader();
                        if (data_check_phauthuat.Read())
                        {
                            sqlquery = "UPDATE phauthuat set ngaybatdaumo=@ngaygiobd, ngayketthucmo = @ngay WHERE sophieu = @sophieu AND mahh= @mahh  AND makcb = @makcb AND mathanhtoan=@idtt";
                        }
                        else
                        {
                            MessageBox.Show("NGÀY DUYỆT MỔ LỚN HƠN NGÀY BẮT ĐẦU MỔ", "LỖI LƯU GIỜ PTTT");
                            // Clearing the query here also cancels a "D" query built just above
                            // for a ticket that contains both letters.
                            sqlquery = "";
							mauloi = "E001";
                        }
                        Connection_his.Close();
                    }
                    // The leading line break separates this statement from the one it is appended
                    // to in the same batch.
                    string queryupdatephauthuatthuchien = "\r\n UPDATE phauthuatthuchien SET manv=@mabs WHERE manv = @manvlam AND maphauthuat in (SELECT maphauthuat FROM phauthuat WHERE sophieu = @sophieu)";
                    // The performer is reassigned only when the doctor code typed in differs from
                    // the one loaded with the row, and only to a save that is still going ahead
                    // (not after E001 or a ticket with neither letter).
                    if (manvlam != mabs_cls && sqlquery != "")
                    {
                        sqlquery += queryupdatephauthuatthuchien;
                    }
                }


                // Each check runs on its own and overwrites mauloi, so every failing check shows
                // its box and the last one decides the reported code. For example, if the order
                // time is after the start and the start is after the end, the boxes for E002, E003
                // and E004 all appear and E004 is reported.
                if (ngaygiobd > ngaygiokt)
                {
                    MessageBox.Show("NGÀY BẮT ĐẦU LỚN HƠN NGÀY KẾT THÚC", "LỖI LƯU GIỜ CLS");
                    sqlquery = "";
					mauloi = "E002";
                }
                if (ngaychidinh > ngaygiobd)
                {
                    MessageBox.Show("NGÀY CHỈ ĐINH LỚN HƠN NGÀY BẮT ĐẦU", "LỖI LƯU GIỜ CLS");
                    sqlquery = "";
					mauloi = "E003";
                }
                if (ngaychidinh > ngaygiokt)
                {
                    MessageBox.Show("NGÀY CHỈ ĐỊNH LỚN HƠN NGÀY KẾT THÚC", "LỖI LƯU GIỜ CLS");
                    sqlquery = "";
					mauloi = "E004";
                }

                // Each tab has its own discharged checkbox. The end time is held to the discharge
                // time only when that box is ticked.
                if (ngayravien < ngaygiokt && loai == "HN" && chk_da_rv_all.Checked)
                {
                    MessageBox.Show("NGÀY KẾT THÚC LỚN HƠN NGÀY RA VIỆN", "LỖI LƯU GIỜ CLS");
                    sqlquery = "";
					mauloi = "E005";
                }
                if (ngayravien < ngaygiokt && loai == "CB" && chk_da_rv_cb.Checked)
                {
                    MessageBox.Show("NGÀY KẾT THÚC LỚN HƠN NGÀY RA VIỆN", "LỖI LƯU GIỜ CLS");
                    sqlquery = "";
					mauloi = "E005";
                }
                if (ngayravien < ngaygiokt && loai == "BN" && chk_da_rv_bn.Checked)
                {
                    MessageBox.Show("NGÀY KẾT THÚC LỚN HƠN NGÀY RA VIỆN", "LỖI LƯU GIỜ CLS");
                    sqlquery = "";
					mauloi = "E005";
                }



                // Only a non-empty query reaches the prompts. An empty one, caused by a failed
                // check or an unrecognised version or ticket, goes to the failure message with
                // mauloi.
                if (sqlquery != "")
                {
                    // Every parameter is added whichever query was built. The SQL text uses only
                    // the ones it names.
                    SqlCommand cmd_luu = new SqlCommand(sqlquery, Connection_his);
                    cmd_luu.Parameters.Add("@ngaygiobd", SqlDbType.VarChar).Value = ngaygiobatdau;
                    cmd_luu.Parameters.Add("@ngay", SqlDbType.VarChar).Value = ngay;
                    cmd_luu.Parameters.Add("@gio", SqlDbType.VarChar).Value = gio;
                    cmd_luu.Parameters.Add("@ngay_lap", SqlDbType.VarChar).Value = ngay_lap;
                    cmd_luu.Parameters.Add("@mabs", SqlDbType.VarChar).Value = mabs_cls;
                    cmd_luu.Parameters.Add("@maktv", SqlDbType.VarChar).Value = maktv_cls;
                    cmd_luu.Parameters.Add("@instrumentid", SqlDbType.NVarChar).Value = InstrumentID;
                    cmd_luu.Parameters.Add("@idtt", SqlDbType.VarChar).Value = idtt;
                    cmd_luu.Parameters.Add("@sophieu", SqlDbType.VarChar).Value = sophieu;
                    cmd_luu.Parameters.Add("@mahh", SqlDbType.VarChar).Value = mahh;
                    cmd_luu.Parameters.Add("@makcb", SqlDbType.VarChar).Value = makcb;
                    cmd_luu.Parameters.Add("@manvlam", SqlDbType.VarChar).Value = manvlam;
                    // ModifierKeys is read when this line runs, so Alt must be held as the save is
                    // triggered to preview the literal SQL. OK copies that SQL to the clipboard.
                    if (ModifierKeys == Keys.Alt)
                    {
                        if (MessageBox.Show(chuoi_sql(cmd_luu) ,
                                 "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            Clipboard.SetText(chuoi_sql(cmd_luu));
                        }
                    }

                    // The user must accept two OK/Cancel prompts, and the third has only an OK
                    // button. Cancelling either of the first two leaves everything unchanged and
                    // shows no message.
                    if (MessageBox.Show("Bạn có chắc cập nhật lại giờ không", "CẢNH BÁO CẬP NHẬT",
                                 MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        if (MessageBox.Show("Bạn có chắc cập nhật lại giờ không", "CẢNH BÁO CẬP NHẬT",
                                  MessageBoxButtons.OKCancel) == DialogResult.OK)
                            if (MessageBox.Show("Bạn có chắc cập nhật lại giờ không", "CẢNH BÁO CẬP NHẬT",
                                  MessageBoxButtons.OK) == DialogResult.OK)
                            {
                                // If this throws, control jumps to the outer catch (E0482) with
                                // Connection_his still open, and the secondary updates below are
                                // skipped. The Close calls at the start of the next save reopen
                                // cleanly from that state.
                                Connection_his.Open();
                                cmd_luu.ExecuteNonQuery();
                                Connection_his.Close();
                                // The "T" test on the tab's ticket matches the surgery branch above.
                                if (cbo_phien_ban_his.Text == "3.0" && sophieu.IndexOf("T") == -1)
                                {
                                    // The second database sits on the server from txt_server_130
                                    // and uses the txt_*_130 credentials. Its name is the HIS
                                    // database name with every "ST" replaced by "HA", so "DB_ST"
                                    // becomes "DB_HA".
                                    string connectionString_HA = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", txt_server_130.Text, cbo_data_his.Text.Replace("ST", "HA"), txt_username_130.Text, txt_password_130.Text);
                                    string sql_update = "update dsbn set NgayLap = @ngay_lap, giolap = @gio_lap where idtt=@idtt";
                                    // A new connection is created for each save rather than
                                    // reusing a field, and it is closed in both the success and
                                    // error paths below.
                                    SqlConnection Connection_HA = new SqlConnection(connectionString_HA);
                                    SqlCommand cmd = new SqlCommand(sql_update, Connection_HA);
                                    cmd.Parameters.Add("@ngay_lap", SqlDbType.VarChar).Value = ngay_lap;
                                    cmd.Parameters.Add("@gio_lap", SqlDbType.VarChar).Value = gio_lap;
                                    cmd.Parameters.Add("@idtt", SqlDbType.VarChar).Value = idtt;
                                    try
                                    {
                                        Connection_HA.Open();
                                        if (ModifierKeys == Keys.Alt)
                                        {
                                            if (MessageBox.Show(chuoi_sql(cmd),
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                            {
                                                Clipboard.SetText(chuoi_sql(cmd));
                                            }
                                        }
                                        // This updates the dsbn row with the same idtt value,
                                        // writing ngay_lap (midnight of the end day) and gio_lap
                                        // (the full end time with milliseconds).
                                        cmd.ExecuteNonQuery();
                                        Connection_HA.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure here is reported but does not stop the flow:
                                        // the success message below still follows, and the SQL can
                                        // be copied for manual use.
                                        MessageBox.Show("E3424: " + ex.Message, "Lỗi lưu giờ");
                                        Connection_HA.Close();
                                        if (MessageBox.Show("COPY SQL CODE LƯU",
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(chuoi_sql(cmd));
                                        }
                                    }
                                  
                                }
                                // This message follows the main HIS update. It is shown whether or
                                // not the dsbn update above succeeded.
                                MessageBox.Show("CẬP NHẬT THÔNG TIN THÀNH CÔNG.", "THÔNG BÁO!!!");
                                if (loai == "HN")
                                {
                                    // The HN tab writes to the server named in txt_server_his and
                                    // the database in cbo_data_130, using the 130 credentials.
                                    string connectionString_130 = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", txt_server_his.Text, cbo_data_130.Text, txt_username_130.Text, txt_password_130.Text);
                                    // The table name is lbl_ProcessorId's text spliced into the
                                    // SQL, because a table name cannot be passed as a parameter.
                                    // ketqua is reset to an empty string along with the two times.
                                    string str_update_130 = "UPDATE " + lbl_ProcessorId.Text + " SET ngaygiobd = @ngaygiobd ,ngaygiokt = @ngaygiokt, ketqua = '' WHERE STT=@stt";
                                    SqlConnection Connection_130 = new SqlConnection(connectionString_130);
                                    SqlCommand cmd_130 = new SqlCommand(str_update_130, Connection_130);
                                    cmd_130.Parameters.Add("@ngaygiobd", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_bd_all.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd_130.Parameters.Add("@ngaygiokt", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_kt_all.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd_130.Parameters.Add("@stt", SqlDbType.VarChar).Value = txt_stt_all.Text;
                                    // The literal SQL is put on the clipboard every time, before
                                    // the update runs, replacing whatever the clipboard held.
                                    Clipboard.SetText(chuoi_sql(cmd_130));
                                    try
                                    {
                                        Connection_130.Open();
                                        if (ModifierKeys == Keys.Alt)
                                        {
                                            if (MessageBox.Show(chuoi_sql(cmd_130),
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                            {
                                                Clipboard.SetText(chuoi_sql(cmd_130));
                                            }
                                        }
                                        cmd_130.ExecuteNonQuery();
                                        Connection_130.Close();
                                        // The grid row at index dongchon is refreshed only after
                                        // the update succeeds, so it shows the times just stored.
                                        dataGridView_xem_ngay.Rows[dongchon].Cells["ngaygiobd_all"].Value = DT_gio_bd_all.Text;
                                        dataGridView_xem_ngay.Rows[dongchon].Cells["ngaygiokt_all"].Value = DT_gio_kt_all.Text;
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("E3424: " + ex.Message, "Lỗi lưu giờ");
                                        Connection_130.Close();
                                        if (MessageBox.Show("COPY SQL CODE LƯU",
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(chuoi_sql(cmd_130));
                                        }
                                    }
                                }
                                if (loai == "CB")
                                {
                                    string str_update_cb = "UPDATE " + lbl_ProcessorId.Text + " SET ngaygiobd = @ngaygiobd ,ngaygiokt = @ngaygiokt, ketqua = '' WHERE STT=@stt";
                                    // CB and BN open new connections from connectionString_4750
                                    // instead of using the shared Connection_4750 field closed at
                                    // the start.
                                    SqlConnection connection_4750 = new SqlConnection(connectionString_4750);
                                    SqlCommand cmd = new SqlCommand(str_update_cb, connection_4750);
                                    cmd.Parameters.Add("@ngaygiobd", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_bd_cb.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd.Parameters.Add("@ngaygiokt", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_kt_cb.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd.Parameters.Add("@stt", SqlDbType.VarChar).Value = txt_stt_cb.Text;
                                    try
                                    {
                                        connection_4750.Open();
                                        if (ModifierKeys == Keys.Alt)
                                        {
                                            if (MessageBox.Show(chuoi_sql(cmd),
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                            {
                                                Clipboard.SetText(chuoi_sql(cmd));
                                            }
                                        }
                                        cmd.ExecuteNonQuery();
                                        connection_4750.Close();
                                        dataGridView_cls_cb.Rows[dongchon].Cells["ngaygiobdclscb"].Value = DT_gio_bd_cb.Text;
                                        dataGridView_cls_cb.Rows[dongchon].Cells["ngaygioktclscb"].Value = DT_gio_kt_cb.Text;
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("E342: " + ex.Message, "Lỗi lưu giờ");
                                        connection_4750.Close();
                                        if (MessageBox.Show("COPY SQL CODE LƯU",
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(chuoi_sql(cmd));
                                        }
                                    }
                                }
                                if (loai == "BN")
                                {
                                    // BN writes the same times to two tables: first the
                                    // lbl_ProcessorId name with "BN" appended, then the bare name
                                    // below. The second update runs whether or not the first one
                                    // failed.
                                    string str_update_bn = "UPDATE " + lbl_ProcessorId.Text + "BN SET ngaygiobd = @ngaygiobd ,ngaygiokt = @ngaygiokt, ketqua = '' WHERE STT=@stt";
                                    SqlConnection connection_4750 = new SqlConnection(connectionString_4750);
                                    SqlCommand cmd = new SqlCommand(str_update_bn, connection_4750);
                                    cmd.Parameters.Add("@ngaygiobd", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_bd_bn.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd.Parameters.Add("@ngaygiokt", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_kt_bn.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd.Parameters.Add("@stt", SqlDbType.VarChar).Value = txt_stt_bn.Text;
                                    try
                                    {
                                        connection_4750.Open();
                                        if (ModifierKeys == Keys.Alt)
                                        {
                                            if (MessageBox.Show(chuoi_sql(cmd),
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                            {
                                                Clipboard.SetText(chuoi_sql(cmd));
                                            }
                                        }
                                        cmd.ExecuteNonQuery();
                                        connection_4750.Close();

                                        dataGridView_cls_bn.Rows[dongchon].Cells["ngaygiobd_bn"].Value = DT_gio_bd_bn.Text;
                                        dataGridView_cls_bn.Rows[dongchon].Cells["ngaygiokt_bn"].Value = DT_gio_kt_bn.Text;
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("E3423: " + ex.Message, "Lỗi lưu giờ");
                                        // Closed so that the second update below can open it again.
                                        connection_4750.Close();
                                        if (MessageBox.Show("COPY SQL CODE LƯU",
                                                     "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(chuoi_sql(cmd));
                                        }
                                    }
                                    str_update_bn = "UPDATE " + lbl_ProcessorId.Text + " SET ngaygiobd = @ngaygiobd ,ngaygiokt = @ngaygiokt, ketqua = '' WHERE STT=@stt";
                                    cmd = new SqlCommand(str_update_bn, connection_4750);
                                    cmd.Parameters.Add("@ngaygiobd", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_bd_bn.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd.Parameters.Add("@ngaygiokt", SqlDbType.VarChar).Value = DateTime.Parse(DT_gio_kt_bn.Text).ToString("yyyy-MM-dd HH:mm:ss");
                                    cmd.Parameters.Add("@stt", SqlDbType.VarChar).Value = txt_stt_bn.Text;
                                    try
                                    {
                                        // Alt has no effect on this second update; its SQL is
                                        // offered only if it fails.
                                        connection_4750.Open();
                                        cmd.ExecuteNonQuery();
                                        connection_4750.Close();
                                    }
                                    catch (Exception)
                                    {
                                        // A failure of this second update shows no error text,
                                        // only the offer to copy its SQL.
                                        connection_4750.Close();
                                        if (MessageBox.Show("COPY SQL CODE LƯU",
                                                 "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                        {
                                            Clipboard.SetText(chuoi_sql(cmd));
                                        }
                                    }
                                }
                                // makcb is added to the semicolon-separated list in txt_da_sua
                                // only if it does not already appear in it as a substring. For
                                // example, with ";12345" already listed, "1234" is not added. An
                                // empty makcb matches at index 0, so it is never added.
                                if (txt_da_sua.Text.IndexOf(makcb) == -1)
                                {
                                    txt_da_sua.Text = txt_da_sua.Text + ";" + makcb;
                                }
                            }
                    }
                }
                else
                {
                    MessageBox.Show("CẬP NHẬT THÔNG TIN KHÔNG THÀNH CÔNG. MÃ: " + mauloi, "THÔNG BÁO!!!");
                }
            }
            catch (Exception ex)
            {
                // Catches date-parsing failures and errors from the phauthuat check and the main
                // HIS update. No step after the failing one runs.
                MessageBox.Show("E0482: " + ex.Message, "Lỗi lưu giờ");
            }
        }
        private static string chuoi_sql(SqlCommand cmd)
        {
            string lenh_sql = cmd.CommandText;
            foreach (SqlParameter p in cmd.Parameters.Cast<SqlParameter>().OrderByDescending(x => x.ParameterName.Length))
            {
                lenh_sql = lenh_sql.Replace(p.ParameterName, "'" + Convert.ToString(p.Value).Replace("'", "''") + "'");
            }
            return lenh_sql;
        }
        /// <summary>
        /// Returns the staff name for manv in upper case, or "" when no row matches or the query
        /// fails. Every call clears the status labels of all three tabs, and a miss sets all three
        /// to the not-found text, so a lookup from one tab shows on every tab. A null manv is sent
        /// as "". Connection_his must be closed on entry; otherwise Open throws and the error box
        /// appears.
        /// </summary>
        public string lay_ten_nv(string manv)
        {
            lbl_st_bn.Text = "";
            lbl_st_nv_all.Text = lbl_st_bn.Text;
            lbl_st_nv_cb.Text = lbl_st_bn.Text;
            string tennv = "";
            string sqlquery = "SELECT tennv FROM dmnhanvien WHERE manv = @manv";
            try
            {
                SqlCommand cmd = new SqlCommand(sqlquery, Connection_his);
                cmd.Parameters.Add("@manv", SqlDbType.NVarChar).Value = manv ?? "";
                Connection_his.Open();
                SqlDataReader data = cmd.ExecuteReader();
                // Only the first matching row is read.
                if (data.Read())
                {
                    tennv = data[0].ToString().ToUpper();
                }
                else
                {
                    lbl_st_bn.Text = ("KHÔNG TÌM THẤY NHÂN VIÊN");
                    lbl_st_nv_all.Text = lbl_st_bn.Text;
                    lbl_st_nv_cb.Text = lbl_st_bn.Text;
                }
                Connection_his.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi tìm nhân viên: " + ex.Message, "THÔNG BÁO");
                Connection_his?.Close();
            }
            return tennv;
        }
        /// <summary>
        /// Tên máy theo mã InstrumentID trong danh mục máy của HIS, "" khi không tìm thấy
        /// </summary>
        public string lay_ten_may_xn(string InstrumentID)
        {
            // The catalogue table depends on the HIS version: dmmayxetnghiem by default and
            // dmmaycls under "6.0". Unlike lay_ten_nv, a miss sets no status label, and a failed
            // query also returns "".
            string tenmay = "";
            string sqlquery = "SELECT tenmay FROM dmmayxetnghiem WHERE InstrumentID = @InstrumentID";
            if (cbo_phien_ban_his.Text == "6.0")
            {
                sqlquery = "SELECT tenmay FROM dmmaycls WHERE InstrumentID = @InstrumentID";
            }
            try
            {
                SqlCommand cmd = new SqlCommand(sqlquery, Connection_his);
                // A null code is sent as "", which matches only a row whose InstrumentID is empty.
                cmd.Parameters.Add("@InstrumentID", SqlDbType.NVarChar).Value = InstrumentID ?? "";
                Connection_his.Open();
                SqlDataReader data = cmd.ExecuteReader();
                if (data.Read())
                {
                    tenmay = data[0].ToString();
                }
                Connection_his.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi tìm máy: " + ex.Message, "THÔNG BÁO");
                Connection_his?.Close();
            }
            return tenmay;
        }
        /// <summary>
        /// Fills the doctor and technician combo boxes of one tab with "name (code)" items, the
        /// format ma_trong_ngoac parses. da_load holds the last tab loaded, so repeated dropdowns
        /// on the same tab skip the queries, while switching to another tab and back reloads. If
        /// loading fails, da_load is left unchanged and the next dropdown tries again.
        /// </summary>
        public void load_dscb(String loai)
        {
            if (da_load != loai)
            {
                // Doctors are staff whose code appears in dalam.manv, or in ketquacls.manvlam
                // under 6.0. Technicians come from dalam.manvktv or ketquacls.maktvlam.
                string sqlQuery_dsbs = "SELECT * FROM dmnhanvien WHERE manv in (SELECT manv from dalam) ORDER BY tennv";
                string sqlQuery_dsktv = "SELECT * FROM dmnhanvien WHERE manv in (SELECT manvktv from dalam) ORDER BY tennv";
                if (cbo_phien_ban_his.Text == "6.0")
                {
                    sqlQuery_dsbs = "SELECT * FROM dmnhanvien WHERE manv in (SELECT manvlam from ketquacls) ORDER BY tennv";
                    sqlQuery_dsktv = "SELECT * FROM dmnhanvien WHERE manv in (SELECT maktvlam from ketquacls) ORDER BY tennv";
                }
                try
                {
                    // Fill leaves an already open connection open, so Connection_his stays open
                    // across both queries until the Close below.
                    Connection_his.Open();
                    SqlCommand cmd = new SqlCommand(sqlQuery_dsbs, Connection_his);
                    SqlDataAdapter adt = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    adt.Fill(dt);
                    if (loai == "HN")
                    {
                        cbo_ten_bs_all.Text = "";
                        cbo_ten_bs_all.Items.Clear();
                        foreach (DataRow row in dt.Rows)
                        {
                            cbo_ten_bs_all.Items.Add(row["tennv"].ToString() + " (" + row["manv"].ToString() + ")");
                        }
                    }
                    if (loai == "CB")
                    {
                        cbo_ten_bs_cb.Text = "";
                        cbo_ten_bs_cb.Items.Clear();
                        foreach (DataRow row in dt.Rows)
                        {
                            cbo_ten_bs_cb.Items.Add(row["tennv"].ToString() + " (" + row["manv"].ToString() + ")");
                        }
                    }
                    if (loai == "BN")
                    {
                        cbo_ten_bs_bn.Text = "";
                        cbo_ten_bs_bn.Items.Clear();
                        foreach (DataRow row in dt.Rows)
                        {
                            cbo_ten_bs_bn.Items.Add(row["tennv"].ToString() + " (" + row["manv"].ToString() + ")");
                        }
                    }

                    /// KTV
                    cmd = new SqlCommand(sqlQuery_dsktv, Connection_his);
                    // Both lists are built from the same shared connection. An error in either
                    // query skips the Close below and is handled in the catch.
                    adt = new SqlDataAdapter(cmd);
                    dt = new DataTable();
                    adt.Fill(dt);
                    if (loai == "HN")
                    {
                        cbo_ten_ktv_all.Text = "";
                        cbo_ten_ktv_all.Items.Clear();
                        foreach (DataRow row in dt.Rows)
                        {
                            cbo_ten_ktv_all.Items.Add(row["tennv"].ToString() + " (" + row["manv"].ToString() + ")");
                        }
                    }
                    if (loai == "CB")
                    {
                        cbo_ten_ktv_cb.Text = "";
                        cbo_ten_ktv_cb.Items.Clear();
                        foreach (DataRow row in dt.Rows)
                        {
                            cbo_ten_ktv_cb.Items.Add(row["tennv"].ToString() + " (" + row["manv"].ToString() + ")");
                        }
                    }
                    if (loai == "BN")
                    {
                        cbo_ten_ktv_bn.Text = "";
                        cbo_ten_ktv_bn.Items.Clear();
                        foreach (DataRow row in dt.Rows)
                        {
                            cbo_ten_ktv_bn.Items.Add(row["tennv"].ToString() + " (" + row["manv"].ToString() + ")");
                        }
                    }
                    Connection_his.Close();
                    // Set only after both lists have loaded, so a partial load is redone on the
                    // next dropdown.
                    da_load = loai;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không nạp được danh sách cán bộ do máy của bạn bị mất kết nối đến máy chủ. Hãy kiểm tra kết nối mạng và thử lại.", "THÔNG BÁO");
                    MessageBox.Show(ex.Message);
                    Connection_his?.Close();
                }
            }
               
        }
        private void tabPage_hang_ngay_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Both HN boxes load through the same call. Opening the second one after the first finds
        /// da_load already "HN" and runs no query.
        /// </summary>
        private void cbo_ten_bs_all_DropDown(object sender, EventArgs e)
        {
            load_dscb("HN");
        }

        private void cbo_ten_ktv_all_DropDown(object sender, EventArgs e)
        {
            load_dscb("HN");
        }

        private void btn_luu_sua_cb_Click(object sender, EventArgs e)
        {
            luu_thay_doi("CB");
        }

        private void btn_luu_sua_bn_Click(object sender, EventArgs e)
        {
            luu_thay_doi("BN");
        }

        private void cbo_ten_bs_bn_DropDown(object sender, EventArgs e)
        {
            load_dscb("BN");
        }

        private void cbo_ten_ktv_bn_DropDown(object sender, EventArgs e)
        {
            load_dscb("BN");
        }

        /// <summary>
        /// Chọn cán bộ dạng "tên (mã)" trong danh sách load_dscb: mã đưa vào ô mã của tab
        /// </summary>
        private static string ma_trong_ngoac(ComboBox cbo)
        {
            // Splitting on '(' and taking the last piece keeps the code even when the name itself
            // contains '('. For "TEN (NV01)" the pieces are "TEN " and "NV01)", and removing ")"
            // leaves "NV01". Callers check SelectedItem for null first, because ToString on null
            // throws.
            String[] arrListStr = cbo.SelectedItem.ToString().Split('(');
            return arrListStr[arrListStr.Length - 1].Replace(")", "");
        }

        private void cbo_ten_bs_all_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Setting the code box fires its TextChanged handler, which looks the code up again
            // with lay_ten_nv and replaces the combo text with the upper-cased name.
            if (cbo_ten_bs_all.SelectedItem != null) { txt_ma_bs_all.Text = ma_trong_ngoac(cbo_ten_bs_all); }
        }

        private void cbo_ten_ktv_all_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbo_ten_ktv_all.SelectedItem != null) { txt_ma_ktv_all.Text = ma_trong_ngoac(cbo_ten_ktv_all); }
        }

        private void cbo_ten_bs_cb_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbo_ten_bs_cb.SelectedItem != null) { txt_ma_bs_cb.Text = ma_trong_ngoac(cbo_ten_bs_cb); }
        }

        private void cbo_ten_ktv_cb_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbo_ten_ktv_cb.SelectedItem != null) { txt_ma_ktv_cb.Text = ma_trong_ngoac(cbo_ten_ktv_cb); }
        }

        private void cbo_ten_bs_bn_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbo_ten_bs_bn.SelectedItem != null) { txt_ma_bs_bn.Text = ma_trong_ngoac(cbo_ten_bs_bn); }
        }

        private void cbo_ten_ktv_bn_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbo_ten_ktv_bn.SelectedItem != null) { txt_ma_ktv_bn.Text = ma_trong_ngoac(cbo_ten_ktv_bn); }
        }

        private void label17_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Fills the department boxes on the HN and CB tabs. load_dskhoa changes from 0 to 1 only
        /// after a successful load, so a failed load is retried on the next click and a successful
        /// one is never repeated. Items are appended without clearing the boxes; the flag is what
        /// keeps them from being added twice.
        /// </summary>
        public void load_ds_khoa()
        {
            if (load_dskhoa == 0)
            {
                // Under "3.0" the list is dmkk rows with maloaikk 'KA', sorted by name. Under
                // "6.0" it is every dmkk row with a non-empty mahis, unsorted.
                string sqlQuery_static = "SELECT * FROM dmkk where maloaikk in ('KA') ORDER BY tenkk";
                if (cbo_phien_ban_his.Text == "6.0")
                {
                    sqlQuery_static = "SELECT tenkk,* FROM dmkk where mahis<>''";
                }
                try
                {
                    Connection_his.Open();
                    SqlCommand cmd = new SqlCommand(sqlQuery_static, Connection_his);
                    SqlDataAdapter adt = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    adt.Fill(dt);
                    foreach (DataRow row in dt.Rows)
                    {
                        // Both boxes receive identical "name (code)" items built from tenkk and
                        // makk.
                        cbo_khoa_all.Items.Add(row["tenkk"].ToString() + " (" + row["makk"].ToString() + ")");
                        cbo_khoa_cb.Items.Add(row["tenkk"].ToString() + " (" + row["makk"].ToString() + ")");
                    }
                    Connection_his.Close();
                    load_dskhoa = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không nạp được danh sách khoa do máy của bạn bị mất kết nối đến máy chủ. Hãy kiểm tra kết nối mạng và thử lại.", "THÔNG BÁO");
                    MessageBox.Show(ex.Message);
                    // On failure the query text is shown in addition to the error message.
                    MessageBox.Show(sqlQuery_static);
                    Connection_his?.Close();
                }
            }
        }
        private void cbo_loai_kt_ngay_MouseClick(object sender, MouseEventArgs e)
        {
            load_ds_khoa();
        }

        private void cbo_khoa_MouseClick(object sender, MouseEventArgs e)
        {
            load_ds_khoa();
        }

        private void cbo_khoa_all_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The code is the piece after the first '('. For "TEN (K01)" that piece is "K01)", and
            // removing ")" leaves "K01".
            String[] arrListStr = cbo_khoa_all.Text.Split('(');
            // Đôi khi bị lỗi
            lbl_ma_khoa.Text = arrListStr[1].Replace(")", "");
        }

        /// <summary>
        /// Each change to the code box, including each keystroke, queries the name. An empty box
        /// clears the name without running a query.
        /// </summary>
        private void txt_ma_bs_all_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_bs_all.Text = "";
            if (txt_ma_bs_all.Text != "")
            {
                cbo_ten_bs_all.Text = lay_ten_nv(txt_ma_bs_all.Text);
            }
        }

        private void txt_ma_ktv_all_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_ktv_all.Text = "";
            if (txt_ma_ktv_all.Text != "")
            {
                cbo_ten_ktv_all.Text = lay_ten_nv(txt_ma_ktv_all.Text);
            }
        }

        private void txt_ma_bs_bn_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_bs_bn.Text = "";
            if(txt_ma_bs_bn.Text != "")
            {
                cbo_ten_bs_bn.Text = lay_ten_nv(txt_ma_bs_bn.Text);
            }
        }

        private void txt_ma_ktv_bn_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_ktv_bn.Text = "";
            if (txt_ma_ktv_bn.Text != "")
            {
                cbo_ten_ktv_bn.Text = "";
                cbo_ten_ktv_bn.Text = lay_ten_nv(txt_ma_ktv_bn.Text);
            }
        }

        private void txt_ma_bs_cb_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_bs_cb.Text = "";
            if (txt_ma_bs_cb.Text != "")
            {
                cbo_ten_bs_cb.Text = lay_ten_nv(txt_ma_bs_cb.Text);
            }
        }

        private void txt_ma_ktv_cb_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_ktv_cb.Text = "";
            if (txt_ma_ktv_cb.Text != "")
            {
                cbo_ten_ktv_cb.Text = lay_ten_nv(txt_ma_ktv_cb.Text);
            }
        }

        private void cbo_ten_bs_cb_DropDown(object sender, EventArgs e)
        {
            load_dscb("CB");
        }

        private void cbo_ten_ktv_cb_DropDown(object sender, EventArgs e)
        {
            load_dscb("CB");
        }

        private void cbo_ten_ktv_cb_MouseClick(object sender, MouseEventArgs e)
        {
            load_dscb("CB");
        }

        private void cbo_hoten_MouseClick(object sender, MouseEventArgs e)
        {
            // This list is reloaded on every click with no caching, and its items are cleared
            // first.
            string sqlQuery_static = "SELECT * FROM dmnhanvien WHERE makk = @makk ORDER BY tennv";
            if (cbo_phien_ban_his.Text == "6.0")
            {
                sqlQuery_static = "SELECT * FROM dmnhanvien ORDER BY tennv";
            }
            try
            {
                Connection_his.Open();
                SqlCommand cmd = new SqlCommand(sqlQuery_static, Connection_his);
                // Under 3.0 the list is filtered by the department code that
                // cbo_khoa_cb_SelectedIndexChanged put in lbl_makk_cb. The 6.0 query lists all
                // staff and ignores this parameter.
                cmd.Parameters.Add("@makk", SqlDbType.VarChar).Value = lbl_makk_cb.Text;
                SqlDataAdapter adt = new SqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                adt.Fill(dt);
                cbo_hoten.Text = "";
                cbo_hoten.Items.Clear();
                foreach (DataRow row in dt.Rows)
                {
                    cbo_hoten.Items.Add(row["tennv"].ToString() + " (" + row["manv"].ToString() + ")");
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

        private void cbo_khoa_cb_SelectedIndexChanged(object sender, EventArgs e)
        {
            // lbl_makk_cb set here is the department filter that cbo_hoten_MouseClick uses.
            String[] arrListStr = cbo_khoa_cb.Text.Split('(');
            // Đôi khi bị lỗi
            lbl_makk_cb.Text = arrListStr[1].Replace(")", "");
        }

        private void cbo_hoten_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same parsing as the department boxes: the staff code after the first '(' goes into
            // txt_manv.
            String[] arrListStr = cbo_hoten.Text.Split('(');
            // Đôi khi bị lỗi
            txt_manv.Text = arrListStr[1].Replace(")", "");
        }

        /// <summary>
        /// Unlike the staff code boxes, an empty machine code still runs the lookup, which returns
        /// "" unless a catalogue row has an empty InstrumentID.
        /// </summary>
        private void txt_ma_may_cb_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_may_cb.Text = lay_ten_may_xn(txt_ma_may_cb.Text);
        }

        private void txt_ma_may_all_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_may_all.Text = lay_ten_may_xn(txt_ma_may_all.Text);
        }

        private void txt_ma_may_bn_TextChanged(object sender, EventArgs e)
        {
            cbo_ten_may_bn.Text = lay_ten_may_xn(txt_ma_may_bn.Text);
        }
    }

}

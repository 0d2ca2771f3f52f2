/*
 * Loads service records for a date range or for one patient from the HIS database into a working
 * table named from lbl_ProcessorId. It also handles the grid clicks, config saving and admin
 * unlock around that load. nap_ngay runs up to two source queries: one for CLS / CĐHA-TDCN
 * services and one for surgeries and procedures (PTTT). Each query has a different shape when
 * cbo_phien_ban_his reads "6.0". Each fetched row is looked up in DM_TT39 by its cleaned service
 * code, and rows that pass the group checks become INSERT statements gathered into one string that
 * is run as a single batch at the end. Row header clicks copy a grid row into the edit controls
 * that the save handlers read.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO;
using System.Security.Principal;
using System.Data;
using System.Threading;
using Microsoft.Win32;
using System.Media;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using Microsoft.VisualBasic;
using System.Globalization;
using static Xem_gio.Program;

namespace Xem_gio
{
    public partial class Form_xem_gio : Form
    {
        /// <summary>
        /// The mode string picks the target table, the date window and the progress label. "BN"
        /// loads one patient (txt_makcb) into the processor-id + "BN" table. "CB" limits the window
        /// to the single day in txt_ngay_cb. Other values such as "HN" use the two date pickers.
        /// Any exception not caught by an inner handler ends the whole load at the outer catch.
        /// </summary>
        public void nap_ngay(string loai)
        {
            try
            {
                // "BN": Xem_bn đã tạo bảng BN, nạp dịch vụ của một bệnh nhân vào bảng đó
                string ten_bang = lbl_ProcessorId.Text;
                // In BN mode the table must already exist (Xem_bn creates it), so only the other
                // modes call tao_tabel_temp here; all modes then insert into ten_bang.
                if (loai == "BN") { ten_bang = lbl_ProcessorId.Text + "BN"; }
                else { tao_tabel_temp(); }
                // dua_ra_dataGridView runs here before any row is loaded. Xem_bn calls it again
                // after the load so the grid shows the new rows.
                dua_ra_dataGridView(loai);
                // ParseExact needs the picker text to be exactly dd/MM/yyyy, or it throws straight
                // to the outer catch before any query runs. The result is rewritten as yyyy-MM-dd
                // so it can be joined with a time and read by CONVERT style 120 in the WHERE
                // clauses.
                string tu_ngay = DateTime.ParseExact(this.dateTimePicker_tu_ngay_xem.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                string den_ngay = DateTime.ParseExact(this.dateTimePicker_den_ngay_xem.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");

                // For CB both ends come from the same text box, so the window becomes that day
                // from 00:00:00 to 23:59:59.
                if (loai == "CB")
                {
                    string ngay_cb = this.txt_ngay_cb.Text;
                    tu_ngay = DateTime.ParseExact(ngay_cb, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                    den_ngay = DateTime.ParseExact(ngay_cb, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                }

                // dem counts every fetched row across both sections, not only inserted ones. It
                // drives the every-20-rows UI pause and the "no data" message after the PTTT
                // section.
                int dem = 0;
                // Holds every INSERT built by both sections; nothing is written to the target
                // table until the batch run after both sections.
                string code_insert = "";
                // The CLS section runs when the type filter is empty, "Tất cả" or "CĐHA-TDCN", and
                // always in BN mode whatever the filter says.
                if (cbo_loai_kt_all.Text == "" || cbo_loai_kt_all.Text == "Tất cả" || cbo_loai_kt_all.Text == "CĐHA-TDCN" || loai == "BN")
                {
                    // The column aliases here are the names the row loop reads (idtt, ngay_dk,
                    // ngaychidinh, ngaygiobd, ngaygiokt, makkn, bs_chi_dinh, ngayrv…). The tenhh
                    // and madv source columns come from text boxes passed through ten_cot_sql.
                    // ngaychidinh is built as text with styles 23 and 24, and ngaygiokt with
                    // styles 103 and 108, so DateTime.Parse later reads them as text under the
                    // thread culture.
                    string SQL_GIO_6 = "SELECT CONVERT(varchar, tt.ngay, 23) + ' ' + CONVERT(varchar, tt.gio, 24) AS ngaychidinh, dl.ngaygiobd, CONVERT(varchar, dl.ngay, 103) + ' ' + CONVERT(varchar, dl.gio, 108)AS ngaygiokt, tt.makcb, dm." + ten_cot_sql(txt_ngay_ad_gia.Text) + " tenhh, dl.manv, dl.manvktv, dmm.mamay, ct.sophieu, ct.mahh,dm." + ten_cot_sql(txt_ten_cot_madv.Text) + " madv,dl.idtt, rv.gio ngayrv, dl.InstrumentID, makkn,dk.ngay ngay_dk, tt.bschidinh bs_chi_dinh";
                    // FULL JOIN on the instrument table and LEFT JOIN on ravien keep rows that
                    // have no instrument or no discharge record; those columns come back NULL.
                    string SQL_from_6 = " FROM dalam dl JOIN thanhtoanct ct on ct.idtt = dl.idtt " +
                    "JOIN thanhtoan tt on tt.sophieu = ct.sophieu " +
                    "JOIN dmchitietdichvu dm on dm.mahh = ct.mahh " +
                    "JOIN dangky dk on dk.makcb=tt.makcb " +
                    "FULL JOIN dmmayxetnghiem dmm on dmm.InstrumentID = dl.InstrumentID LEFT JOIN ravien rv on rv.makcb = tt.makcb ";

                    // chk_rvnt only swaps the discharge table from ravien to raviennt; every other
                    // join is the same.
                    if (chk_rvnt.Checked == true )
                    {
                        SQL_from_6 = " FROM dalam dl JOIN thanhtoanct ct on ct.idtt = dl.idtt " +
                    "JOIN thanhtoan tt on tt.sophieu = ct.sophieu " +
                    "JOIN dmchitietdichvu dm on dm.mahh = ct.mahh " +
                    "JOIN dangky dk on dk.makcb=tt.makcb " +
                    "FULL JOIN dmmayxetnghiem dmm on dmm.InstrumentID = dl.InstrumentID LEFT JOIN raviennt rv on rv.makcb = tt.makcb ";
                    }

                    // The date bounds are concatenated in, but they come from ParseExact output
                    // and contain only digits and dashes. Rows must also have dk.madt = '1' and a
                    // tienbh other than '0'.
                    string SQL_where_6 = "WHERE dl.ngaygiobd >= CONVERT(datetime,'" + tu_ngay + " 00:00:00',120) AND dl.ngaygiobd <= CONVERT(datetime,'" + den_ngay + " 23:59:59',120) AND dk.madt = '1' AND ct.tienbh <>'0' ORDER BY dl.ngaygiobd";

                    // HIS 6.0 replaces SELECT, FROM and WHERE with the ketquacls schema while
                    // keeping the same aliases the loop reads. Results already marked in
                    // ngaykhopBC are excluded, and payments must have at least one thanhtoanct
                    // line with tienbh other than '0'.
                    if (this.cbo_phien_ban_his.Text == "6.0")
                    {
                        string _ngaythuchien = "kq.ngayth";
                        SQL_GIO_6 = "SELECT  " + _ngaythuchien + " ngaygiobd, kq.ngaylam ngaygiokt,tt.ngay ngaychidinh, kq.makcb, dm.tendichvu tenhh, kq.manvlam manv, kq.maktvlam manvktv, mamay,tt.sophieu, tt.sophieu sophieutt, kq.mahh,'' ketquakt, dm." + ten_cot_sql(txt_ten_cot_madv.Text) + " madv ,tt.ngay ngaychidinh, kq.mathanhtoanct idtt, dkrv.ngay ngayrv, kq.InstrumentID, tt.makk makkn, dk.ngaydk ngay_dk, tt.bschidinh bs_chi_dinh";
                        SQL_from_6 = " FROM ketquacls kq JOIN dmdichvu dm on dm.mahh = kq.mahh " +
                            "JOIN thanhtoan tt on tt.mathanhtoan = kq.mathanhtoan " +
                            "FULL JOIN dmmaycls on dmmaycls.InstrumentID = kq.InstrumentID " +
                            "LEFT JOIN dangkyravien dkrv ON dkrv.makcb = tt.makcb " +
                            "JOIN dangky dk ON dk.makcb = tt.makcb ";

                        SQL_where_6 = " WHERE ((kq.ngayth >= CONVERT(datetime,'" + tu_ngay + " 00:00:00',120) AND kq.ngayth <= CONVERT(datetime,'" + den_ngay + " 23:59:59',120))" +
                            " OR (kq.ngaylam >= CONVERT(datetime,'" + tu_ngay + " 00:00:00',120)) AND kq.ngaylam <= CONVERT(datetime,'" + den_ngay + " 23:59:59',120)) " +
                            "AND ngaykhopBC IS NULL AND tt.mathanhtoan in (select mathanhtoan from thanhtoanct where tienbh<>'0') ORDER BY " + _ngaythuchien;
                    }

                    // In BN mode the WHERE clause is replaced by a filter on @makcb, so the date
                    // window is not applied to that patient's rows.
                    if (loai == "BN")
                    {
                        SQL_where_6 = " WHERE tt.makcb = @makcb AND dk.madt = '1' AND ct.tienbh <>'0' ORDER BY dl.ngaygiobd";
                        if (this.cbo_phien_ban_his.Text == "6.0")
                        {
                            SQL_where_6 = " WHERE tt.makcb = @makcb AND ngaykhopBC IS NULL AND tt.mathanhtoan in (select mathanhtoan from thanhtoanct where tienbh<>'0') ORDER BY kq.ngayth";
                        }
                    }

                    // The three parts are joined with CRLF so the text shown in the Alt dialog and
                    // error dialogs reads as separate clauses.
                    string sql_full = SQL_GIO_6 + "\r\n" + SQL_from_6 + "\r\n" + SQL_where_6;

                    // Holding Alt while the load starts shows the finished SQL and offers to copy
                    // it before it is run; the query runs either way.
                    if (ModifierKeys == Keys.Alt)
                    {
                        if (MessageBox.Show(sql_full, "OK để copy 19", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            Clipboard.SetText(sql_full);
                        }
                    }

                    SqlCommand myCommand_6 = new SqlCommand(sql_full, Connection_his);
                    // @makcb is always added, but only the BN WHERE clauses refer to it.
                    myCommand_6.Parameters.AddWithValue("@makcb", txt_makcb.Text);

                    try
                    {
                        // Closing first resets a connection left open by another handler; Close on
                        // an already closed SqlConnection does nothing, so Open does not fail on
                        // an open one.
                        Connection_his.Close();
                        Connection_his.Open();

                        SqlDataAdapter adap1 = new SqlDataAdapter(myCommand_6);
                        DataTable datas1 = new DataTable();
                        adap1.Fill(datas1);
                        // This compares the count as text, so it is the same as checking for at
                        // least one row.
                        if (datas1.Rows.Count.ToString() != "0")
                        {
                            int vong = 0;

                            button_kt_cb.Enabled = true;
                            // One connection object is created per section and reused for every
                            // DM_TT39 lookup, opened and closed around each row.
                            SqlConnection connection_4751 = new SqlConnection(connectionString_4750);
                            
                            foreach (DataRow row in datas1.Rows)
                            {
                                // vong is this section's 1-based row number, used in the
                                // "total/current" progress text.
                                dem++;
                                vong++;
                                // A failure in one row, such as an unparsable date, shows two
                                // dialogs and moves on to the next row, so one bad row does not
                                // stop the load.
                                try
                                {
                                    string idtt = row["idtt"].ToString();
                                    // Each date is normalised to yyyy-MM-dd HH:mm:ss so it can go
                                    // straight into a quoted INSERT literal. A NULL or empty value
                                    // makes Parse throw and drops the whole row through the catch
                                    // below.
                                    string ngay_dk = DateTime.Parse(row["ngay_dk"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string ngaychidinh = DateTime.Parse(row["ngaychidinh"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string ngaygiobd = DateTime.Parse(row["ngaygiobd"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string ngaygiokt = DateTime.Parse(row["ngaygiokt"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string sophieu = row["sophieu"].ToString();
                                    string manv = row["manv"].ToString();
                                    string manvktv = row["manvktv"].ToString();
                                    string tenhh = row["tenhh"].ToString();
                                    // Spaces and tabs are stripped before the DM_TT39 lookup, so
                                    // "AB 12\t" is looked up as "AB12".
                                    string madv = row["madv"].ToString().Replace(" ", "").Replace("\t", "");
                                    string mahh = row["mahh"].ToString();
                                    string makcb = row["makcb"].ToString();
                                    string instrumentid = row["InstrumentID"].ToString();
                                    string makkn = row["makkn"].ToString();
                                    string bs_chi_dinh = row["bs_chi_dinh"].ToString();
                                    // Patients with no discharge row get NULL from the LEFT JOIN;
                                    // Parse of the empty text throws, the catch swallows it, and
                                    // the fixed default is kept.
                                    string ngayravien = "1900-01-01 00:00:00";
                                    try
                                    {
                                        ngayravien = DateTime.Parse(row["ngayrv"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                    catch
                                    {

                                    }
                                    // Only the first matching DM_TT39 row is read, and the code is
                                    // passed as a parameter.
                                    string chuoi_sql_nhom = "SELECT * FROM DM_TT39 WHERE ma_dv=@ma_dv";

                                    string manhom = "";
                                    string batloitrung = "";
                                    string so_phut_lam = "";

                                    try
                                    {
                                        SqlCommand myCommand_nhom = new SqlCommand(chuoi_sql_nhom, connection_4751);
                                        myCommand_nhom.Parameters.AddWithValue("@ma_dv", madv);
                                        connection_4751.Open();
                                        // MN_5937, bat_loi_trung and so_phut_lam fill manhom,
                                        // batloitrung and so_phut_lam. When there is no match they
                                        // stay empty.
                                        SqlDataReader kq = myCommand_nhom.ExecuteReader();
                                        if (kq.Read() == true)
                                        {
                                            manhom = kq["MN_5937"].ToString();
                                            batloitrung = kq["bat_loi_trung"].ToString();
                                            so_phut_lam = kq["so_phut_lam"].ToString();
                                        }
                                        else
                                        {
                                            // A service with no DM_TT39 row is logged to
                                            // richTextBox_sql with its code, name and the lookup
                                            // query. Because batloitrung stays empty, the check
                                            // below then skips it.
                                            richTextBox_sql.Text = richTextBox_sql.Text + "\r\n" + madv + " - " + tenhh + " (Không có mã nhóm) " + "\r\n" + chuoi_sql_nhom;
                                        }
                                        connection_4751.Close();
                                    }
                                    catch (Exception E)
                                    {
                                        // On a lookup error the connection is closed so the next
                                        // row's Open can succeed; the empty values mean this row
                                        // is not inserted.
                                        MessageBox.Show("Lỗi: " + E.Message, "*LỖI THỰC THI E0074*", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                        connection_4751.Close();
                                    }

                                    // A row is kept only when idtt is not empty, its group is not
                                    // "1" and bat_loi_trung has a value. For example, a row with
                                    // manhom "1" is skipped even if bat_loi_trung is set. The
                                    // non-short-circuit & evaluates all three, with the same
                                    // result as &&.
                                    if (idtt != "" &  manhom!="1" & batloitrung!="")
                                    {
                                        // The 19 columns line up one-for-one with the VALUES list:
                                        // InstrumentID goes to mamay and makkn to makhoa, and this
                                        // CLS insert has no madoituong column. Text values pass
                                        // through chuoi_sql so embedded quotes are doubled, and
                                        // tenhh uses an N'' literal to keep Unicode names.
                                        string chuoi_insert = " INSERT INTO " + ten_bang + " (idtt,makcb, ngaychidinh, ngaygiobd, ngaygiokt,sophieu, manv, manvktv, tenhh,madv, mahh,manhom,batloitrung,ngayravien,so_phut_lam,mamay,makhoa,ngay_dk,bs_chi_dinh) VALUES ('" + chuoi_sql(idtt) + "','" + chuoi_sql(makcb) + "','" + ngaychidinh + "','" + ngaygiobd + "','" + ngaygiokt + "','" + chuoi_sql(sophieu) + "','" + chuoi_sql(manv) + "','" + chuoi_sql(manvktv) + "',N'" + chuoi_sql(tenhh) + "','" + chuoi_sql(madv) + "','" + chuoi_sql(mahh) + "','" + chuoi_sql(manhom) + "','" + chuoi_sql(batloitrung) + "','" + ngayravien + "','" + chuoi_sql(so_phut_lam) + "','" + chuoi_sql(instrumentid) + "','" + chuoi_sql(makkn) + "','" + ngay_dk + "','" + chuoi_sql(bs_chi_dinh) + "') ";
                                        lbl_dv.Text = dem + " - " + idtt + " - " + tenhh;

                                        // Only the label for the current mode is updated. The text
                                        // shows total first, then the current row; the 7th of 50
                                        // rows reads "50/7".
                                        if (loai == "HN") lbl_st.Text = "Thực hiên nạp dữ liệu CDHA-TDCN: " + datas1.Rows.Count + "/" + vong;
                                        if (loai == "CB") lbl_dv.Text = "Thực hiên nạp dữ liệu CDHA-TDCN: " + datas1.Rows.Count + "/" + vong;
                                        if (loai == "BN") lbl_st_bn.Text = "Thực hiên nạp dữ liệu CDHA-TDCN: " + datas1.Rows.Count + "/" + vong;

                                        // On every 20th counted row (by dem, across both sections)
                                        // the loop pauses 1 ms and pumps the message queue. This
                                        // repaints the labels and lets the form handle queued
                                        // input before continuing. The check sits inside the
                                        // kept-row branch, so a skipped 20th row does not pause.
                                        if (dem % 20 == 0)
                                        {
                                            System.Threading.Thread.Sleep(1);
                                            Application.DoEvents();
                                        }

                                        // Statements are simply concatenated; T-SQL accepts them
                                        // without semicolons in one batch.
                                        code_insert = code_insert + chuoi_insert;
                                    }
                                }
                                catch (Exception E)
                                {
                                    MessageBox.Show("Lỗi: " + E.Message, "*LỖI THỰC THI E023*", MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    // After the row error, the whole source query is offered for
                                    // copying so it can be re-run by hand.
                                    if (MessageBox.Show(sql_full, "5 (OK để copy)", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                    {
                                        Clipboard.SetText(sql_full);
                                    }

                                }
                            }//DONG QUET
                        }
                        Connection_his.Close();
                    }
                    catch (Exception E)
                    {
                        // A failure running the CLS query or opening the connection shows the SQL
                        // with the message. The PTTT section below still runs, and inserts already
                        // gathered are kept.
                        MessageBox.Show(sql_full + "\r\n" + E.Message, "*LỖI E032*", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }

                // The PTTT section runs for an empty filter, "Tất cả" or "Phẫu thuật - Thủ thuật",
                // and always in BN mode.
                if (cbo_loai_kt_all.Text == "" || cbo_loai_kt_all.Text == "Tất cả" || cbo_loai_kt_all.Text == "Phẫu thuật - Thủ thuật" || loai == "BN")
                {
                    //SELECT GIO PTTT
                    string SQL_GIO_14 = "SELECT CONVERT(varchar, tt.ngay, 23) + ' ' + CONVERT(varchar, tt.gio, 24) ngaychidinh, pt.ngaygiobdmo ngaygiobd, pt.ngaygioktmo ngaygiokt, tt.makcb, dm." + ten_cot_sql(txt_ngay_ad_gia.Text) + " tenhh, dm." + ten_cot_sql(txt_ten_cot_madv.Text) + " madv, nth.manv,'' manvktv, pt.sophieutt, pt.sophieu, pt.mahh, ct.idtt, rv.gio ngayrv,'' InstrumentID, makkn,'' madoituong, dk.ngay ngay_dk, tt.bschidinh bs_chi_dinh";
                    // Joining nguoithuchien and thanhtoanct returns one row for each matching
                    // performer and payment-line pair of the same surgery.
                    string SQL_FROM_14 = " FROM phauthuat pt " +
                        "JOIN thanhtoan tt on tt.sophieu = pt.sophieutt " +
                        "JOIN dmchitietdichvu dm on dm.mahh = pt.mahh " +
                        "JOIN dangky dk on dk.makcb=tt.makcb " +
                        "JOIN nguoithuchien nth on nth.sophieu=pt.sophieu " +
                        "JOIN thanhtoanct ct on ct.sophieu = tt.sophieu " +
                        "LEFT JOIN ravien rv on rv.makcb = tt.makcb ";

                    // A surgery is kept when its start or its end falls inside the window. It also
                    // needs bcode NULL, dk.madt = '1' and t_bhtt other than '0'.
                    string SQL_WHERE_14 = "WHERE bcode is null AND ((pt.ngaygiobdmo >= CONVERT(datetime,'" + tu_ngay + " 00:00:00',120) AND pt.ngaygiobdmo <= CONVERT(datetime,'" + den_ngay + " 23:59:59',120))" +
                        " OR (pt.ngaygioktmo >= CONVERT(datetime,'" + tu_ngay + " 00:00:00',120) " +
                        "AND pt.ngaygioktmo <= CONVERT(datetime,'" + den_ngay + " 23:59:59',120))) AND dk.madt = '1' AND t_bhtt<>'0' ORDER BY pt.ngaygiobdmo";

                    if (this.cbo_phien_ban_his.Text == "6.0")
                    {
                        // HIS 6.0 reads from phauthuatthuchien and dmdichvu and fills madoituong
                        // from dangky; tt.mathanhtoan is used as idtt.
                        SQL_GIO_14 = "SELECT pt.ngaybatdaumo ngaygiobd, pt.ngayketthucmo ngaygiokt, pt.makcb, dm.tendichvu tenhh, ptth.manv,tt.ngay ngaychidinh,'' manvktv, pt.sophieu, pt.sophieu sophieutt, pt.mahh, dm." + ten_cot_sql(txt_ten_cot_madv.Text) + " madv, tt.mathanhtoan idtt,dkrv.ngay ngayrv,'' InstrumentID, tt.makk makkn, dk.madoituong,dk.ngaydk ngay_dk, tt.bschidinh bs_chi_dinh ";
                        SQL_FROM_14 = " FROM phauthuat pt " +
                            "LEFT JOIN dmdichvu dm on dm.mahh = pt.mahh " +
                            "JOIN phauthuatthuchien ptth on ptth.maphauthuat = pt.maphauthuat " +
                            "JOIN thanhtoan tt on tt.mathanhtoan = pt.mathanhtoan " +
                            "LEFT JOIN dangkyravien dkrv ON dkrv.makcb = tt.makcb " +
                            "JOIN dangky dk on dk.makcb = tt.makcb ";

                        SQL_WHERE_14 = " WHERE  ((pt.ngaybatdaumo >= CONVERT(datetime,'" + tu_ngay + " 00:00:00',120) AND pt.ngaybatdaumo <= CONVERT(datetime,'" + den_ngay + " 23:59:59',120))" +
                            " OR (pt.ngayketthucmo >= CONVERT(datetime,'" + tu_ngay + " 00:00:00',120) " +
                            "AND pt.ngayketthucmo <= CONVERT(datetime,'" + den_ngay + " 23:59:59',120))) AND tt.mathanhtoan in (select mathanhtoan from thanhtoanct where tienbh<>'0') ORDER BY pt.ngaybatdaumo";
                    }

                    // In BN mode the date window is dropped and only @makcb filters the surgeries;
                    // the 6.0 form also drops the bcode and madt checks.
                    if (loai == "BN")
                    {
                        SQL_WHERE_14 = " WHERE bcode is null AND tt.makcb = @makcb AND dk.madt = '1' AND t_bhtt<>'0' ORDER BY pt.ngaygiobdmo";
                        if (this.cbo_phien_ban_his.Text == "6.0")
                        {
                            SQL_WHERE_14 = " WHERE tt.makcb = @makcb AND tt.mathanhtoan in (select mathanhtoan from thanhtoanct where tienbh<>'0') ORDER BY pt.ngaybatdaumo";
                        }
                    }

                    // As in the CLS section, Alt shows this SQL and the error handlers offer it
                    // for copying.
                    string sql_full = SQL_GIO_14 + "\r\n" + SQL_FROM_14 + "\r\n" + SQL_WHERE_14;

                    if (ModifierKeys == Keys.Alt)
                    {
                        if (MessageBox.Show(sql_full, "OK để copy SQL_CODE_PTTT", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            Clipboard.SetText(sql_full);
                        }
                    }

                    SqlCommand myCommand_14 = new SqlCommand(sql_full, Connection_his);
                    myCommand_14.Parameters.AddWithValue("@makcb", txt_makcb.Text);

                    try
                    {
                        Connection_his.Close();
                        Connection_his.Open();

                        SqlDataAdapter adap_14 = new SqlDataAdapter(myCommand_14);
                        DataTable datas_14 = new DataTable();
                        adap_14.Fill(datas_14);
                        // The same text comparison as the CLS section, so this means at least one
                        // row was returned.
                        if (datas_14.Rows.Count.ToString() != "0")
                        {
                            int vong = 0;
                            string idtt = "";
                            SqlConnection connection_4751 = new SqlConnection(connectionString_4750);
                            foreach (DataRow row in datas_14.Rows)
                            {
                                dem++;
                                vong++;
                                try
                                {
                                    // idtt is declared outside the loop but assigned first on
                                    // every row, so no value is carried from one row to the next.
                                    idtt = row["idtt"].ToString();
                                    string ngay_dk = DateTime.Parse(row["ngay_dk"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string ngaychidinh = DateTime.Parse(row["ngaychidinh"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string ngaygiobd = DateTime.Parse(row["ngaygiobd"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string ngaygiokt = DateTime.Parse(row["ngaygiokt"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    string sophieu = row["sophieu"].ToString();
                                    string manv = row["manv"].ToString();
                                    string manvktv = row["manvktv"].ToString();
                                    string tenhh = row["tenhh"].ToString();
                                    string madv = row["madv"].ToString().Replace(" ", "").Replace("\t", "");
                                    string mahh = row["mahh"].ToString();
                                    string makcb = row["makcb"].ToString();
                                    string instrumentid = row["InstrumentID"].ToString();
                                    string makkn = row["makkn"].ToString();
                                    string bs_chi_dinh = row["bs_chi_dinh"].ToString();
                                    // madoituong is read only in this section; the PTTT insert is
                                    // the only one with that column.
                                    string madoituong = row["madoituong"].ToString();

                                    string ngayravien = "1900-01-01 00:00:00";
                                    try
                                    {
                                        ngayravien = DateTime.Parse(row["ngayrv"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                    catch
                                    {

                                    }

                                    string chuoi_sql_nhom = "SELECT * FROM DM_TT39 WHERE ma_dv=@ma_dv";

                                    string manhom = "";
                                    string batloitrung = "";
                                    string so_phut_lam = "";
                                    try
                                    {
                                        SqlCommand myCommand_nhom = new SqlCommand(chuoi_sql_nhom, connection_4751);
                                        myCommand_nhom.Parameters.AddWithValue("@ma_dv", madv);
                                        connection_4751.Open();
                                        SqlDataReader kq = myCommand_nhom.ExecuteReader();
                                        if (kq.Read() == true)
                                        {
                                            manhom = kq["MN_5937"].ToString();
                                            batloitrung = kq["bat_loi_trung"].ToString();
                                            so_phut_lam = kq["so_phut_lam"].ToString();
                                        }
                                        else
                                        {
                                            richTextBox_sql.Text = richTextBox_sql.Text + "\r\n" + madv + " - " + tenhh + " (Không có mã nhóm) " + "\r\n" + chuoi_sql_nhom;
                                        }
                                        connection_4751.Close();
                                    }
                                    catch (Exception E)
                                    {
                                        MessageBox.Show("Lỗi: " + E.Message, "*LỖI THỰC THI E0075*", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                        connection_4751.Close();
                                    }

                                    // Unlike the CLS filter, this one does not require a non-empty
                                    // idtt; only the group and bat_loi_trung checks apply.
                                    if (manhom != "1"  & batloitrung != "")
                                    {
                                        // This insert has 20 columns, with madoituong placed
                                        // between makhoa and ngay_dk. It starts with CRLF so the
                                        // batch shown on error lists one statement per line.
                                        string chuoi_insert = "\r\n INSERT INTO " + ten_bang + " (idtt,makcb, ngaychidinh, ngaygiobd, ngaygiokt,sophieu, manv, manvktv, tenhh,madv, mahh,manhom,batloitrung,ngayravien,so_phut_lam,mamay,makhoa,madoituong,ngay_dk,bs_chi_dinh) VALUES ('" + chuoi_sql(idtt) + "','" + chuoi_sql(makcb) + "','" + ngaychidinh + "','" + ngaygiobd + "','" + ngaygiokt + "','" + chuoi_sql(sophieu) + "','" + chuoi_sql(manv) + "','" + chuoi_sql(manvktv) + "',N'" + chuoi_sql(tenhh) + "','" + chuoi_sql(madv) + "','" + chuoi_sql(mahh) + "','" + chuoi_sql(manhom) + "','" + chuoi_sql(batloitrung) + "','" + ngayravien + "','" + chuoi_sql(so_phut_lam) + "','" + chuoi_sql(instrumentid) + "','" + chuoi_sql(makkn) + "','" + chuoi_sql(madoituong) + "','" + ngay_dk + "','" + chuoi_sql(bs_chi_dinh) + "') ";
                                        if (loai == "HN") lbl_st.Text = "Thực hiên nạp dữ liệu PTTT: " + datas_14.Rows.Count + "/" + vong;
                                        if (loai == "CB") lbl_dv.Text = "Thực hiên nạp dữ liệu PTTT: " + datas_14.Rows.Count + "/" + vong;
                                        if (loai == "BN") lbl_st_bn.Text = "Thực hiên nạp dữ liệu PTTT: " + datas_14.Rows.Count + "/" + vong;
                                        if (dem % 20 == 0)
                                        {
                                            System.Threading.Thread.Sleep(1);
                                            Application.DoEvents();
                                        }
                                        code_insert = code_insert + chuoi_insert;

                                    }
                                }
                                catch (Exception E)
                                {
                                    MessageBox.Show("Lỗi: " + E.Message, "*LỖI THỰC THI E021*", MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    if (MessageBox.Show(sql_full, "7 (OK để copy)", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                    {
                                        Clipboard.SetText(sql_full);
                                    }

                                }
                            }//DONG QUET
                        }
                        Connection_his.Close();

                        // dem includes rows from both sections, so the message appears only when
                        // neither returned anything. It is reached only when the PTTT section ran.
                        if (dem == 0)
                        {
                            MessageBox.Show("Không có dữ liệu trong khoảng báo cáo", "Thông báo");
                        }
                    }
                    catch (Exception E)
                    {
                        MessageBox.Show("Lỗi: " + E.Message, "*LỖI THỰC THI E015*", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }

                // Everything gathered from both sections is sent in one ExecuteNonQuery on
                // Connection_4750, so the target table is filled in one round trip.
                if (code_insert != "")
                {
                    try
                    {
                        Connection_4750.Open();
                        SqlCommand myCommand_insert = new SqlCommand(code_insert, Connection_4750);
                        myCommand_insert.ExecuteNonQuery();
                        Connection_4750.Close();
                    }
                    catch (Exception E)
                    {
                        // On failure the whole batch is put in richTextBox_sql and offered for
                        // copying so it can be inspected or run by hand.
                        MessageBox.Show("Lỗi: " + E.Message, "*LỖI INSERT 2*", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        Connection_4750.Close();
                        richTextBox_sql.Text = code_insert;
                        if (MessageBox.Show(code_insert, "OK để copy", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            Clipboard.SetText(code_insert);
                        }
                    }
                }
            }
            catch (Exception E)

            {
                // This also catches date picker text that is not in dd/MM/yyyy format, which stops
                // the load before any query runs.
                MessageBox.Show("Lỗi: " + E.Message, "*LỖI THỰC THI E_ALL_01*", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// Xem dịch vụ của một bệnh nhân: tên, bảng BN, các dịch vụ CLS và PTTT từ HIS
        /// </summary>
        public void Xem_bn()
        {
            // If lay_ten_bn leaves the name box empty, the method stops before creating or loading
            // the BN table.
            lay_ten_bn();
            if (txt_ho_ten_bn.Text == "")
            {
                return;
            }
            // The BN table must exist before nap_ngay("BN") runs, because in that mode nap_ngay
            // inserts into it without creating it.
            tao_tabel_temp_bn();
            nap_ngay("BN");
            // Shows the rows just inserted; the call inside nap_ngay ran before they existed.
            dua_ra_dataGridView("BN");
        }

        private void btn_kiem_tra_ngay_Click(object sender, EventArgs e)
        {
            // Runs the check routine in HN (date range) mode against the loaded rows.
            kiem_tra("HN");
        }

        private void btn_loc_loi_all_Click(object sender, EventArgs e)
        {
            // Runs the error filter in HN mode.
            loc_loi("HN");
        }

        private void btn_save_Click(object sender, EventArgs e)
        {
            // Save_config turns each value and its slot number ("1" to "4") into the line written
            // to the file.
            LoadConfig.Load_Config config = new LoadConfig.Load_Config();
            // The relative name resolves against the process working directory.
            string file_path = "config.sys";

            try
            {
                // Kiem tra xem co file chua
                try
                {
                    // ReadAllLines works as an existence test: it throws when the file is missing,
                    // the empty catch ignores that, and otherwise the file is deleted so it is
                    // rewritten rather than appended to.
                    System.IO.File.ReadAllLines(file_path);
                    System.IO.File.Delete(file_path);
                }
                catch
                {
                }

                //Add config              
                string[] config_sol = new string[4] { config.Save_config(this.txt_server_130.Text, "1"), config.Save_config(this.txt_username_130.Text, "2"),
                    config.Save_config(this.txt_password_130.Text, "3"), config.Save_config(this.cbo_data_130.Text, "4") };

                // FileMode.Append creates the file when it is absent, which is always the case
                // after the delete above. Lines go in the fixed order server, username, password,
                // database.
                FileStream stream = new FileStream(file_path, FileMode.Append);
                StreamWriter ghi_file = new StreamWriter(stream, System.Text.Encoding.UTF8);
                // The loop bound 3 matches the four-element array; adding a setting means changing
                // both.
                for (int dong = 0; dong <= 3; dong++)
                {
                    ghi_file.WriteLine(config_sol[dong]);
                    ghi_file.Flush();
                }
                // Closing the writer also closes the FileStream underneath it.
                ghi_file.Close();
                MessageBox.Show("Lưu Config thành công", "THÔNG BÁO", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message, "E401010001");
            }

        }

        private void dataGridView_xem_ngay_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                // The clicked row index is kept in the shared field dongchon for the other
                // handlers of this form.
                dongchon = e.RowIndex;
                // Cells are found by column name; a missing column or NULL value throws and jumps
                // to the catch below, leaving the later fields unchanged from the previous row.
                txt_stt_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["stt_all"].Value.ToString();

                try
                {
                    // If the start time cannot be read or assigned, it falls back to the current
                    // time after warning the user.
                    DT_gio_bd_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["ngaygiobd_all"].Value.ToString();
                }
                catch
                {
                    MessageBox.Show("Giờ bắt đầu không đúng thực tế", "Thông báo");
                    DT_gio_bd_all.Text = DateTime.Now.ToString();
                }
                try
                {
                    DT_gio_kt_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["ngaygiokt_all"].Value.ToString();
                }
                catch
                {
                    MessageBox.Show("Giờ kết thúc không đúng thực tế", "Thông báo");
                    // A bad end time falls back to the start time, so the pair is never left
                    // inverted by this fallback.
                    DT_gio_kt_all.Text = DT_gio_bd_all.Text;
                }
                txt_ma_bs_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["manv"].Value.ToString();
                // The label keeps a copy of the staff code as loaded, separate from the editable
                // text box.
                lbl_manv_all.Text = txt_ma_bs_all.Text;

                txt_ma_ktv_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["manvktv"].Value.ToString();
                lbl_idtt_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["idtt"].Value.ToString();
                txt_ma_may_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["mamay"].Value.ToString();
                lbl_makcb_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["makcb_all"].Value.ToString();
                lbl_sophieu_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["sophieu"].Value.ToString();

                lbl_mahh_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["mahh"].Value.ToString();
                lbl_ngay_cd_all.Text = dataGridView_xem_ngay.Rows[e.RowIndex].Cells["ngaychidinh_all"].Value.ToString();
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
            }

            // Auto-save moves the end time back one minute and saves at once. For example, 10:30
            // becomes 10:29, and 00:00 rolls back to 23:59 of the previous day.
            if (chk_auto_save.Checked == true)
            {
                try
                {
                    // ParseExact needs exactly dd/MM/yyyy HH:mm; text with seconds or another
                    // layout throws, and nothing is saved.
                    DateTime gio_kt_moi = DateTime.ParseExact(DT_gio_kt_all.Text, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture).AddMinutes(-1);
                    DT_gio_kt_all.Text = gio_kt_moi.ToString();

                    // PerformClick runs btn_luu_sua_all_Click, which saves through
                    // luu_thay_doi("HN").
                    btn_luu_sua_all.PerformClick();
                }
                catch (Exception E)
                {
                    MessageBox.Show(E.Message);
                }
            }
        }

        private void txt_admin_password_TextChanged(object sender, EventArgs e)
        {
            // Checked on every keystroke against the current day, hour (24-hour) and minute as six
            // digits, so day 7 at 14:05 needs "071405" and the match lasts only within that
            // minute. Nothing here turns the controls off again once enabled.
            if (txt_admin_password.Text == DateTime.Now.ToString("ddHHmm"))
            {
                btn_luu_sua_all.Enabled = true;
                btn_luu_sua_cb.Enabled = true;
                btn_luu_sua_bn.Enabled = true;
                btn_save.Enabled = true;
                btn_nap_test.Visible = true;
                btn_xem_thanhtoan.Visible = true;
                btn_luu_thanhtoan.Visible = true;
                chk_sua_gio_cd.Enabled = true;
                btn_bo_loi.Enabled = true;
            }
        }

        private void dataGridView_cls_cb_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            
            try
            {
                // Same as the all-services grid, but the cells fill the CB edit controls and the
                // column names differ.
                dongchon = e.RowIndex;
                txt_stt_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["stt01"].Value.ToString();

                try
                {
                    // Start and end fall back the same way as in the all-services grid: current
                    // time, then the start time.
                    DT_gio_bd_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["ngaygiobdclscb"].Value.ToString();
                }
                catch
                {
                    MessageBox.Show("Giờ bắt đầu không đúng thực tế", "Thông báo");
                    DT_gio_bd_cb.Text = DateTime.Now.ToString();
                }
                try
                {
                    DT_gio_kt_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["ngaygioktclscb"].Value.ToString();
                }
                catch
                {
                    MessageBox.Show("Giờ kết thúc không đúng thực tế", "Thông báo");
                    DT_gio_kt_cb.Text = DT_gio_bd_cb.Text;
                }
                txt_ma_bs_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["manv"].Value.ToString();
                lbl_manv_cb.Text = txt_ma_bs_cb.Text;

                txt_ma_ktv_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["manvktv"].Value.ToString();
                lbl_idtt_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["idtt"].Value.ToString();
                txt_ma_may_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["mamay"].Value.ToString();
                lbl_makcb_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["makcb"].Value.ToString();
                lbl_sophieu_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["sophieu"].Value.ToString();

                lbl_mahh_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["mahh"].Value.ToString();
                lbl_ngay_cd_cb.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["ngaygiocdcb"].Value.ToString();
                // This grid also fills the service name label; the other two grids do not.
                lbl_ten_dv.Text = dataGridView_cls_cb.Rows[e.RowIndex].Cells["tenhh01"].Value.ToString();

            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
            }
        }

        private void dataGridView_cls_bn_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
            {
            // Clearing the technician name first means a name from the previously clicked row is
            // not left showing if reading this row fails.
            cbo_ten_ktv_bn.Text = "";
            try
            {
                dongchon = e.RowIndex;
                txt_stt_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["stt_bn"].Value.ToString();

                try
                {
                    // Same fallback order as the other grids: the start time uses the current
                    // time, and the end time uses the start time.
                    DT_gio_bd_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["ngaygiobd_bn"].Value.ToString(); ;
                }
                catch
                {
                    MessageBox.Show("Giờ bắt đầu không đúng thực tế", "Thông báo");
                    DT_gio_bd_bn.Text = DateTime.Now.ToString();
                }
                try
                {

                    DT_gio_kt_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["ngaygiokt_bn"].Value.ToString(); ;
                }
                catch
                {
                    MessageBox.Show("Giờ kết thúc không đúng thực tế", "Thông báo");
                    DT_gio_kt_bn.Text = DT_gio_bd_bn.Text;
                }
                txt_ma_bs_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["manv"].Value.ToString();
                lbl_manv_bn.Text = txt_ma_bs_bn.Text;

                txt_ma_ktv_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["manvktv"].Value.ToString();
                lbl_idtt_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["idtt"].Value.ToString();
                txt_ma_may_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["mamay"].Value.ToString();
                lbl_makcb_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["makcb"].Value.ToString();
                lbl_sophieu_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["sophieu"].Value.ToString();

                lbl_mahh_bn.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["mahh"].Value.ToString();


                // Only this grid copies the order time into the picker that chk_sua_gio_cd allows
                // to be edited.
                dateTimePicker_gio_chi_dinh.Text = dataGridView_cls_bn.Rows[e.RowIndex].Cells["ngaychidinh_bn"].Value.ToString();
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
            }
        }

        private void btn_luu_sua_all_Click(object sender, EventArgs e)
        {
            // Also triggered by the auto-save path in the all-services row click.
            luu_thay_doi("HN");
        }

        private static string chuoi_sql(string gia_tri)
        {
            // Null becomes empty text, and each single quote is doubled so the value stays inside
            // the '...' literals of the INSERT batch; for example, a'b becomes a''b.
            return (gia_tri ?? "").Replace("'", "''");
        }
    }
}

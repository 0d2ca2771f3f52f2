/*
 * Builds one day's visit list for a chosen doctor, or for every doctor, from the HIS database,
 * adds start, order, prescription and end times to each visit through per-visit lookups, and
 * stores the rows in a scratch table on a second database. It then reads that table back sorted
 * into the grid and cross-checks each visit's times against the other visits of the same staff
 * member. The two shared connections, Connection_his and Connection_4750, are opened and closed
 * around each step, and temp_gio_kham is dropped and recreated on every run so only the current
 * run's rows remain. The grid check runs only after the grid has been filled. Other handlers load
 * the doctor list when the tab opens, resolve a staff code from a name, pad a patient code and
 * look up the patient's name, compare a card-check JSON reply with the form fields, and fill two
 * history grids from a history reply.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using Microsoft.VisualBasic;
using System.IO.Compression;
using Microsoft.Win32;
using System.Management;
using System.Text.RegularExpressions;   //dùng để regex
using System.Xml;  //đọc soạn thảo xml

using System.Net.Http;//dùng post get web
using System.Net.Http.Headers;
using Newtonsoft.Json;//sử dụng thư viện tạo chuổi json
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Xem_gio
{
    public partial class Form_xem_gio : Form
    {
        /// <summary>
        /// Xem lịch khám trong ngày và kiểm tra trùng giờ khám
        /// </summary>
        private void bnt_xem_lich_kham_Click(object sender, EventArgs e)
        {
            // Every column except stt is text, so each time is stored as whatever string its HIS
            // lookup returned; stt is an identity column, and the insert below writes its values
            // explicitly.
            string tao_bang = "CREATE TABLE [dbo].[temp_gio_kham]([stt] [int] IDENTITY(1,1) NOT NULL, " +
                "[makcb] [nvarchar](20) NOT NULL, [hoten] [nvarchar](50) NULL, " +
                "[ngaygiobdkham] [nvarchar](30) NULL, [ngaygiochidinh] [nvarchar](50) NULL, " +
                "[ngaygiokedon] [nvarchar](30) NULL, [ngaygioktkham] [nvarchar](30) NULL," +
                "[ket_qua_kham] [nvarchar](250) NULL,[sophieu] [nvarchar](20) NULL,[manv] [nvarchar](30) NULL,[tennv] [nvarchar](50) NULL )";

            // The scratch table is dropped first so each run starts empty; when it does not exist
            // yet, the error is swallowed and the run continues.
            Connection_4750.Open();
            try
            {
                SqlCommand cmd = new SqlCommand("DROP TABLE temp_gio_kham", Connection_4750);
                cmd.ExecuteReader();
            }
            catch (Exception) { }

            // Closing and reopening releases the reader left open by the DROP. Unless the
            // connection string enables multiple active result sets, a connection with an open
            // reader cannot run another command.
            Connection_4750.Close();

            Connection_4750.Open();
            try
            {
                SqlCommand cmd = new SqlCommand(tao_bang, Connection_4750);
                cmd.ExecuteReader();
            }
            catch (Exception loi)
            {
                // A failed CREATE is reported with code E1241 but the run continues, and the row
                // inserts below then fail inside their own empty catch.
                MessageBox.Show(loi.Message, "E1241");
            }
            Connection_4750.Close();

            // ngay is the chosen day at midnight, for example 05/03/2024 becomes '2024-03-05
            // 00:00:00'. ParseExact throws if the date box text is not in dd/MM/yyyy form, and the
            // exception leaves this handler.
            string ngay = DateTime.ParseExact(date_ngay_kham.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss");
            string manv_kb_insert = "kb.manv = @manv AND";
            // With no staff code entered, the staff condition is removed from the WHERE clause, so
            // every doctor's visits for the day are listed; @manv is still added below but goes
            // unused.
            if (txt_ma_bs_kb.Text == "") { manv_kb_insert = ""; }
            // ngay6 is the date alone, for example '2024-03-05'. The 6.0 query brackets it with
            // 00:00:00 and 23:59:59 so the whole day is covered.
            string ngay6 = DateTime.ParseExact(date_ngay_kham.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
            // The older schema matches kb.ngay exactly against the midnight value and numbers rows
            // by kb.gio. The time columns are empty placeholders so each row already has the shape
            // of temp_gio_kham, and the lookups below fill them in.
            string kiem_tra_lich_kham = "SELECT ROW_NUMBER() OVER (order by kb.gio) AS STT, dk.makcb,dk.hoten, '' ngaygiobdkham ,''ngaygiochidinh,'' ngaygiokedon,'' ngaygioktkham,'' ket_qua_kham, '' sophieu,kb.manv,tennv FROM khambenh kb JOIN dangky dk on dk.makcb = kb.makcb JOIN dmnhanvien nv on nv.manv = kb.manv WHERE " + manv_kb_insert + " kb.ngay = @ngay AND dk.madt = '1'";
            if (cbo_phien_ban_his.Text == "6.0")
            {
                // For version 6.0 the date column holds date and time, so a range is used, kb.ngay
                // serves as the initial start time, and the patient-type column is madoituong.
                kiem_tra_lich_kham = "SELECT ROW_NUMBER() OVER (order by kb.ngay) AS STT, dk.makcb,dk.hoten, kb.ngay ngaygiobdkham ,''ngaygiochidinh,'' ngaygiokedon,'' ngaygioktkham,'' ket_qua_kham, '' sophieu,kb.manv,tennv FROM khambenh kb JOIN dangky dk on dk.makcb = kb.makcb JOIN dmnhanvien nv on nv.manv = kb.manv WHERE " + manv_kb_insert + " kb.ngay >= @tungay AND kb.ngay <= @denngay AND dk.madoituong = '1'";
            }

            //in ra để có thể coppy chạy ở máy chủ kiểm tra
            if (Control.ModifierKeys == Keys.Alt)
            {
                // Holding Alt while clicking shows the query and, on OK, copies it to the
                // clipboard. The same key state is read again before two of the lookups inside the
                // loop, so holding Alt during the loop prompts once per visit.
                if (MessageBox.Show(kiem_tra_lich_kham, "OK để copy CODE PTTT", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    Clipboard.SetText(kiem_tra_lich_kham);
                }
            }

            // The adapter leaves an already open connection open after Fill, so Connection_his is
            // still open when the loop starts, and the first lookup closes it before reopening.
            Connection_his.Open();
            SqlDataAdapter da_lich_kham = new SqlDataAdapter(kiem_tra_lich_kham, Connection_his);
            // All four parameters are added whichever query text was chosen; the server ignores
            // parameters that the text does not reference.
            da_lich_kham.SelectCommand.Parameters.AddWithValue("@manv", txt_ma_bs_kb.Text);
            da_lich_kham.SelectCommand.Parameters.AddWithValue("@ngay", ngay);
            da_lich_kham.SelectCommand.Parameters.AddWithValue("@tungay", ngay6 + " 00:00:00");
            da_lich_kham.SelectCommand.Parameters.AddWithValue("@denngay", ngay6 + " 23:59:59");
            DataTable dt_lich_kham = new DataTable();
            da_lich_kham.Fill(dt_lich_kham);

            string bang_ra_vien = "";
            if (txt_bang_ra_vien.Text != "" && txt_bang_ra_vien.Text != "thanhtoanrv")
            {
                try
                {
                    // OBJECT_ID and QUOTENAME turn the custom discharge table name into a
                    // bracketed schema.name. When the object is not found, COALESCE falls back to
                    // the bracketed raw name. The discharge query below uses this bracketed form.
                    SqlCommand cmd_bang = new SqlCommand("SELECT COALESCE(QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@bang))) + '.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@bang))), QUOTENAME(@bang))", Connection_his);
                    cmd_bang.Parameters.AddWithValue("@bang", txt_bang_ra_vien.Text);
                    object ten_bang = cmd_bang.ExecuteScalar();
                    if (ten_bang != null && ten_bang != DBNull.Value) { bang_ra_vien = ten_bang.ToString(); }
                }
                catch (Exception) { }
            }
            // Each visit gets four separate lookups, and each lookup opens and closes
            // Connection_his. A lookup that returns no row leaves in place the value read from the
            // visit query.
            foreach (DataRow row in dt_lich_kham.Rows)
            {
                string stt = row["STT"].ToString();
                string makcb = row["makcb"].ToString();
                string hoten = row["hoten"].ToString();
                string ngaygiobdkham = row["ngaygiobdkham"].ToString();
                string ngaygiochidinh = row["ngaygiochidinh"].ToString();
                string ngaygiokedon = row["ngaygiokedon"].ToString();
                string ngaygioktkham = row["ngaygioktkham"].ToString();
                string sophieu = row["sophieu"].ToString();
                string manv = row["manv"].ToString();
                string tennv = row["tennv"].ToString();

                string kiem_tra_kcb = "";


                // lấy mã phiếu dán viện nếu không có có tìm tiếp thông tin trả về - gán vào cột sophieu
                SqlCommand cmd_giosophieu = new SqlCommand();
                SqlDataReader dr_giosophieu;
                try
                {
                    // Takes one prescription (TOP 1) among the slips billed to this visit. CONVERT
                    // styles 103 and 108 turn its date and time into dd/mm/yyyy and hh:mi:ss text,
                    // and the slip number goes to sophieu.
                    kiem_tra_kcb = "SELECT top 1 CONVERT(varchar, ngay, 103) + ' ' + CONVERT(varchar, gio, 108)AS ngay, sophieu FROM donthuoc WHERE sophieu IN(SELECT sophieu FROM thanhtoan WHERE makcb = @makcb)";

                    // Version 6.0 stores a full datetime in ngay, so it is returned unformatted,
                    // and ToString renders it in the client's culture.
                    if (cbo_phien_ban_his.Text == "6.0") { kiem_tra_kcb = "SELECT top 1 ngay, sophieu FROM donthuoc WHERE sophieu IN(SELECT sophieu FROM thanhtoan WHERE makcb = @makcb)"; }
                    if (Control.ModifierKeys == Keys.Alt)
                    {
                        if (MessageBox.Show(kiem_tra_kcb, "OK để copy CODE PTTT", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            Clipboard.SetText(kiem_tra_kcb);
                        }
                    }

                    cmd_giosophieu = new SqlCommand(kiem_tra_kcb, Connection_his);
                    cmd_giosophieu.Parameters.AddWithValue("@makcb", makcb);
                    // On the first pass Connection_his is still open from the visit query, and
                    // Open on an open connection throws, so it is closed first. On later passes it
                    // is already closed and Close does nothing.
                    Connection_his.Close();
                    Connection_his.Open();
                    dr_giosophieu = cmd_giosophieu.ExecuteReader();
                    // Only the first row is read. Closing the connection afterwards also closes
                    // this reader, which is never closed on its own.
                    if (dr_giosophieu.Read())
                    {
                        ngaygiokedon = dr_giosophieu["ngay"].ToString();
                        sophieu = dr_giosophieu["sophieu"].ToString();
                    }
                    Connection_his.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không nạp được giờ ra viện " + ex.Message, "LỖI E_RV_001");
                    Connection_his.Close();
                }

                try
                {
                    // ngaygiochidinh becomes the earliest ngaygiobd among the performed items
                    // (dalam) billed to this visit. MIN always returns one row: it is NULL when
                    // nothing matches, and a NULL reads back as an empty string.
                    kiem_tra_kcb = "SELECT MIN(ngaygiobd) gio FROM dalam WHERE idtt IN (SELECT idtt FROM thanhtoanct ct JOIN thanhtoan tt on tt.sophieu = ct.sophieu WHERE makcb=@makcb)";

                    // Version 6.0 takes the earliest ngaylam from ketquacls instead, linked to the
                    // visit through mathanhtoan.
                    if (cbo_phien_ban_his.Text == "6.0") { kiem_tra_kcb = "SELECT MIN(ngaylam) gio FROM ketquacls WHERE mathanhtoan IN (SELECT mathanhtoan FROM thanhtoan WHERE makcb=@makcb)"; }
                    if (Control.ModifierKeys == Keys.Alt)
                    {
                        if (MessageBox.Show(kiem_tra_kcb, "OK để copy CODE PTTT", MessageBoxButtons.OKCancel) == DialogResult.OK)
                        {
                            Clipboard.SetText(kiem_tra_kcb);
                        }
                    }

                    cmd_giosophieu = new SqlCommand(kiem_tra_kcb, Connection_his);
                    cmd_giosophieu.Parameters.AddWithValue("@makcb", makcb);
                    // Both paths of the previous lookup close the connection, so it can be opened
                    // here without a Close first.
                    Connection_his.Open();
                    dr_giosophieu = cmd_giosophieu.ExecuteReader();
                    if (dr_giosophieu.Read())
                    {
                        ngaygiochidinh = dr_giosophieu["gio"].ToString();
                    }
                    Connection_his.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không nạp được giờ ra viện " + ex.Message, "LỖI E_RV_002");
                    Connection_his.Close();
                }

                //tìm giờ ra viện
                try
                {
                    // By default the end time is the first locked thanhtoanrv row read. The
                    // following ifs are applied in order, so a checked chk_rvnt for version 3.0 or
                    // 6.0 overrides a custom table name.
                    kiem_tra_kcb = "SELECT top 100 ngaytt gio FROM thanhtoanrv WHERE makcb = @makcb  and lock = '1'";
                    // bang_ra_vien is the bracketed name resolved before the loop; if that lookup
                    // failed, it is still empty here.
                    if (txt_bang_ra_vien.Text != "" && txt_bang_ra_vien.Text != "thanhtoanrv") { kiem_tra_kcb = "SELECT gio FROM " + bang_ra_vien + " WHERE makcb = @makcb  and lock = '1'"; }
                    if (chk_rvnt.Checked && cbo_phien_ban_his.Text == "3.0") { kiem_tra_kcb = "SELECT gio FROM raviennt WHERE makcb = @makcb"; }
                    if (chk_rvnt.Checked && cbo_phien_ban_his.Text == "6.0") { kiem_tra_kcb = "SELECT ngay gio FROM dangkyravien WHERE makcb = @makcb"; }

                    cmd_giosophieu = new SqlCommand(kiem_tra_kcb, Connection_his);
                    cmd_giosophieu.Parameters.AddWithValue("@makcb", makcb);
                    Connection_his.Open();
                    dr_giosophieu = cmd_giosophieu.ExecuteReader();
                    if (dr_giosophieu.Read())
                    {
                        ngaygioktkham = dr_giosophieu["gio"].ToString();
                    }
                    Connection_his.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không nạp được giờ ra viện " + ex.Message, "LỖI E_RV_003");
                    // The failed command left the connection open; it is closed so that the
                    // start-time lookup below can open it again and the visit is still listed.
                    Connection_his.Close();
                    // The failing query text is placed on the clipboard after the message is
                    // dismissed.
                    Clipboard.SetText(kiem_tra_kcb);
                }

                // lấy thời gian bắt đầu khám
                try
                {
                    // The start time is the earliest payment time of the visit (gio, or ngay in
                    // 6.0), and it replaces the value from the visit query. With no payments, MIN
                    // returns a NULL row that reads as '', which also clears kb.ngay under 6.0.
                    kiem_tra_kcb = "SELECT MIN(gio) giobdk FROM thanhtoan WHERE makcb = @makcb";
                    if (cbo_phien_ban_his.Text == "6.0") { kiem_tra_kcb = "SELECT MIN(ngay) giobdk FROM thanhtoan WHERE makcb = @makcb"; }

                    cmd_giosophieu = new SqlCommand(kiem_tra_kcb, Connection_his);
                    cmd_giosophieu.Parameters.AddWithValue("@makcb", makcb);
                    Connection_his.Open();
                    dr_giosophieu = cmd_giosophieu.ExecuteReader();
                    if (dr_giosophieu.Read())
                    {
                        ngaygiobdkham = dr_giosophieu["giobdk"].ToString();
                    }
                    Connection_his.Close();

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không nạp được giờ BĐ khám: " + ex.Message, "LỖI E_KB_003");
                    Connection_his.Close();
                }


                // IDENTITY_INSERT lets the visit's STT be written into the identity column,
                // keeping the visit query's numbering. It is switched off again in the same batch.
                string addrow_kiemtragio = "SET IDENTITY_INSERT dbo.temp_gio_kham ON " +
                    "INSERT INTO temp_gio_kham (stt, makcb, hoten, ngaygiobdkham, ngaygiochidinh, ngaygiokedon, ngaygioktkham, ket_qua_kham,sophieu,manv,tennv) " +
                    "VALUES (@stt, @makcb, @hoten, @ngaygiobdkham, @ngaygiochidinh, @ngaygiokedon, @ngaygioktkham, '', @sophieu, @manv, @tennv) " +
                    "SET IDENTITY_INSERT dbo.temp_gio_kham OFF";


                // Visits without a start time are not stored, so they never reach the grid or the
                // overlap check, which needs a parseable start time on every row.
                if (ngaygiobdkham != "")
                {
                    // Insert errors are ignored. Closing both inside and after the try is harmless
                    // because Close on a closed connection does nothing.
                    Connection_4750.Open();
                    try
                    {
                        SqlCommand cmd_them_dong = new SqlCommand(addrow_kiemtragio, Connection_4750);
                        cmd_them_dong.Parameters.AddWithValue("@stt", stt);
                        cmd_them_dong.Parameters.AddWithValue("@makcb", makcb);
                        cmd_them_dong.Parameters.AddWithValue("@hoten", hoten);
                        cmd_them_dong.Parameters.AddWithValue("@ngaygiobdkham", ngaygiobdkham);
                        cmd_them_dong.Parameters.AddWithValue("@ngaygiochidinh", ngaygiochidinh);
                        cmd_them_dong.Parameters.AddWithValue("@ngaygiokedon", ngaygiokedon);
                        cmd_them_dong.Parameters.AddWithValue("@ngaygioktkham", ngaygioktkham);
                        cmd_them_dong.Parameters.AddWithValue("@sophieu", sophieu);
                        cmd_them_dong.Parameters.AddWithValue("@manv", manv);
                        cmd_them_dong.Parameters.AddWithValue("@tennv", tennv);
                        cmd_them_dong.ExecuteNonQuery();
                        Connection_4750.Close();
                    }
                    catch (Exception) { }
                    Connection_4750.Close();
                }
            }
            // This Close also covers a day with no visits, where the connection is still open from
            // the visit query because the loop body never ran.
            Connection_his.Close();

            //tiến hành select check kết quả
            string sort_by = "ROW_NUMBER() OVER (order by ngaygioktkham) AS STT,";
            // The sort is chosen by the combo's text, and any other text keeps the default order
            // by end time. These columns are nvarchar, so rows are ordered by comparing their
            // text.
            if (cbo_dang_sap_xep.Text == "Ngày giờ BĐ khám")
            {
                sort_by = "ROW_NUMBER() OVER (order by ngaygiobdkham) AS STT,";
            }

            if (cbo_dang_sap_xep.Text == "Ngày giờ kê đơn")
            {
                sort_by = "ROW_NUMBER() OVER (order by ngaygiokedon) AS STT,";
            }

            if (cbo_dang_sap_xep.Text == "Ngày giờ chỉ định")
            {
                sort_by = "ROW_NUMBER() OVER (order by ngaygiochidinh) AS STT,";
            }

            if (cbo_dang_sap_xep.Text == "Ngày giờ kết thúc khám")
            {
                sort_by = "ROW_NUMBER() OVER (order by ngaygioktkham) AS STT,";
            }

            // STT is renumbered 1, 2, 3… by the chosen column, replacing the numbers written
            // during insert.
            string select_ket_qua = "SELECT " + sort_by + " makcb, hoten, ngaygiobdkham, ngaygiochidinh, ngaygiokedon, ngaygioktkham, ket_qua_kham,sophieu,manv,tennv FROM temp_gio_kham";

            Connection_4750.Open();
            try
            {
                SqlDataAdapter da_ds4750_kiemtra = new SqlDataAdapter(select_ket_qua, Connection_4750);
                DataTable dt_kiemtra = new DataTable();
                da_ds4750_kiemtra.Fill(dt_kiemtra);
                dataGridView_lich_kham.DataSource = dt_kiemtra;
                // kiem_tra_gio_kham reads and writes the grid cells, so it has to run after
                // DataSource is assigned.
                kiem_tra_gio_kham();
            }
            catch (Exception loi)
            {
                MessageBox.Show("Không thực hiện được câu lệnh truy vấn. Lỗi: " + loi.Message, "LỖI K001", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

            Connection_4750.Close();

        } // ket thuc ham xem lich kham

        /// <summary>
        /// Kiểm tra trùng giờ khám giữa các lượt khám của cùng cán bộ
        /// </summary>
        public void kiem_tra_gio_kham()
        {
            // kiem tra rang buoc
            try
            {
                // vong is the last index checked: RowCount - 2 leaves the final grid row out, and
                // vong2 takes every index from 0 to vong. Each row is then compared with every
                // index in the same range, including itself, and the self-pair is excluded by the
                // vong2 != vong1 condition in each rule.
                for (int vong = dataGridView_lich_kham.RowCount - 2, vong2 = 0; vong2 <= vong; vong2++)
                {
                    int vongb = vong2 + 1;
                    string stt_kham = dataGridView_lich_kham.Rows[vong2].Cells["stt_kham"].Value.ToString();
                    string makcb_kham = dataGridView_lich_kham.Rows[vong2].Cells["makcb_kham"].Value.ToString();

                    ///Lấy giờ bắt đầu khám
                    string ngaygiobdkham = dataGridView_lich_kham.Rows[vong2].Cells["ngaygiobdkham"].Value.ToString();
                    string ngaygiokedon = dataGridView_lich_kham.Rows[vong2].Cells["ngaygiokedon"].Value.ToString();
                    string ngaygioktkham = dataGridView_lich_kham.Rows[vong2].Cells["ngaygioktkham"].Value.ToString();
                    string manv = dataGridView_lich_kham.Rows[vong2].Cells["manv"].Value.ToString();

                    // A start time that does not parse throws to the outer catch, which stops the
                    // check for all remaining rows with K002. Prescription and end times fall back
                    // to DateTime.Now instead.
                    DateTime giobdkham = DateTime.Parse(ngaygiobdkham);
                    DateTime giokedon = DateTime.Now;
                    try { giokedon = DateTime.Parse(ngaygiokedon); } catch (Exception) { }
                    DateTime gioktkham = DateTime.Now;
                    try { gioktkham = DateTime.Parse(ngaygioktkham); } catch (Exception) { }

                    // Shows the current index over the last index. DoEvents lets the form repaint
                    // during the nested loop, which makes about n² comparisons for n rows.
                    label52.Text = vong2.ToString() + "/" + vong.ToString();
                    System.Threading.Thread.Sleep(1);
                    Application.DoEvents();

                    //lặp check lịch kê đơn
                    for (int vong1 = 0; vong1 <= vong; vong1++)
                    {
                        //tạo mã để check chạy
                        string loikiemtra = "E0";
                        try
                        {
                            // loikiemtra holds the last stage reached (E1 to E3 for parse
                            // failures, E4 to E7 for matched rules) and is shown in the error
                            // title if this comparison throws.
                            loikiemtra = "";
                            string gach_phay = "";
                            string gach_phay2 = "";
                            int vong1b = vong1 + 1;
                            string manv2 = dataGridView_lich_kham.Rows[vong1].Cells["manv"].Value.ToString();
                            // For the other row, a start or prescription time that does not parse
                            // falls back to the current time.
                            DateTime giobdkham2 = DateTime.Now;
                            try { giobdkham2 = DateTime.Parse(dataGridView_lich_kham.Rows[vong1].Cells["ngaygiobdkham"].Value.ToString()); } catch { loikiemtra = "E1"; }
                            DateTime giokedon2 = DateTime.Now;
                            try { giokedon2 = DateTime.Parse(dataGridView_lich_kham.Rows[vong1].Cells["ngaygiokedon"].Value.ToString()); } catch { loikiemtra = "E2"; }
                            // A visit with no end time has no window: MinValue makes E5-E7 never
                            // match it (a DateTime.Now here never equals the later DateTime.Now checks).
                            DateTime gioktkham2 = DateTime.MinValue;
                            try { gioktkham2 = DateTime.Parse(dataGridView_lich_kham.Rows[vong1].Cells["ngaygioktkham"].Value.ToString()); } catch { loikiemtra = "E3"; }

                            // E4: two different rows of the same staff member with identical start
                            // times. The message is assigned rather than appended, so it replaces
                            // whatever text the cell held before.
                            if (giobdkham == giobdkham2 && manv == manv2 && (!(vong2 == vong1)))
                            {
                                dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value = "Giờ BĐ khám trùng giờ BĐ khám STT " + vong1b.ToString();
                                loikiemtra = "E4";
                            }

                            // E5: this row's start lies inside the other row's window from
                            // prescription to end, bounds included. Example: row 1 of staff X
                            // prescribes at 08:10 and ends at 08:30, and row 2 of X starts at
                            // 08:20, so row 2 gets '… STT 1' and row 1 gets '… STT 2' (positions
                            // are index + 1).
                            if (giobdkham >= giokedon2 && giobdkham <= gioktkham2 && (manv == manv2) && giokedon2 != DateTime.Now && gioktkham2 != DateTime.Now && (!(vong2 == vong1)))
                            {
                                // A ', ' separator is added only when the cell already has text.
                                // An 'OK' that an earlier outer pass left on the other row is
                                // cleared first, so it does not stay beside the new note.
                                if (dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value.ToString() != "") { gach_phay = ", "; }
                                if (dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString() == "OK") { dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value = ""; }
                                if (dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString() != "") { gach_phay2 = ", "; }
                                dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value = dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value + gach_phay + "Giờ BĐ khám trong khoảng khung giờ kê đơn & kết thúc STT " + vong1b.ToString();
                                // Replace also drops an 'OK, ' prefix from the other row's text
                                // before the new note is appended.
                                dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value = dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString().Replace("OK, ", "") + gach_phay2 + "Giờ kê đơn & kết thúc trùng giờ BĐ khám STT " + vongb.ToString();
                                loikiemtra = "E5";
                            }

                            // E6: this row's prescription time lies inside the other row's window.
                            // It is skipped when this row has no prescription time, because
                            // giokedon then holds the DateTime.Now fallback.
                            if (giokedon >= giokedon2 && giokedon <= gioktkham2 && (manv == manv2) && ngaygiokedon != "" && giokedon2 != DateTime.Now && gioktkham2 != DateTime.Now && (!(vong2 == vong1)))
                            {
                                if (dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value.ToString() != "") { gach_phay = ", "; }
                                if (dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString() == "OK") { dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value = ""; }
                                if (dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString() != "") { gach_phay2 = ", "; }
                                dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value = dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value + gach_phay + "Giờ kê đơn trong khoảng khung giờ kê đơn & kết thúc STT " + vong1b.ToString();
                                dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value = dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString().Replace("OK, ", "") + gach_phay2 + "Giờ kê đơn & kết thúc trùng giờ kê đơn STT " + vongb.ToString();
                                loikiemtra = "E6";
                            }

                            // E7: this row's end time lies inside the other row's window. It is
                            // skipped when this row has no end time.
                            if (gioktkham >= giokedon2 && gioktkham <= gioktkham2 && (manv == manv2) && giokedon2 != DateTime.Now && ngaygioktkham != "" && gioktkham2 != DateTime.Now && (!(vong2 == vong1)))
                            {
                                if (dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value.ToString() != "") { gach_phay = ", "; }
                                if (dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString() == "OK") { dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value = ""; }
                                if (dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString() != "") { gach_phay2 = ", "; }
                                dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value = dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value + gach_phay + "Giờ KT khám trong khoảng khung giờ kê đơn & kết thúc STT " + vong1b.ToString();
                                dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value = dataGridView_lich_kham.Rows[vong1].Cells["ket_qua_kham"].Value.ToString().Replace("OK, ", "") + gach_phay2 + "Giờ kê đơn & kết thúc khám trùng giờ KT khám STT " + vongb.ToString();
                                loikiemtra = "E7";
                            }
                        }
                        catch (Exception loi)
                        {
                            // An error in one comparison only shows a message, and the loop moves
                            // on to the next pair.
                            MessageBox.Show("Lỗi: " + loi.Message, "Lỗi kiểm tra giờ khám: " + loikiemtra, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }
                    }

                    // A row is marked OK only when no rule matched it and it has an end time; rows
                    // without an end time keep an empty result. A later outer pass can still clear
                    // this OK when the row turns out to be the other side of a match.
                    if (dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value.ToString() == "" && (ngaygioktkham != ""))
                    {
                        dataGridView_lich_kham.Rows[vong2].Cells["ket_qua_kham"].Value = "OK";
                    }
                }
            }
            catch (Exception loi)
            {
                MessageBox.Show("Không thực hiện được câu lệnh truy vấn. Lỗi: " + loi.Message, "LỖI K002", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// Chọn tên cán bộ sẽ lấy mã cán bộ tại lịch khám
        /// </summary>
        private void cbo_ten_bs_kham_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A new connection is built on each selection from the server, database, user and
            // password fields, rather than using Connection_his.
            SqlConnection Connection_130 = new SqlConnection();
            Connection_130.ConnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", txt_server_130.Text, cbo_data_his.Text, txt_username_130.Text, txt_password_130.Text);
            string tim_manv = "SELECT manv FROM dmnhanvien WHERE tennv = @tennv";
            if (cbo_phien_ban_his.Text == "6.0")
            {
                // Version 6.0 also selects chungchinghe, but only column 0, manv, is read below.
                tim_manv = "SELECT manv,chungchinghe FROM dmnhanvien WHERE tennv = @tennv";
            }
            try
            {
                SqlCommand cmd_tim_ms_manv = new SqlCommand(tim_manv, Connection_130);
                cmd_tim_ms_manv.Parameters.AddWithValue("@tennv", cbo_ten_bs_kham.Text);
                Connection_130.Open();
                SqlDataReader result_manv = cmd_tim_ms_manv.ExecuteReader();
                // When several staff members share the name, the first returned row is used. When
                // none match, txt_ma_bs_kb keeps its old value.
                if (result_manv.Read())
                {
                    txt_ma_bs_kb.Text = result_manv[0].ToString();
                }
                Connection_130.Close();
            }
            catch (Exception loi)
            {
                MessageBox.Show("Không nạp được mã nhân viên: " + loi.Message, "THÔNG BÁO");
                Connection_130.Close();
            }
        }

        /// <summary>
        /// Tự động sinh thông tin khi chọn tab, đánh dấu tabControl + cbo_dang_sap_xep
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Tabs are identified by their caption text, so renaming a tab stops its setup here
            // from running.
            if (tabControl.SelectedTab.Text == "Xem lỗi 4750")
            {
                dateTimePicker_ngay_log_4750.Text = DateTime.Now.ToString();
                cbo_dang_xem.SelectedIndex = 0;
            }

            if (tabControl.SelectedTab.Text == "Xem lịch khám")
            {
                // The sort defaults to the combo's item at index 3. The date is reset to now on
                // every entry to this tab, replacing any date chosen earlier.
                cbo_dang_sap_xep.SelectedIndex = 3;

                // auto select ngay hiện tại
                date_ngay_kham.Text = DateTime.Now.ToString();

                // nạp bác sỹ
                string lay_ds_bac_si = "SELECT * FROM dmnhanvien WHERE manv IN (SELECT manv FROM khambenh) ORDER BY tennv";
                // Only staff who appear in khambenh are listed, sorted by name. Choosing one
                // raises cbo_ten_bs_kham_SelectedIndexChanged, which fills in the staff code.
                try
                {
                    Connection_his.Open();
                    SqlCommand cmd_ds_bac_si = new SqlCommand(lay_ds_bac_si, Connection_his);
                    SqlDataAdapter da_ds_bac_si = new SqlDataAdapter(cmd_ds_bac_si);
                    DataTable dt_ds_bac_si = new DataTable();
                    da_ds_bac_si.Fill(dt_ds_bac_si);
                    // The list is refilled on every visit to the tab, so it is emptied first.
                    cbo_ten_bs_kham.Items.Clear();
                    foreach (DataRow row_bac_si in dt_ds_bac_si.Rows)
                    {
                        cbo_ten_bs_kham.Items.Add(row_bac_si["tennv"].ToString());
                    }
                    Connection_his.Close();
                }
                catch (Exception loi)
                {
                    // On failure, three boxes are shown in turn: a fixed notice, the exception
                    // text and the query text.
                    MessageBox.Show("Không nạp được danh sách cán bộ do máy của bạn bị mất kết nối đến máy chủ. Hãy kiểm tra kết nối mạng và thử lại.", "THÔNG BÁO");
                    MessageBox.Show(loi.Message);
                    MessageBox.Show(lay_ds_bac_si);
                }
            }

        } // ket thuc ham kiem tra xem tabcontrol_selectedindexchanged

        /// <summary>
        /// Chuẩn hoá mã KCB và lấy tên bệnh nhân
        /// </summary>
        public void lay_ten_bn()
        {

            // nam_hai_so is the two-digit year. For example, yyyyMMdd "20240305" gives Substring(2, 2)
            // = "24".
            string nam_hai_so = DateTime.Now.ToString("yyyyMMdd").Substring(2, 2);
            try
            {
                // long.Parse only checks that the code is a whole number (a sign or surrounding
                // spaces are also accepted), and its value is discarded. Empty, non-numeric or
                // overflowing input skips the padding and shows a message, but the name lookup
                // below still runs with the text as typed.
                long.Parse(txt_makcb.Text);
                // Codes of 1 to 8 characters are prefixed with the two-digit year and zero-padded
                // to 10 characters, while 9 or more stay unchanged. Example in 2024: '123' becomes
                // '24' + '00000' + '123' = '2400000123'.
                int so_so = txt_makcb.Text.Length;
                if (so_so == 1) { txt_makcb.Text = nam_hai_so + "0000000" + txt_makcb.Text; }
                if (so_so == 2) { txt_makcb.Text = nam_hai_so + "000000" + txt_makcb.Text; }
                if (so_so == 3) { txt_makcb.Text = nam_hai_so + "00000" + txt_makcb.Text; }
                if (so_so == 4) { txt_makcb.Text = nam_hai_so + "0000" + txt_makcb.Text; }
                if (so_so == 5) { txt_makcb.Text = nam_hai_so + "000" + txt_makcb.Text; }
                if (so_so == 6) { txt_makcb.Text = nam_hai_so + "00" + txt_makcb.Text; }
                if (so_so == 7) { txt_makcb.Text = nam_hai_so + "0" + txt_makcb.Text; }
                if (so_so == 8) { txt_makcb.Text = nam_hai_so + txt_makcb.Text; }
            }
            catch
            {
                MessageBox.Show("Mã KCB không đúng định dạng.", "Thông báo");
            }
            string tim_ten = "SELECT hoten FROM dangky WHERE makcb = @makcb";
            try
            {
                SqlCommand cmd_tim_ten = new SqlCommand(tim_ten, Connection_his);
                cmd_tim_ten.Parameters.AddWithValue("@makcb", txt_makcb.Text);
                Connection_his.Open();
                SqlDataReader result_ten = cmd_tim_ten.ExecuteReader();
                // The name is shown in upper case. When no row matches, a message is shown and the
                // name field keeps its previous value.
                if (result_ten.Read())
                {
                    txt_ho_ten_bn.Text = result_ten[0].ToString().ToUpper();
                }
                else
                {
                    MessageBox.Show("Không tìm thấy bệnh nhân:", "THÔNG BÁO");
                }
                Connection_his.Close();
            }
            catch (Exception loi)
            {
                MessageBox.Show("Lỗi tìm bệnh nhân: " + loi.Message, "THÔNG BÁO");
            }
        }

        /// <summary>
        /// Runs the same name lookup as lay_ten_bn without padding txt_makcb first, so the code is
        /// matched exactly as typed.
        /// </summary>
        public void lay_ten_cb()
        {
            string tim_ten = "SELECT hoten FROM dangky WHERE makcb = @makcb";
            try
            {
                SqlCommand cmd_tim_ten = new SqlCommand(tim_ten, Connection_his);
                cmd_tim_ten.Parameters.AddWithValue("@makcb", txt_makcb.Text);
                Connection_his.Open();
                SqlDataReader result_ten = cmd_tim_ten.ExecuteReader();
                if (result_ten.Read())
                {
                    txt_ho_ten_bn.Text = result_ten[0].ToString().ToUpper();
                }
                else
                {
                    MessageBox.Show("Không tìm thấy bệnh nhân:", "THÔNG BÁO");
                }
                Connection_his.Close();
            }
            catch (Exception loi)
            {
                MessageBox.Show("Lỗi tìm bệnh nhân: " + loi.Message, "THÔNG BÁO");
            }
        }

        /// <summary>
        /// Show kết quả kiểm tra thẻ
        /// </summary>
        public void KQ_thong_tin_the(string result)
        {
            // The card-check reply is deserialised into KQLichSuKCB, the same type used for the
            // history reply, and maKetQua decides whether any comparison is made.
            KQLichSuKCB response = JsonConvert.DeserializeObject<KQLichSuKCB>(result);
            string ma_ket_qua = response.maKetQua;

            if (ma_ket_qua != "050" && ma_ket_qua != "060" && ma_ket_qua != "070")///bỏ qua các lỗi thẻ hết hạn, quá 30 ngày...
            {
                // Any exception during the comparisons ends them silently; warnings already shown
                // and text already written stay as they are.
                try
                {
                    txt_ketqua.Text = response.ghiChu;
                    // loi_the collects every mismatch, and txt_loi is rewritten with the running
                    // text after each one, so each warning box lists all mismatches found so far.
                    // No box is shown when laytt is 1.
                    string loi_the = "Kết quả: ";
                    // Names are compared without regard to case by upper-casing both sides, and a
                    // missing name in the reply counts as an empty string.
                    if (txt_hoten.Text.ToUpper() != (response.hoTen ?? "").ToUpper())
                    {
                        loi_the = loi_the + "Sai họ tên. ";
                        txt_loi.Text = loi_the;
                        if (laytt != 1) { MessageBox.Show("Thông tin bệnh nhân không chính xác." + loi_the, "!!!!CẢNH BÁO!!!!!", MessageBoxButtons.OK, MessageBoxIcon.Stop); }
                    }

                    // Gender is compared as exact text with the reply's gioiTinh value.
                    if (txt_gioi.Text != response.gioiTinh)
                    {
                        loi_the = loi_the + "Sai giới tính. ";
                        txt_loi.Text = loi_the;
                        if (laytt != 1) { MessageBox.Show("Thông tin bệnh nhân không chính xác." + loi_the, "!!!!CẢNH BÁO!!!!!", MessageBoxButtons.OK, MessageBoxIcon.Stop); }
                    }

                    if (txt_hantu.Text != response.gtTheTu)
                    {
                        // A mismatch is flagged unless the field equals the card's new value, when
                        // the card has one.
                        if (txt_hantu.Text != response.gtTheTuMoi || response.gtTheTuMoi == "")
                        {
                            loi_the = loi_the + "Sai hạn thẻ từ. ";
                            txt_loi.Text = loi_the;
                            if (laytt != 1) { MessageBox.Show("Thông tin bệnh nhân không chính xác." + loi_the, "!!!!CẢNH BÁO!!!!!", MessageBoxButtons.OK, MessageBoxIcon.Stop); }
                        }
                    }

                    if (txt_handen.Text != response.gtTheDen)
                    {
                        if (txt_handen.Text != response.gtTheDenMoi || response.gtTheDenMoi == "")
                        {
                            loi_the = loi_the + "Sai hạn thẻ đến. ";
                            txt_loi.Text = loi_the;
                            if (laytt != 1) { MessageBox.Show("Thông tin bệnh nhân không chính xác." + loi_the, "!!!!CẢNH BÁO!!!!!", MessageBoxButtons.OK, MessageBoxIcon.Stop); }
                        }
                    }

                    // The registered first-visit facility follows the same rule as the two card
                    // validity dates: the reply's new value, when present, also counts as a match.
                    if (txt_noi_kbd.Text != response.maDKBD)
                    {
                        if (txt_noi_kbd.Text != response.maDKBDMoi || response.maDKBDMoi == "")
                        {
                            loi_the = loi_the + "Sai nơi ĐK.KBĐ. ";
                            txt_loi.Text = loi_the;
                            if (laytt != 1) { MessageBox.Show("Thông tin bệnh nhân không chính xác." + loi_the, "!!!!CẢNH BÁO!!!!!", MessageBoxButtons.OK, MessageBoxIcon.Stop); }
                        }
                    }

                    // Code 000 only refreshes txt_loi. Any other code outside the skipped set
                    // shows a summary with the code, note, card number, name and birth date.
                    if (response.maKetQua == "000") { txt_loi.Text = loi_the; }
                    else
                    {
                        string ketqua = "Mã kết quả: " + response.maKetQua + ", " + response.ghiChu +
                        " Số thẻ BH: " + response.maThe + ", Họ tên: " + response.hoTen + ", Ngày sinh: " + response.ngaySinh;
                        txt_ketqua.Text = response.ghiChu;
                        MessageBox.Show(ketqua, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Show lịch sử KCB vào các bảng lịch sử
        /// </summary>
        public void KQ_lich_su_kcb(string result)
        {
            // Each 'maHoSo' key becomes '*', and the stars are counted from index 1 on to give
            // so_ho_so. The loop below then reads entries 0 through so_ho_so.
            string key_lsgd = result.Replace("maHoSo", "*");
            int so_ho_so = 0;
            for (int i = 1; i <= key_lsgd.Length - 1; i++)
            {
                if (key_lsgd[i].ToString() == "*") { so_ho_so = so_ho_so + 1; }
            }
            KQLichSuKCB response = JsonConvert.DeserializeObject<KQLichSuKCB>(result);
            try
            {
                // Any exception, such as an index past the end of dsLichSuKCB2018 or a date that
                // does not match format_date, ends the loop silently, and rows already added stay
                // in both grids.
                for (int i = 0; i <= so_ho_so; i++)
                {
                    string maHoSo = response.dsLichSuKCB2018[i].maHoSo;
                    string maCSKCB = response.dsLichSuKCB2018[i].maCSKCB;
                    // Dates are parsed with format_date in the current culture (null provider) and
                    // shown again as dd/MM/yyyy HH:mm.
                    string ngayVao = DateTime.ParseExact(response.dsLichSuKCB2018[i].ngayVao, format_date, null).ToString("dd/MM/yyyy HH:mm");
                    string ngayRa = DateTime.ParseExact(response.dsLichSuKCB2018[i].ngayRa, format_date, null).ToString("dd/MM/yyyy HH:mm");
                    string tenBenh = response.dsLichSuKCB2018[i].tenBenh;
                    string tinhTrang = response.dsLichSuKCB2018[i].tinhTrang;
                    // Status, treatment-result and admission-reason codes are replaced by their
                    // labels, and a code outside the listed values is shown unchanged. For
                    // example, tinhTrang '2' becomes 'Chuyển viện'.
                    if (tinhTrang == "1") { tinhTrang = "Ra viện"; }
                    if (tinhTrang == "2") { tinhTrang = "Chuyển viện"; }
                    if (tinhTrang == "3") { tinhTrang = "Trốn viện"; }
                    if (tinhTrang == "4") { tinhTrang = "Xin ra viện"; }
                    string kqDieuTri = response.dsLichSuKCB2018[i].kqDieuTri;
                    if (kqDieuTri == "1") { kqDieuTri = "Khỏi"; }
                    if (kqDieuTri == "2") { kqDieuTri = "Đỡ"; }
                    if (kqDieuTri == "3") { kqDieuTri = "Không thay đổi"; }
                    if (kqDieuTri == "4") { kqDieuTri = "Nặng hơn"; }
                    if (kqDieuTri == "5") { kqDieuTri = "Tử vong"; }

                    string lyDoVV = response.dsLichSuKCB2018[i].lyDoVV;
                    if (lyDoVV == "1") { lyDoVV = "Đúng tuyến"; }
                    if (lyDoVV == "2") { lyDoVV = "Cấp cứu"; }
                    if (lyDoVV == "3") { lyDoVV = " Trái tuyến"; }
                    if (lyDoVV == "4") { lyDoVV = "Thông tuyến"; }

                    string TEMP1 = response.dsLichSuKCB2018[i].TEMP1;
                    string TEMP2 = response.dsLichSuKCB2018[i].TEMP2;
                    string TEMP3 = response.dsLichSuKCB2018[i].TEMP3;
                    string TEMP4 = response.dsLichSuKCB2018[i].TEMP4;
                    string TEMP5 = response.dsLichSuKCB2018[i].TEMP5;

                    // The same 13-value array is added to both history grids, in this column
                    // order.
                    object[] dong_ls = new object[] { maHoSo, maCSKCB, ngayVao, ngayRa, tenBenh, tinhTrang, kqDieuTri, lyDoVV, TEMP1, TEMP2, TEMP3, TEMP4, TEMP5 };
                    dataGridView_lichsu_kcb.Rows.Add(dong_ls);
                    dataGridView_ls_kcb_tao.Rows.Add(dong_ls);
                }

            }
            catch (Exception) { }
        }
    }
}

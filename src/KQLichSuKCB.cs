/*
 * Plain data holders with get-set string properties and one list of history entries. Nothing here
 * parses or checks any value, so dates and codes stay as the text they were given.
 */
using System.Collections.Generic;

namespace Xem_gio
{
    /// <summary>
    /// Kết quả cổng giám định trả về: thông tin thẻ và lịch sử KCB (KQ_thong_tin_the, KQ_lich_su_kcb)
    /// </summary>
    public class KQLichSuKCB
    {
        public string maKetQua { get; set; }
        public string ghiChu { get; set; }
        public string maThe { get; set; }
        public string hoTen { get; set; }
        public string ngaySinh { get; set; }
        public string gioiTinh { get; set; }
        public string maDKBD { get; set; }
        public string maDKBDMoi { get; set; }
        public string gtTheTu { get; set; }
        public string gtTheDen { get; set; }
        public string gtTheTuMoi { get; set; }
        public string gtTheDenMoi { get; set; }
        /// <summary>
        /// No initializer creates this list, so it stays null until something assigns it; code that
        /// loops over it needs a null check.
        /// </summary>
        public List<LichSuKCB2018> dsLichSuKCB2018 { get; set; }
    }

    /// <summary>
    /// Each history entry holds only strings, including the ngayVao and ngayRa dates.
    /// </summary>
    public class LichSuKCB2018
    {
        public string maHoSo { get; set; }
        public string maCSKCB { get; set; }
        public string ngayVao { get; set; }
        public string ngayRa { get; set; }
        public string tenBenh { get; set; }
        public string tinhTrang { get; set; }
        public string kqDieuTri { get; set; }
        public string lyDoVV { get; set; }
        public string TEMP1 { get; set; }
        public string TEMP2 { get; set; }
        public string TEMP3 { get; set; }
        public string TEMP4 { get; set; }
        public string TEMP5 { get; set; }
    }
}

using System;
using System.Text;

namespace LoadConfig
{
    /// <summary>
    /// Ghi và đọc từng dòng của tệp config.sys: mỗi dòng là số dòng và giá trị, mã hoá Base64
    /// </summary>
    public class Load_Config
    {
        public string Save_config(string gia_tri, string so_dong)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(so_dong + "|" + gia_tri));
        }

        public string unlock_config(string dong)
        {
            string gia_tri = Encoding.UTF8.GetString(Convert.FromBase64String(dong.Trim()));
            return gia_tri.Substring(gia_tri.IndexOf('|') + 1);
        }
    }
}

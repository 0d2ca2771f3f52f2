// Stand-in for SQL Server, for this project's tests and local runs only (not shipped).
// Tds: one client connection speaking TDS 7.4 as the managed System.Data.SqlClient does
// (PRELOGIN without encryption, LOGIN7, SQL batch, RPC sp_executesql, attention); every
// statement is rewritten and run on PostgreSQL, and its result is sent back as TDS tokens.
using System.Buffers.Binary;
using System.Numerics;
using System.Net.Sockets;
using System.Text;
using Npgsql;

sealed class TdsSession
{
    internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    static readonly Encoding Ansi = Encoding.GetEncoding(1252);
    readonly Stream s;
    readonly string pgBase;
    NpgsqlConnection pg;
    int packetSize = 4096;
    public static bool Verbose = Environment.GetEnvironmentVariable("XEMGIO_SQL_LOG") == "1";
    byte packetId;

    public TdsSession(TcpClient client, string pgBase) { s = client.GetStream(); this.pgBase = pgBase; }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, m) = Read();
                if (m == null) return;
                if (Verbose) Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] message type " + type + ", " + m.Length + " bytes");
                switch (type)
                {
                    case 0x12: Send(PreloginAnswer); break;
                    case 0x10: if (!Login(m)) return; break;
                    case 0x01: if (!Execute(Encoding.Unicode.GetString(m, Headers(m), m.Length - Headers(m)), null, false)) return; break;
                    case 0x03: if (!Rpc(m)) return; break;
                    // An attention is answered with a DONE that has the attention bit set as soon
                    // as it is read. Messages are handled one after another, so no statement is
                    // ever running to cancel here, whereas SQL Server stops the running request.
                    case 0x06: { var w = new TdsWriter(); w.Done(0xFD, 0x20, 0, 0); Send(w.ToArray()); break; }
                    // Request types other than PRELOGIN, LOGIN7, SQL batch, RPC and attention get
                    // error 50000 here. This includes transaction manager requests and bulk load,
                    // which SQL Server accepts.
                    default: { var w = new TdsWriter(); w.Error(50000, 16, "Request type " + type + " is not supported by the stand-in."); w.Done(0xFD, 2, 0, 0); Send(w.ToArray()); break; }
                }
            }
        }
        catch (Exception e) when (e is not IOException) { Console.Error.WriteLine("connection dropped: " + e); }
        catch (IOException) { }
        finally { pg?.Dispose(); s.Dispose(); }
    }

    // one message: packets up to the one with the EOM status bit; null at end of stream
    (int, byte[]) Read()
    {
        var ms = new MemoryStream();
        int type = -1;
        var h = new byte[8];
        while (true)
        {
            if (!Fill(h)) return (0, null);
            if (type < 0) type = h[0];
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(body)) return (0, null);
            ms.Write(body);
            if ((h[1] & 1) != 0) return (type, ms.ToArray());
        }
    }

    bool Fill(byte[] b)
    {
        for (int n = 0; n < b.Length;)
        {
            int k = s.Read(b, n, b.Length - n);
            if (k <= 0) return false;
            n += k;
        }
        return true;
    }

    void Send(byte[] data)
    {
        int max = packetSize - 8, off = 0;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            p[5] = 0x35; p[6] = ++packetId;
            Array.Copy(data, off, p, 8, n);
            s.Write(p);
            off += n;
        } while (off < data.Length);
        s.Flush();
    }

    static int Headers(byte[] m) => m.Length >= 4 && BitConverter.ToInt32(m, 0) is int n && n >= 4 && n <= m.Length ? n : 0;

    // options VERSION (16.0), ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS off; then their data
    static readonly byte[] PreloginAnswer = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 };

    bool Login(byte[] m)
    {
        string Str(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        int size = Math.Clamp(BitConverter.ToInt32(m, 8), 512, 32767);
        string user = Str(40), db = Str(68);
        var pw = new byte[BitConverter.ToUInt16(m, 46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
            pw[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        var w = new TdsWriter();
        try
        {
            // Nothing is checked here: user and password go to PostgreSQL, the database name is
            // lowercased, and an empty one opens postgres. SQL Server checks its own logins and,
            // with no database named, uses the login's default database.
            pg = Pg.Open(pgBase, user, Encoding.Unicode.GetString(pw), db == "" ? "postgres" : db.ToLowerInvariant());
            Pg.EnsureHelpers(pg);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("login of '" + user + "' to '" + db + "' refused: " + e.Message);
            w.Error(18456, 14, "Login failed for user '" + user + "'.");
            w.Done(0xFD, 2, 0, 0);
            Send(w.ToArray());
            return false;
        }
        w.EnvChange(1, db == "" ? "master" : db, "master");
        w.U8(0xE3); w.U16(3 + Collation.Length); w.U8(7); w.U8((byte)Collation.Length); w.Bytes(Collation); w.U8(0);
        w.EnvChange(2, "us_english", "");
        var ack = new TdsWriter();
        // LOGINACK always names Microsoft SQL Server with fixed TDS and version bytes, whatever
        // runs behind it; a real server reports its own build.
        ack.U8(1); ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); ack.BVar("Microsoft SQL Server"); ack.Bytes(new byte[] { 16, 0, 0x10, 0 });
        w.U8(0xAD); w.U16(ack.Length); w.Bytes(ack.ToArray());
        w.EnvChange(4, size.ToString(), packetSize.ToString());
        w.Done(0xFD, 0, 0, 0);
        Send(w.ToArray());
        packetSize = size;   // from the next message on
        return true;
    }

    bool Rpc(byte[] m)
    {
        int p = Headers(m);
        ushort nl = BitConverter.ToUInt16(m, p);
        string proc;
        if (nl == 0xFFFF) { proc = BitConverter.ToUInt16(m, p + 2) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(m, p + 2); p += 4; }
        else { proc = Encoding.Unicode.GetString(m, p + 2, nl * 2); p += 2 + nl * 2; }
        p += 2;   // option flags
        var vals = new List<(string, object)>();
        try
        {
            while (p < m.Length)
            {
                int n = m[p++];
                string name = Encoding.Unicode.GetString(m, p, n * 2);
                p += n * 2 + 1;   // name, status flags
                vals.Add((name, Value(m, ref p)));
            }
        }
        catch (Exception e) when (e is not IOException)
        {
            var w = new TdsWriter(); w.Error(8016, 16, "The stand-in could not read the RPC parameters: " + e.Message); w.Done(0xFE, 2, 0, 0); Send(w.ToArray()); return true;
        }
        // Only sp_executesql runs, whether it is called by name or by procedure id 10. Any other
        // procedure gives error 2812, where SQL Server would run it if it exists.
        if (!proc.ToLowerInvariant().EndsWith("sp_executesql") || vals.Count == 0 || vals[0].Item2 is not string sql)
        {
            var w = new TdsWriter(); w.Error(2812, 16, "Could not find stored procedure '" + proc + "'."); w.Done(0xFE, 2, 0, 0); Send(w.ToArray()); return true;
        }
        var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i < vals.Count; i++) args[vals[i].Item1] = vals[i].Item2;
        return Execute(sql, args, true);
    }

    // a parameter value: TYPE_INFO then the value, for the types SqlCommand sends
    static object Value(byte[] m, ref int p)
    {
        byte ty = m[p++];
        if (ty is 0x6A or 0x6C)   // DECIMALN / NUMERICN: len, precision, scale; value: len, sign, magnitude
        {
            p += 2; byte scale = m[p++]; int n = m[p++];
            if (n == 0) return null;
            var mag = new BigInteger(m.AsSpan(p + 1, n - 1), isUnsigned: true);
            var d = (decimal)mag / (decimal)BigInteger.Pow(10, scale);
            p += n;
            return m[p - n] == 0 ? -d : d;
        }
        if (ty is 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD)   // n/var/char, varbinary: max length, collation
        {
            ushort max = BitConverter.ToUInt16(m, p); p += 2;
            if (ty is not (0xA5 or 0xAD)) p += 5;
            byte[] raw;
            if (max == 0xFFFF)   // (MAX): PLP chunks
            {
                ulong total = BitConverter.ToUInt64(m, p); p += 8;
                if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (int c; (c = BitConverter.ToInt32(m, p)) != 0; p += 4 + c) ms.Write(m, p + 4, c);
                p += 4;
                raw = ms.ToArray();
            }
            else
            {
                ushort l = BitConverter.ToUInt16(m, p); p += 2;
                if (l == 0xFFFF) return null;
                raw = m[p..(p + l)]; p += l;
            }
            return ty is 0xE7 or 0xEF ? Encoding.Unicode.GetString(raw) : ty is 0xA7 or 0xAF ? Ansi.GetString(raw) : raw;
        }
        if (ty == 0x1F) return null;
        if (ty is not (0x26 or 0x68 or 0x6D or 0x6F or 0x24 or 0x28)) throw new NotSupportedException("parameter type 0x" + ty.ToString("X2"));
        if (ty != 0x28) p++;   // max length
        int len = m[p++];
        if (len == 0) return null;
        var b = m[p..(p + len)]; p += len;
        return ty switch
        {
            0x26 => len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b),
            0x68 => b[0] != 0,
            0x6D => len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
            0x6F => len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)),
            0x24 => new Guid(b).ToString(),
            _ => new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16),
        };
    }

    // false when the PostgreSQL connection is lost: the session ends after the answer
    bool Execute(string sql, Dictionary<string, object> args, bool rpc)
    {
        var w = new TdsWriter();
        byte done = (byte)(rpc ? 0xFF : 0xFD);
        bool failed = false;
        int line = 1;
        try
        {
            foreach (var st in Rewriter.Translate(sql, args))
            {
                if (Verbose) Console.WriteLine("  pg: " + st.Sql);
                line = st.Line;
                var res = Pg.Run(pg, st);
                if (st.Silent) continue;
                if (res.Cols != null) { w.Result(res); w.Done(done, 0x11, 0xC1, res.Rows.Count); }
                else w.Done(done, (ushort)(res.Affected >= 0 ? 0x11 : 0x01), (ushort)st.Cmd, Math.Max(res.Affected, 0));
            }
        }
        catch (Exception e)
        {
            failed = true;
            bool lost = pg.State != System.Data.ConnectionState.Open;
            // Errors carry class 20 when the PostgreSQL connection is gone and 16 otherwise. The
            // number comes from TsqlError, from Pg.Number for a PostgreSQL SQLSTATE, or else
            // 50000. SQL Server reports each error's own number, state and class.
            w.Error(e is TsqlError t ? t.Number : e is PostgresException p ? Pg.Number(p.SqlState) : 50000, (byte)(lost ? 20 : 16),
                e is PostgresException p2 ? p2.MessageText : e.Message, e is TsqlError t2 ? t2.Line : line);
        }
        if (rpc) { w.U8(0x79); w.I32(0); }
        w.Done((byte)(rpc ? 0xFE : 0xFD), (ushort)(failed ? 2 : 0), 0, 0);
        Send(w.ToArray());
        return pg.State == System.Data.ConnectionState.Open;
    }
}

// token writer (little-endian)
sealed class TdsWriter
{
    readonly MemoryStream m = new();
    public int Length => (int)m.Length;
    public byte[] ToArray() => m.ToArray();
    public void U8(byte v) => m.WriteByte(v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); m.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); m.Write(b); }
    public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); m.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); m.Write(b); }
    public void Bytes(byte[] b) => m.Write(b);
    public void BVar(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; U8((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte token, ushort status, ushort cmd, long count) { U8(token); U16(status); U16(cmd); I64(count); }

    public void EnvChange(byte type, string now, string old)
    {
        U8(0xE3); U16(3 + 2 * (now.Length + old.Length)); U8(type); BVar(now); BVar(old);
    }

    public void Error(int number, byte cls, string msg, int line = 1)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        const string server = "XEMGIO-STANDIN";
        U8(0xAA); U16(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * server.Length + 1 + 4);
        I32(number); U8(1); U8(cls); UsVar(msg); BVar(server); BVar(""); I32(line);
    }

    static int DecLen(byte prec) => prec <= 9 ? 5 : prec <= 19 ? 9 : prec <= 28 ? 13 : 17;

    public void Result(Result r)
    {
        U8(0x81); U16(r.Cols.Length);
        foreach (var c in r.Cols)
        {
            U32(0); U16(1);   // user type; flags: nullable
            // Every column is flagged nullable and described only as int, bigint, decimal, float,
            // bit, datetime or nvarchar, while SQL Server sends each column's declared type and
            // nullability.
            switch (c.Type)
            {
                case 'i': U8(0x26); U8(4); break;
                case 'l': U8(0x26); U8(8); break;
                case 'd': U8(0x6A); U8((byte)DecLen(c.Prec)); U8(c.Prec); U8(c.Scale); break;
                case 'f': U8(0x6D); U8(8); break;
                case 'b': U8(0x68); U8(1); break;
                case 't': U8(0x6F); U8(8); break;
                default: U8(0xE7); U16(c.Len == 0 ? 0xFFFF : c.Len * 2); Bytes(TdsSession.Collation); break;
            }
            BVar(c.Name);
        }
        foreach (var row in r.Rows)
        {
            U8(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                var c = r.Cols[i]; var v = row[i];
                if (v == null)
                {
                    if (c.Type != 's') U8(0);
                    else if (c.Len > 0) U16(0xFFFF);
                    else I64(-1);
                    continue;
                }
                switch (c.Type)
                {
                    case 'i': U8(4); I32((int)v); break;
                    case 'l': U8(8); I64(Convert.ToInt64(v)); break;
                    case 'f': U8(8); I64(BitConverter.DoubleToInt64Bits((double)v)); break;
                    case 'b': U8(1); U8((byte)((bool)v ? 1 : 0)); break;
                    case 't':
                        {
                            var t = (DateTime)v;
                            int days = (t.Date - new DateTime(1900, 1, 1)).Days;
                            long ticks = (long)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                            if (ticks >= 300L * 86400) { days++; ticks -= 300L * 86400; }
                            U8(8); I32(days); U32((uint)ticks); break;
                        }
                    case 'd':
                        {
                            var d = (decimal)v;
                            int[] bits = decimal.GetBits(d);
                            var mag = (new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0];
                            int vs = (bits[3] >> 16) & 0xFF;
                            mag = vs <= c.Scale ? mag * BigInteger.Pow(10, c.Scale - vs) : mag / BigInteger.Pow(10, vs - c.Scale);
                            int len = DecLen(c.Prec);
                            var mb = new byte[len - 1];
                            mag.TryWriteBytes(mb, out _, isUnsigned: true);
                            U8((byte)len); U8((byte)(d < 0 ? 0 : 1)); Bytes(mb); break;
                        }
                    default:
                        {
                            var b = Encoding.Unicode.GetBytes((string)v);
                            if (c.Len > 0) { U16(b.Length); Bytes(b); }
                            else { I64(b.Length); if (b.Length > 0) { I32(b.Length); Bytes(b); } I32(0); }
                            break;
                        }
                }
            }
        }
    }
}

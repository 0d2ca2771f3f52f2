// Stand-in for SQL Server, for this project's tests and local runs only (not shipped).
// Listens for TDS (what System.Data.SqlClient speaks) and runs every statement on PostgreSQL.
//   SqlServer [--port N] [--pg "Host=127.0.0.1;Port=5432"]                 serve (env XEMGIO_SQL_PORT, XEMGIO_PG)
//   SqlServer run <catalog> <file.sql> --user U --password P [--pg ...]   load a T-SQL file (batches split on GO lines)
//   SqlServer translate "<T-SQL>"                                          print the PostgreSQL text
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

static class Program
{
    static int Main(string[] argv)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        AppContext.SetSwitch("Npgsql.EnableSqlRewriting", false);   // statements go to PostgreSQL as written
        var pos = new List<string>();
        var opt = new Dictionary<string, string>();
        for (int i = 0; i < argv.Length; i++)
        {
            if (argv[i].StartsWith("--") && i + 1 < argv.Length) opt[argv[i][2..]] = argv[++i];
            else pos.Add(argv[i]);
        }
        string pgBase = opt.GetValueOrDefault("pg") ?? Environment.GetEnvironmentVariable("XEMGIO_PG") ?? "Host=127.0.0.1;Port=5432";
        if (pos.Count == 3 && pos[0] == "run") return Load(pgBase, pos[1], pos[2], opt.GetValueOrDefault("user") ?? "sa", opt.GetValueOrDefault("password") ?? "");
        if (pos.Count == 2 && pos[0] == "translate")   // show the PostgreSQL text of a T-SQL batch
        {
            try { foreach (var st in Rewriter.Translate(pos[1], null)) Console.WriteLine((st.Silent ? "(silent) " : "") + st.Sql); return 0; }
            catch (TsqlError e) { Console.Error.WriteLine(e.Message); return 1; }
        }
        if (pos.Count > 0) { Console.Error.WriteLine("usage: SqlServer [--port N] [--pg CONN] | SqlServer run <catalog> <file.sql> --user U --password P [--pg CONN]"); return 2; }
        int port = int.Parse(opt.GetValueOrDefault("port") ?? Environment.GetEnvironmentVariable("XEMGIO_SQL_PORT") ?? "1433");
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", PostgreSQL at " + pgBase);
        while (true)
        {
            var c = l.AcceptTcpClient();
            c.NoDelay = true;
            new Thread(() => new TdsSession(c, pgBase).Run()) { IsBackground = true }.Start();
        }
    }

    // loader: create the database if missing, install the helpers, run the file batch by batch
    static int Load(string pgBase, string catalog, string file, string user, string password)
    {
        // Database names are folded to lower case, unlike SQL Server. The spelling given is kept
        // as the database comment, which the sysdatabases rewrite reports as the name.
        string db = catalog.ToLowerInvariant();
        try
        {
            using (var c = Pg.Open(pgBase, user, password, "postgres"))
            {
                var q = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = $1", c);
                q.Parameters.Add(new NpgsqlParameter { Value = db });
                if (q.ExecuteScalar() == null)
                {
                    string name = Rewriter.QI(db);
                    try { new NpgsqlCommand("CREATE DATABASE " + name + " TEMPLATE template0 ENCODING 'UTF8' LOCALE 'C.UTF-8' LOCALE_PROVIDER icu ICU_LOCALE 'vi-VN'", c).ExecuteNonQuery(); }
                    catch (PostgresException) { new NpgsqlCommand("CREATE DATABASE " + name, c).ExecuteNonQuery(); }
                    new NpgsqlCommand("COMMENT ON DATABASE " + name + " IS " + Rewriter.Lit(catalog), c).ExecuteNonQuery();
                    Console.WriteLine("created database " + db);
                }
            }
            using var conn = Pg.Open(pgBase, user, password, db);
            Pg.EnsureHelpers(conn, true);
            // A GO line followed by a repeat count, which sqlcmd accepts, does not match this
            // pattern, so it stays inside the batch.
            var batches = Regex.Split(File.ReadAllText(file), @"^[ \t]*GO[ \t]*(?:--.*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            int line = 1, count = 0;
            foreach (var batch in batches)
            {
                int at = line;
                PgStmt cur = null;
                try
                {
                    foreach (var st in Rewriter.Translate(batch, null)) { cur = st; Pg.Run(conn, st); count++; }
                }
                catch (Exception e) when (e is TsqlError or PostgresException)
                {
                    at = e is TsqlError te ? line + te.Line - 1 : cur != null ? line + cur.Line - 1 : at;
                    Console.Error.WriteLine(file + ":" + at + ": " + (e is PostgresException p ? p.MessageText : e.Message)
                        + (cur != null ? "\n  while running (PostgreSQL): " + cur.Sql : ""));
                    // Loading stops at the first failing statement, where sqlcmd without -b
                    // reports the error and goes on with the next batch.
                    return 1;
                }
                line += batch.Count(ch => ch == '\n');
            }
            Console.WriteLine(file + ": " + count + " statements run in database " + db);
            return 0;
        }
        catch (Exception e) when (e is NpgsqlException or IOException)
        {
            Console.Error.WriteLine(file + ": " + e.Message);
            return 1;
        }
    }
}

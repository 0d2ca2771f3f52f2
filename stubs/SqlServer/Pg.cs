// Stand-in for SQL Server, for this project's tests and local runs only (not shipped).
// Pg: the PostgreSQL side: helper functions/operators in each database, running one rewritten
// statement and reading its whole result, with the column types that SQL Server would send.
using Npgsql;

sealed class Col
{
    public string Name;
    public char Type;       // i int, l bigint, d decimal, f float, b bit, t datetime, s nvarchar (Len chars, 0 = MAX)
    public int Len;
    public byte Prec, Scale;
}

sealed class Result
{
    public Col[] Cols;      // null: the statement returns no rows
    public List<object[]> Rows = new();
    public int Affected = -1;
}

static class Pg
{
    /// <summary>
    /// The two-argument object_id ignores its type argument and drops the schema part of the name,
    /// unlike SQL Server's OBJECT_ID, which gives NULL for an object of another type. xg_tochar
    /// formats an unlisted style like the default one, where SQL Server's CONVERT rejects an
    /// invalid style with an error.
    /// </summary>
    static readonly string[] HelperSql =
    {
        "CREATE OR REPLACE FUNCTION quotename(s text) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS $$SELECT '[' || replace(s, ']', ']]') || ']'$$",
        @"CREATE OR REPLACE FUNCTION object_id(n text) RETURNS int LANGUAGE sql STABLE STRICT AS $$
            SELECT c.oid::int FROM pg_class c JOIN pg_namespace s ON s.oid = c.relnamespace
            WHERE c.relname = lower(regexp_replace(replace(replace(replace(n, '[', ''), ']', ''), '""', ''), '^.*\.', ''))
              AND c.relkind IN ('r', 'v', 'm', 'p', 'f') AND s.nspname NOT IN ('pg_catalog', 'information_schema')
            ORDER BY s.nspname = 'public' DESC LIMIT 1$$",
        "CREATE OR REPLACE FUNCTION object_id(n text, t text) RETURNS int LANGUAGE sql STABLE AS $$SELECT object_id(n)$$",
        @"CREATE OR REPLACE FUNCTION object_schema_name(i int) RETURNS text LANGUAGE sql STABLE STRICT AS $$
            SELECT CASE s.nspname WHEN 'public' THEN 'dbo' ELSE s.nspname::text END FROM pg_class c JOIN pg_namespace s ON s.oid = c.relnamespace WHERE c.oid = i::oid$$",
        "CREATE OR REPLACE FUNCTION object_name(i int) RETURNS text LANGUAGE sql STABLE STRICT AS $$SELECT relname::text FROM pg_class WHERE oid = i::oid$$",
        @"CREATE OR REPLACE FUNCTION xg_tochar(v timestamp, style int) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS $$
            SELECT to_char(v, CASE style WHEN 23 THEN 'YYYY-MM-DD' WHEN 24 THEN 'HH24:MI:SS' WHEN 108 THEN 'HH24:MI:SS' WHEN 8 THEN 'HH24:MI:SS'
              WHEN 103 THEN 'DD/MM/YYYY' WHEN 3 THEN 'DD/MM/YY' WHEN 101 THEN 'MM/DD/YYYY' WHEN 112 THEN 'YYYYMMDD' WHEN 111 THEN 'YYYY/MM/DD'
              WHEN 20 THEN 'YYYY-MM-DD HH24:MI:SS' WHEN 120 THEN 'YYYY-MM-DD HH24:MI:SS'
              WHEN 21 THEN 'YYYY-MM-DD HH24:MI:SS.MS' WHEN 121 THEN 'YYYY-MM-DD HH24:MI:SS.MS' WHEN 126 THEN 'YYYY-MM-DD""T""HH24:MI:SS.MS'
              ELSE 'Mon DD YYYY HH12:MIAM' END)$$",
        "CREATE OR REPLACE FUNCTION xg_tochar(v timestamptz, style int) RETURNS text LANGUAGE sql STABLE STRICT AS $$SELECT xg_tochar(v::timestamp, style)$$",
        "CREATE OR REPLACE FUNCTION xg_tochar(v date, style int) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS $$SELECT xg_tochar(v::timestamp, style)$$",
        "CREATE OR REPLACE FUNCTION xg_tochar(v time, style int) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS $$SELECT xg_tochar('1900-01-01'::date + v, style)$$",
        "CREATE OR REPLACE FUNCTION xg_tochar(v text, style int) RETURNS text LANGUAGE sql IMMUTABLE AS $$SELECT v$$",
        "CREATE OR REPLACE FUNCTION xg_tochar(v numeric, style int) RETURNS text LANGUAGE sql IMMUTABLE AS $$SELECT v::text$$",
        "CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT localtimestamp(3)$$",
        @"CREATE OR REPLACE FUNCTION xg_fix_identity(t text) RETURNS void LANGUAGE plpgsql AS $$
            DECLARE r record; m bigint;
            BEGIN
              FOR r IN SELECT attname FROM pg_attribute WHERE attrelid = to_regclass(t) AND attidentity <> '' LOOP
                EXECUTE format('SELECT max(%I) FROM %s', r.attname, t) INTO m;
                IF m IS NOT NULL THEN PERFORM setval(pg_get_serial_sequence(t, r.attname), m); END IF;
              END LOOP;
            END$$",
        @"DO $$BEGIN
            IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
              CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = pg_catalog.textcat);
            END IF;
          END$$",
    };

    static readonly HashSet<string> Installed = new();

    // helper functions and the text + text operator, once per database per process
    public static void EnsureHelpers(NpgsqlConnection c, bool force = false)
    {
        lock (Installed)
        {
            if (!force && Installed.Contains(c.Database)) return;
            try { foreach (var s in HelperSql) new NpgsqlCommand(s, c).ExecuteNonQuery(); }
            catch (PostgresException) when (!force) { }   // e.g. no right to create in "postgres"
            Installed.Add(c.Database);
        }
    }

    public static NpgsqlConnection Open(string pgBase, string user, string password, string db)
    {
        var b = new NpgsqlConnectionStringBuilder(pgBase) { Username = user, Password = password, Database = db, Pooling = false };
        var c = new NpgsqlConnection(b.ConnectionString);
        c.Open();
        return c;
    }

    public static Result Run(NpgsqlConnection c, PgStmt st)
    {
        var res = new Result();
        using var cmd = new NpgsqlCommand(st.Sql, c) { CommandTimeout = 0 };
        using var r = cmd.ExecuteReader();
        if (r.FieldCount == 0) { res.Affected = r.RecordsAffected; return res; }
        var schema = r.GetColumnSchema();
        res.Cols = new Col[r.FieldCount];
        for (int i = 0; i < r.FieldCount; i++)
        {
            string n = r.GetName(i);
            n = n == "?column?" ? "" : st.Names != null && st.Names.TryGetValue(n, out var orig) ? orig : n;
            var ft = r.GetFieldType(i);
            var col = res.Cols[i] = new Col { Name = n };
            // PostgreSQL smallint results are reported as int, whereas SQL Server reports a
            // smallint column as smallint.
            if (ft == typeof(int) || ft == typeof(short)) col.Type = 'i';
            else if (ft == typeof(long)) col.Type = 'l';
            else if (ft == typeof(decimal)) { col.Type = 'd'; col.Prec = (byte)(schema[i].NumericPrecision ?? 0); col.Scale = (byte)(schema[i].NumericScale ?? 0); }
            else if (ft == typeof(double) || ft == typeof(float)) col.Type = 'f';
            else if (ft == typeof(bool)) col.Type = 'b';
            else if (ft == typeof(DateTime) || ft == typeof(DateOnly)) col.Type = 't';
            else { col.Type = 's'; col.Len = ft == typeof(string) && schema[i].ColumnSize is int z and > 0 and <= 4000 ? z : 0; }
        }
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                object v = r.IsDBNull(i) ? null : r.GetValue(i);
                var col = res.Cols[i];
                if (v == null) { }
                else if (col.Type == 'i') v = Convert.ToInt32(v);
                else if (col.Type == 'f') v = Convert.ToDouble(v);
                else if (v is DateOnly dd) v = dd.ToDateTime(TimeOnly.MinValue);
                else if (col.Type == 's' && v is not string) v = v is TimeSpan ts ? ts.ToString(@"hh\:mm\:ss") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                if (col.Type == 'd' && v != null && col.Prec == 0) col.Scale = Math.Max(col.Scale, (byte)((decimal.GetBits((decimal)v)[3] >> 16) & 0xFF));
                row[i] = v;
            }
            res.Rows.Add(row);
        }
        // A decimal without a declared precision is reported as 38, with the largest scale seen in
        // the rows, where SQL Server reports the declared precision and scale.
        foreach (var col in res.Cols) if (col.Type == 'd' && col.Prec == 0) col.Prec = 38;
        res.Affected = res.Rows.Count;
        return res;
    }

    // SQL Server error number for a PostgreSQL SQLSTATE (the text stays PostgreSQL's)
    public static int Number(string state) => state switch
    {
        "42P01" => 208, "42703" => 207, "42601" => 102, "23505" => 2627, "42P07" => 2714, "23502" => 515,
        "22007" or "22008" => 241, "22P02" => 245, "42883" => 195, "3D000" => 4060, "28P01" or "28000" => 18456,
        _ => 50000,
    };
}

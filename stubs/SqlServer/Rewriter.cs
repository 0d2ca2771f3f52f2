// Stand-in for SQL Server, for this project's tests and local runs only (not shipped).
// Rewriter: turns the Token-SQL that the program sends (and the project's Token-SQL files) into
// PostgreSQL, one statement at a time, at the level of tokens. Only what the program uses.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

sealed class TsqlError : Exception
{
    public int Number, Line;
    public TsqlError(int number, string message, int line = 1) : base(message) { Number = number; Line = line; }
}

sealed class PgStmt
{
    public string Sql;                          // PostgreSQL text
    public bool Silent;                         // run it, send nothing back
    public int Line;                            // line of the statement in its batch
    public int Cmd;                             // TDS CurCmd: 0xC1 select, 0xC3 insert, 0xC4 delete, 0xC5 update
    public Dictionary<string, string> Names;    // lower-case name -> spelling in the statement
}

static class Rewriter
{
    enum TokenKind { Id, Str, Num, Kw, Op, P }
    sealed class Token { public TokenKind Kind; public string Text; public Token(TokenKind kind, string text) { Kind = kind; Text = text; } }

    static readonly string[] TypeNames = { "int", "integer", "bigint", "smallint", "tinyint", "bit", "decimal", "numeric",
        "float", "real", "money", "smallmoney", "datetime", "datetime2", "smalldatetime", "date", "time", "datetimeoffset",
        "char", "nchar", "varchar", "nvarchar", "text", "ntext", "sysname", "uniqueidentifier", "varbinary", "binary", "image", "xml" };

    public static List<PgStmt> Translate(string tsql, IDictionary<string, object> args)
    {
        var parser = new TSql160Parser(true);
        var script = parser.Parse(new StringReader(tsql), out var errors) as TSqlScript;
        if (errors.Count > 0) throw new TsqlError(102, errors[0].Message, errors[0].Line);
        var list = new List<PgStmt>();
        foreach (var batch in script.Batches)
            foreach (var st in batch.Statements)
            {
                PgStmt p;
                try
                {
                    var toks = Lex(st, args, out var names);
                    if (toks.Count == 0 || (p = One(toks)) == null) continue;
                    p.Names = names;
                    p.Line = st.StartLine;
                }
                catch (TsqlError e) { e.Line = st.StartLine; throw; }
                list.Add(p);
            }
        return list;
    }

    static List<Token> Lex(TSqlStatement st, IDictionary<string, object> args, out Dictionary<string, string> names)
    {
        var r = new List<Token>();
        names = new Dictionary<string, string>();
        var aliases = new List<string>();
        for (int i = st.FirstTokenIndex; i <= st.LastTokenIndex; i++)
        {
            var tk = st.ScriptTokenStream[i];
            string x = tk.Text;
            switch (tk.TokenType)
            {
                case TSqlTokenType.WhiteSpace: case TSqlTokenType.SingleLineComment: case TSqlTokenType.MultilineComment:
                case TSqlTokenType.Semicolon: case TSqlTokenType.EndOfFile:
                    continue;
                case TSqlTokenType.Identifier:
                    r.Add(x.ToUpperInvariant() is "CAST" or "TEXTIMAGE_ON" ? new Token(TokenKind.Kw, x.ToUpperInvariant()) : new Token(TokenKind.Id, x)); break;
                case TSqlTokenType.QuotedIdentifier:
                    r.Add(new Token(TokenKind.Id, x[0] == '[' ? x[1..^1].Replace("]]", "]") : x[1..^1].Replace("\"\"", "\""))); break;
                case TSqlTokenType.AsciiStringLiteral: r.Add(new Token(TokenKind.Str, x[1..^1].Replace("''", "'"))); break;
                case TSqlTokenType.UnicodeStringLiteral: r.Add(new Token(TokenKind.Str, x[2..^1].Replace("''", "'"))); break;
                case TSqlTokenType.Integer: case TSqlTokenType.Numeric: case TSqlTokenType.Real: case TSqlTokenType.Money:
                    r.Add(new Token(TokenKind.Num, x)); break;
                case TSqlTokenType.Variable: r.Add(Arg(x, args)); break;
                case TSqlTokenType.LessThan: case TSqlTokenType.GreaterThan: case TSqlTokenType.EqualsSign: case TSqlTokenType.Bang:
                    if (r.Count > 0 && r[^1].Kind == TokenKind.Op) r[^1].Text += x; else r.Add(new Token(TokenKind.Op, x));
                    break;
                default:
                    r.Add(char.IsLetter(x[0]) || x[0] == '_' ? new Token(TokenKind.Kw, x.ToUpperInvariant()) : new Token(TokenKind.P, x)); break;
            }
            if (r[^1].Kind == TokenKind.Id) names.TryAdd(r[^1].Text.ToLowerInvariant(), r[^1].Text);
            // aliases: "AS name", "expr name", "'' 'name'", "''name"
            if (r.Count > 1 && (r[^1].Kind == TokenKind.Id || r[^1].Kind == TokenKind.Str) && (r[^2].Text == "AS" && r[^2].Kind == TokenKind.Kw || r[^2].Kind == TokenKind.Str))
                aliases.Add(r[^1].Text);
        }
        foreach (var a in aliases) names[a.ToLowerInvariant()] = a;
        foreach (var t in r) if (t.Kind == TokenKind.Op && t.Text == "!=") t.Text = "<>";
        return r;
    }

    static Token Arg(string name, IDictionary<string, object> args)
    {
        if (args == null || !args.TryGetValue(name, out var v))
            throw new TsqlError(137, "Must declare the scalar variable \"" + name + "\".");
        switch (v)
        {
            case null: case DBNull: return new Token(TokenKind.Kw, "NULL");
            case string s: return new Token(TokenKind.Str, s);
            case bool b: return new Token(TokenKind.Num, b ? "1" : "0");
            case DateTime d: return new Token(TokenKind.Kw, "TIMESTAMP " + Lit(d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));
            case byte[] bs: return new Token(TokenKind.Str, "\\x" + Convert.ToHexString(bs));
            case IFormattable f when v is not Guid: return new Token(TokenKind.Num, f.ToString(null, CultureInfo.InvariantCulture));
            default: return new Token(TokenKind.Str, v.ToString());
        }
    }

    static PgStmt One(List<Token> t)
    {
        string first = t[0].Kind == TokenKind.Kw ? t[0].Text : "";
        string second = t.Count > 1 ? t[1].Text.ToUpperInvariant() : "";
        if (first == "SET" && second == "IDENTITY_INSERT")
        {
            // explicit values go into identity columns anyway (GENERATED BY DEFAULT); at OFF the
            // sequence is moved past the largest value, as SQL Server does.
            if (t[^1].Text != "OFF") return null;
            int i = 2;
            if (t[i].Kind == TokenKind.Id && t[i].Text.ToLowerInvariant() == "dbo" && t[i + 1].Text == ".") i += 2;
            return new PgStmt { Sql = "SELECT xg_fix_identity(" + Lit(QI(t[i].Text)) + ")", Silent = true };
        }
        // These statements are dropped. USE does not change the database the connection works in,
        // and PRINT sends no message back, unlike SQL Server.
        if (first is "SET" or "USE" or "PRINT" or "DBCC" or "GO" || (first is "CREATE" or "ALTER") && second == "DATABASE")
            return null;
        var e = new Emitter { t = t, kind = first == "WITH" ? "SELECT" : first };
        string sql = e.Run(0, t.Count);
        int cmd = e.kind switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        return new PgStmt { Sql = sql, Cmd = cmd };
    }

    internal static string QI(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
    internal static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    sealed class Emitter
    {
        public List<Token> t;
        public string kind;

        bool Is(int i, string s) => i >= 0 && i < t.Count && t[i].Kind != TokenKind.Str && t[i].Kind != TokenKind.Id && t[i].Text == s;
        bool IsId(int i, string lower) => i >= 0 && i < t.Count && t[i].Kind == TokenKind.Id && t[i].Text.ToLowerInvariant() == lower;

        int Match(int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (Is(i, "(")) d++;
                else if (Is(i, ")") && --d == 0) return i;
            }
            throw new TsqlError(102, "Incorrect syntax: unbalanced parentheses.");
        }

        // splits (a, b) = the tokens strictly inside a parenthesis at top level commas
        List<(int, int)> Args(int open, int close)
        {
            var r = new List<(int, int)>();
            int d = 0, s = open + 1;
            for (int i = open + 1; i < close; i++)
            {
                if (Is(i, "(")) d++;
                else if (Is(i, ")")) d--;
                else if (d == 0 && Is(i, ",")) { r.Add((s, i)); s = i + 1; }
            }
            r.Add((s, close));
            return r;
        }

        // Token-SQL type at i (name plus optional (n) / (p,s) / (MAX)) -> PostgreSQL type; end = index after it
        string MapType(int i, out int end)
        {
            string n = t[i].Text.ToLowerInvariant();
            end = i + 1;
            var a = new List<string>();
            if (Is(end, "("))
            {
                int c = Match(end);
                for (int j = end + 1; j < c; j++) if (!Is(j, ",")) a.Add(t[j].Text.ToLowerInvariant());
                end = c + 1;
            }
            bool max = a.Count > 0 && a[0] == "max";
            switch (n)
            {
                case "int": case "integer": return "integer";
                case "bigint": return "bigint";
                // tinyint becomes smallint, which accepts negative values and values above 255
                // that SQL Server's tinyint rejects.
                case "smallint": case "tinyint": return "smallint";
                case "bit": return "boolean";
                case "decimal": case "numeric": return "numeric" + (a.Count > 0 ? "(" + string.Join(",", a) + ")" : "(18,0)");
                case "float": return "double precision";
                case "real": return "real";
                case "money": case "smallmoney": return "numeric(19,4)";
                // smalldatetime is stored as a plain timestamp, without the rounding to the minute
                // that SQL Server applies.
                case "datetime": case "datetime2": case "smalldatetime": return "timestamp";
                case "date": return "date";
                case "time": return "time";
                case "datetimeoffset": return "timestamptz";
                case "char": case "nchar": return max || a.Count == 0 ? "text" : "char(" + a[0] + ")";
                // Outside CREATE, a varchar or nvarchar without a length becomes text, where SQL
                // Server's CAST and CONVERT default to 30 characters. In CREATE it becomes
                // varchar(1), as in SQL Server.
                case "varchar": case "nvarchar": case "sysname": return max || a.Count == 0 ? (kind == "CREATE" && !max ? "varchar(1)" : "text") : "varchar(" + a[0] + ")";
                case "text": case "ntext": case "xml": return "text";
                case "uniqueidentifier": return "uuid";
                case "varbinary": case "binary": case "image": return "bytea";
            }
            return n;
        }

        public string Run(int a, int b)
        {
            var o = new StringBuilder();
            void Add(string s)
            {
                if (o.Length > 0 && o[^1] != '.' && o[^1] != '(' && s != "." && s != ")" && s != ",") o.Append(' ');
                o.Append(s);
            }
            var limit = new string[256];
            var inOrder = new bool[256];
            var desc = new bool[256];
            int d = 0, valuesDepth = -1, defaultDepth = -1;
            bool assign = false, ddl = kind is "CREATE" or "ALTER";
            void EndItem(int x) { if (inOrder[x]) Add(desc[x] ? "NULLS LAST" : "NULLS FIRST"); desc[x] = false; }
            void Close(int x) { EndItem(x); inOrder[x] = false; if (limit[x] != null) { Add("LIMIT " + limit[x]); limit[x] = null; } }

            for (int i = a; i < b; i++)
            {
                var x = t[i];
                string u = x.Text;
                if (x.Kind == TokenKind.P)
                {
                    if (u == "(") { d++; Add("("); continue; }
                    if (u == ")") { Close(d); d--; if (defaultDepth > d) defaultDepth = -1; Add(")"); continue; }
                    if (u == ",")
                    {
                        if (inOrder[d]) EndItem(d);
                        if (defaultDepth >= d) defaultDepth = -1;
                        Add(","); continue;
                    }
                    Add(u); continue;
                }
                if (x.Kind == TokenKind.Op) { Add(u); continue; }
                if (x.Kind == TokenKind.Str)
                {
                    // = and <> ignore trailing spaces in SQL Server: trim the literal being compared
                    string v = i > a && t[i - 1].Kind == TokenKind.Op && !assign ? u.TrimEnd(' ') : u;
                    Add(Lit(v));
                    if (i + 1 < b && (t[i + 1].Kind == TokenKind.Str || t[i + 1].Kind == TokenKind.Id && !Is(i + 2, "(") && !Is(i + 2, ".")))
                    { Add("AS " + QI(t[i + 1].Text)); i++; }
                    continue;
                }
                if (x.Kind == TokenKind.Num)
                {
                    // a bare number compared with / assigned to / inserted into a column goes as an
                    // untyped literal, so that PostgreSQL converts it to the column's type (bit -> boolean)
                    bool arith(int j) => Is(j, "+") || Is(j, "-") || Is(j, "*") || Is(j, "/") || Is(j, "%");
                    bool q = i > a && (t[i - 1].Kind == TokenKind.Op || Is(i - 1, "DEFAULT")) && !arith(i + 1);
                    q |= valuesDepth >= 0 && d == valuesDepth + 1 && (Is(i - 1, "(") || Is(i - 1, ",")) && (Is(i + 1, ")") || Is(i + 1, ","));
                    q |= defaultDepth >= 0 && Is(i - 1, "(") && Is(i + 1, ")");
                    Add(q ? Lit(u) : u);
                    continue;
                }
                if (x.Kind == TokenKind.Id)
                {
                    string l = u.ToLowerInvariant();
                    if (l == "dbo" && Is(i + 1, ".")) { i++; continue; }
                    if (l is "master" or "sys" or "sysdatabases")
                    {
                        int j = i; var sb = new StringBuilder(l);
                        while (j + 2 < b && Is(j + 1, ".") && (t[j + 2].Kind == TokenKind.Id || Is(j + 2, "."))) { j++; if (t[j + 1].Kind == TokenKind.Id) { j++; sb.Append('.').Append(t[j].Text.ToLowerInvariant()); } }
                        string full = sb.ToString();
                        if (full.EndsWith("sysdatabases") || full.EndsWith("sys.databases"))
                        {
                            // This rewrite of sysdatabases exposes only the name and database_id
                            // columns, while SQL Server's view has many more.
                            Add("(SELECT CASE WHEN lower(shobj_description(oid, 'pg_database')) = datname THEN shobj_description(oid, 'pg_database') ELSE datname::text END AS name, oid::int AS database_id FROM pg_database WHERE NOT datistemplate)");
                            if (j + 1 >= b || t[j + 1].Kind != TokenKind.Id && !Is(j + 1, "AS")) Add("AS sysdatabases");
                            i = j; continue;
                        }
                    }
                    if (ddl && i > 0 && t[i - 1].Kind == TokenKind.Id && Array.IndexOf(TypeNames, l) >= 0)
                    { Add(MapType(i, out int end)); i = end - 1; continue; }
                    if (Is(i + 1, "(") && !(Is(i - 1, ".") || Is(i - 1, "INTO") || Is(i - 1, "TABLE") || Is(i - 1, "REFERENCES") || Is(i - 1, "ON") || Is(i - 1, "INSERT")))
                    {
                        // len becomes length, which on text values counts trailing spaces that SQL
                        // Server's LEN leaves out.
                        Add(l switch { "isnull" => "coalesce", "len" => "length", "replicate" => "repeat", "newid" => "gen_random_uuid", "sysdatetime" => "getdate", _ => l });
                        continue;
                    }
                    Add(QI(u));
                    continue;
                }
                // keywords
                switch (u)
                {
                    case "ORDER" when Is(i + 1, "BY"): Add("ORDER BY"); i++; inOrder[d] = true; desc[d] = false; continue;
                    case "ASC": if (ddl) continue; break;
                    case "DESC": if (ddl) continue; if (inOrder[d]) desc[d] = true; break;
                    // Matching is always case-insensitive here, whatever the column's collation,
                    // while in SQL Server the collation decides.
                    case "LIKE": Add("ILIKE"); continue;
                    case "TOP":
                        if (Is(i + 1, "(")) { int c = Match(i + 1); limit[d] = Run(i + 2, c); i = c; }
                        else { limit[d] = t[i + 1].Text; i++; }
                        // TOP n PERCENT still limits to n rows. WITH TIES is dropped, so rows tied
                        // with the last one are not added, unlike SQL Server.
                        if (Is(i + 1, "PERCENT")) i++;
                        if (Is(i + 1, "WITH") && Is(i + 2, "TIES")) i += 2;
                        continue;
                    case "CONVERT" when Is(i + 1, "("): { int c = Match(i + 1); Add(Convert(i + 1, c)); i = c; continue; }
                    case "CAST" when Is(i + 1, "("):
                        {
                            int c = Match(i + 1), asAt = -1, dd = 0;
                            for (int j = i + 2; j < c; j++) { if (Is(j, "(")) dd++; else if (Is(j, ")")) dd--; else if (dd == 0 && Is(j, "AS")) asAt = j; }
                            if (asAt < 0) break;
                            Add("CAST(" + Run(i + 2, asAt) + " AS " + MapType(asAt + 1, out _) + ")"); i = c; continue;
                        }
                    case "IDENTITY" when ddl:
                        {
                            string s = "GENERATED BY DEFAULT AS IDENTITY";
                            if (Is(i + 1, "(")) { int c = Match(i + 1); var g = Args(i + 1, c); if (g.Count == 2) s += " (START WITH " + Run(g[0].Item1, g[0].Item2) + " INCREMENT BY " + Run(g[1].Item1, g[1].Item2) + ")"; i = c; }
                            Add(s); continue;
                        }
                    case "CLUSTERED": case "NONCLUSTERED": if (ddl) continue; break;
                    case "WITH" when ddl && Is(i + 1, "("): i = Match(i + 1); continue;
                    // The collation name after COLLATE is skipped, so comparisons follow
                    // PostgreSQL's collation for the column, not the one named.
                    case "COLLATE": i++; continue;
                    case "TEXTIMAGE_ON": i++; continue;
                    case "ON" when ddl && (IsId(i + 1, "primary") || Is(i + 1, "PRIMARY")): i++; continue;
                    case "AS" when i + 1 < b && t[i + 1].Kind == TokenKind.Str: Add("AS " + QI(t[i + 1].Text)); i++; continue;
                    case "SET": if (kind == "UPDATE" && d == 0) assign = true; break;
                    case "WHERE": case "FROM": if (d == 0) assign = false; break;
                    case "VALUES": valuesDepth = d; break;
                    case "DEFAULT": if (ddl) defaultDepth = d; break;
                    case "INSERT": if (!Is(i + 1, "INTO")) { Add("INSERT INTO"); continue; } break;
                    case "DELETE": if (!Is(i + 1, "FROM")) { Add("DELETE FROM"); continue; } break;
                    case "NOT": case "NULL": case "CONSTRAINT": case "PRIMARY": case "REFERENCES": if (defaultDepth == d) defaultDepth = -1; break;
                    case "OFFSET": case "FOR": case "OPTION": case "UNION": case "EXCEPT": case "INTERSECT":
                        if (inOrder[d]) { EndItem(d); inOrder[d] = false; }
                        break;
                }
                Add(u);
            }
            Close(d);
            return o.ToString();
        }

        // CONVERT(type, expr [, style]) between the parentheses at open..close
        string Convert(int open, int close)
        {
            var g = Args(open, close);
            if (g.Count < 2) throw new TsqlError(102, "Incorrect syntax near 'CONVERT'.");
            string ty = t[g[0].Item1].Text.ToLowerInvariant();
            string type = MapType(g[0].Item1, out _);
            string expr = Run(g[1].Item1, g[1].Item2);
            string style = g.Count > 2 ? Run(g[2].Item1, g[2].Item2).Trim('\'') : null;
            if (ty is "varchar" or "nvarchar" or "char" or "nchar")
            {
                if (style == null) return "CAST(" + expr + " AS " + type + ")";
                string s = "xg_tochar(" + expr + ", " + style + ")";
                return type.StartsWith("varchar(") || type.StartsWith("char(") ? "CAST(" + s + " AS " + type + ")" : s;
            }
            // Style 3, which SQL Server reads with a two-digit year, uses the same four-digit
            // pattern as 103.
            if (type == "timestamp" && style is "103" or "3")
                return "to_timestamp(" + expr + ", 'DD/MM/YYYY HH24:MI:SS')::timestamp";
            if (type == "timestamp" && style is "101" or "1")
                return "to_timestamp(" + expr + ", 'MM/DD/YYYY HH24:MI:SS')::timestamp";
            // Any other style, such as 112, is dropped here and the value goes to a plain CAST,
            // where SQL Server would read the text by that style.
            return "CAST(" + expr + " AS " + type + ")";
        }
    }
}

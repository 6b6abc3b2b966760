// Part of the SQL Server stand-in (see Program.cs).
// Runs statements on SQLite: rewrites T-SQL names and literals, answers the catalog views
// from SQLite's own catalog, copies tables across databases, and reads the results back.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs T-SQL statements on SQLite. RunSql turns each token into SQLite text, then Additions
    /// rewrites binary '+' as TSQL_ADD. It also materialises sys views and tables of other
    /// databases as temp tables, and these are dropped when the statement ends. The Functions
    /// callbacks read FunctionCatalog and report into FunctionError, two fields RunSql sets only
    /// for one statement and clears afterwards. Read maps each result column to a TDS type through
    /// SqlTypes, and Translate maps SQLite errors to SQL Server error numbers.
    /// </summary>
    sealed class ResultSet
    {
        public List<string> Names;   // null for a statement without a result set
        public List<ColType> Types;
        public List<object[]> Rows;
        public long Affected;
    }

    sealed partial class Session
    {
        internal Catalog FunctionCatalog; // what OBJECT_ID and OBJECT_NAME look in
        internal SqlError FunctionError;  // an error raised inside a function SQLite called
        internal string Version => store.Version;

        ResultSet RunSql(List<Tok> toks, Scope sc)
        {
            var c = Conn();
            var temps = new List<string>();
            var catalogs = new Dictionary<string, Catalog>(StringComparer.OrdinalIgnoreCase);
            var binds = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var frags = new List<KeyValuePair<Tok, string>>(); // each token, or dotted name, with its SQLite text
            try
            {
                if (toks.Any(k => k.Is("OBJECT_ID") || k.Is("OBJECT_NAME"))) FunctionCatalog = CatalogOf(Db, c, catalogs);
                for (int i = 0; i < toks.Count; i++)
                {
                    var k = toks[i];
                    string text = k.Text;
                    if (k.Kind == TK.Str) text = "'" + k.Text.Replace("'", "''") + "'";
                    else if (k.Kind == TK.Var && k.Text.Equals("@@ERROR", StringComparison.OrdinalIgnoreCase)) text = Err.ToString();
                    else if (k.Kind == TK.Var) binds[k.Text] = Eval(new VarRef { Name = k.Text }, sc);
                    else if (k.IsName)
                    {
                        var parts = new List<Tok> { k };
                        while (i + 2 < toks.Count && toks[i + 1].IsSym(".") && toks[i + 2].IsName) { parts.Add(toks[i + 2]); i += 2; }
                        text = ResolveName(parts, c, catalogs, temps);
                    }
                    frags.Add(new KeyValuePair<Tok, string>(k, text));
                }
                int at = 0;
                string sql = Additions(frags, ref at);
                using (var cmd = new SQLiteCommand(sql, c))
                {
                    foreach (var kv in binds) cmd.Parameters.AddWithValue(kv.Key, ToSqlite(kv.Value));
                    ResultSet rs;
                    using (var r = cmd.ExecuteReader()) rs = Read(r);
                    if (FunctionError != null) throw FunctionError;
                    return rs;
                }
            }
            catch (SQLiteException e)
            {
                var inner = FunctionError;
                throw inner ?? Translate(e);
            }
            finally
            {
                FunctionCatalog = null;
                FunctionError = null;
                foreach (var t in temps) Execute(c, "DROP TABLE IF EXISTS temp." + Quote(t));
            }
        }

        static readonly HashSet<string> Boundaries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "CROSS",
            "ORDER", "GROUP", "BY", "HAVING", "CASE", "WHEN", "THEN", "ELSE", "END", "IN", "IS", "LIKE", "BETWEEN", "SET",
            "VALUES", "INTO", "UNION", "ALL", "DISTINCT", "ASC", "DESC", "LIMIT", "EXISTS", "INSERT", "UPDATE", "DELETE",
            "COLLATE", "ESCAPE", ",", ";", "=", "<>", "!=", "<", ">", "<=", ">=",
        };

        /// <summary>Joins the fragments up to the ')' closing this level, turning each binary '+' into
        /// TSQL_ADD(a, b) so that it adds numbers and joins strings as T-SQL does.</summary>
        static string Additions(List<KeyValuePair<Tok, string>> f, ref int i)
        {
            var result = new List<string>();
            var operands = new List<string>();
            var ops = new List<string>();
            var operand = new List<string>();
            bool afterOperator = true; // a '+' or '-' here is unary
            Action flush = () =>
            {
                if (operand.Count > 0) operands.Add(string.Join(" ", operand));
                operand.Clear();
                if (operands.Count == 0) return;
                string acc = operands[0];
                for (int k = 1; k < operands.Count; k++)
                    acc = ops[k - 1] == "+" ? "TSQL_ADD(" + acc + ", " + operands[k] + ")" : acc + " - " + operands[k];
                result.Add(acc);
                operands.Clear();
                ops.Clear();
            };
            for (; i < f.Count && !f[i].Key.IsSym(")"); i++)
            {
                var k = f[i].Key;
                if (k.IsSym("("))
                {
                    i++;
                    operand.Add("(" + Additions(f, ref i) + ")");
                    afterOperator = false;
                }
                else if ((k.IsSym("+") || k.IsSym("-")) && !afterOperator)
                {
                    operands.Add(string.Join(" ", operand));
                    operand.Clear();
                    ops.Add(k.Text);
                    afterOperator = true;
                }
                else if ((k.Kind == TK.Word || k.Kind == TK.Sym) && Boundaries.Contains(k.Text))
                {
                    flush();
                    result.Add(f[i].Value);
                    afterOperator = true;
                }
                else
                {
                    operand.Add(f[i].Value);
                    afterOperator = k.Kind == TK.Sym;
                }
            }
            flush();
            return string.Join(" ", result);
        }

        /// <summary>Maps sys.view, db.sys.view, dbo.table and db.dbo.table to what SQLite can read.</summary>
        string ResolveName(List<Tok> parts, SQLiteConnection c, Dictionary<string, Catalog> catalogs, List<string> temps)
        {
            int n = parts.Count;
            string schema = n == 2 || n == 3 ? parts[n - 2].Text : null;
            if (schema != null && (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)))
            {
                string db = n == 3 ? store.Find(parts[0].Text) : Db;
                string name = parts[n - 1].Text;
                if (db == null) throw new SqlError(208, "Invalid object name '" + string.Join(".", parts) + "'.");
                bool sys = schema.Equals("sys", StringComparison.OrdinalIgnoreCase);
                if (!sys && db.Equals(Db, StringComparison.OrdinalIgnoreCase)) return Quote(name);
                // A table of another database is read from a temporary copy that is dropped after
                // the statement, so writes through db.dbo.T change only the copy, unlike SQL
                // Server, which changes that database's table.
                string temp = db + "." + schema.ToLowerInvariant() + "." + (sys ? name.ToLowerInvariant() : name);
                if (!temps.Contains(temp))
                {
                    temps.Add(temp);
                    if (sys) CatalogView(c, CatalogOf(db, c, catalogs), name.ToLowerInvariant(), temp);
                    else using (var src = store.Open(db)) CopyTable(src, name, c, "temp", temp);
                }
                return "temp." + Quote(temp);
            }
            return string.Join(".", parts.Select(p => p.Kind == TK.Ident ? Quote(p.Text) : p.Text));
        }

        Catalog CatalogOf(string db, SQLiteConnection c, Dictionary<string, Catalog> cache)
        {
            Catalog cat;
            if (cache.TryGetValue(db, out cat)) return cat;
            if (db.Equals(Db, StringComparison.OrdinalIgnoreCase)) cat = Catalog.Load(c, db);
            else using (var other = store.Open(db)) cat = Catalog.Load(other, db);
            return cache[db] = cat;
        }

        static readonly Dictionary<string, string> ViewColumns = new Dictionary<string, string>
        {
            ["databases"] = "name nvarchar(128) COLLATE NOCASE, database_id int",
            ["objects"] = "object_id int, name nvarchar(128) COLLATE NOCASE, schema_id int, type nvarchar(2) COLLATE NOCASE",
            ["tables"] = "object_id int, name nvarchar(128) COLLATE NOCASE, schema_id int, type nvarchar(2) COLLATE NOCASE",
            ["columns"] = "object_id int, column_id int, name nvarchar(128) COLLATE NOCASE, system_type_id int, user_type_id int, max_length smallint, is_nullable bit",
            ["key_constraints"] = "object_id int, name nvarchar(128) COLLATE NOCASE, parent_object_id int, type nvarchar(2) COLLATE NOCASE, unique_index_id int",
            ["index_columns"] = "object_id int, index_id int, index_column_id int, column_id int, key_ordinal tinyint",
        };

        /// <summary>Fills a temporary table with the rows of one catalog view.</summary>
        void CatalogView(SQLiteConnection c, Catalog cat, string view, string temp)
        {
            string columns;
            if (!ViewColumns.TryGetValue(view, out columns)) throw new SqlError(208, "Invalid object name 'sys." + view + "'.");
            Execute(c, "CREATE TEMP TABLE " + Quote(temp) + " (" + columns + ")");
            var rows = new List<object[]>();
            switch (view)
            {
                case "databases":
                    var names = store.Names();
                    // Only stored databases are listed: the first gets database_id 1 and the rest
                    // get 5 upward. SQL Server also lists tempdb, model and msdb with ids 2 to 4.
                    for (int i = 0; i < names.Count; i++) rows.Add(new object[] { names[i], i == 0 ? 1 : i + 4 });
                    break;
                case "objects":
                    // Only tables and procedures appear, always with schema_id 1. SQL Server also
                    // lists primary key constraints and other objects here.
                    foreach (var t in cat.Tables) rows.Add(new object[] { t.Id, t.Name, 1, "U" });
                    foreach (var p in cat.Procedures) rows.Add(new object[] { Catalog.IdOf(p), p, 1, "P" });
                    break;
                case "tables":
                    foreach (var t in cat.Tables) rows.Add(new object[] { t.Id, t.Name, 1, "U" });
                    break;
                case "columns":
                    foreach (var t in cat.Tables)
                        for (int i = 0; i < t.Columns.Count; i++)
                        {
                            var col = t.Columns[i];
                            var ty = SqlTypes.Of(col.Type);
                            rows.Add(new object[] { t.Id, i + 1, col.Name, ty.Id, ty.Id, ty.MaxLength, col.NotNull ? 0 : 1 });
                        }
                    break;
                case "key_constraints":
                    // Only primary keys appear, named "PK_" plus the table name. SQL Server also
                    // lists UNIQUE constraints and gives an unnamed primary key a generated name
                    // with a suffix.
                    foreach (var t in cat.Tables.Where(x => x.Columns.Any(k => k.Pk > 0)))
                        rows.Add(new object[] { Catalog.IdOf("PK_" + t.Name), "PK_" + t.Name, t.Id, "PK", 1 });
                    break;
                case "index_columns":
                    foreach (var t in cat.Tables)
                        for (int i = 0; i < t.Columns.Count; i++)
                            if (t.Columns[i].Pk > 0) rows.Add(new object[] { t.Id, 1, t.Columns[i].Pk, i + 1, t.Columns[i].Pk });
                    break;
            }
            foreach (var row in rows) Insert(c, "temp." + Quote(temp), row);
        }

        /// <summary>Creates dstSchema.dstTable with the source's declared column types and copies its rows
        /// as stored. Returns the number of rows.</summary>
        static long CopyTable(SQLiteConnection src, string srcTable, SQLiteConnection dst, string dstSchema, string dstTable)
        {
            var cols = Catalog.Columns(src, srcTable);
            if (cols.Count == 0) throw new SqlError(208, "Invalid object name '" + srcTable + "'.");
            string target = dstSchema + "." + Quote(dstTable);
            Execute(dst, "CREATE TABLE " + target + " (" + string.Join(", ", cols.Select(k => Quote(k.Name) + " " + k.Type)) + ")");
            var rows = new List<object[]>();
            // Unary + drops the declared type, so the values come back as SQLite stored them.
            using (var cmd = new SQLiteCommand("SELECT " + string.Join(", ", cols.Select(k => "+" + Quote(k.Name))) + " FROM " + Quote(srcTable), src))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var row = new object[cols.Count];
                    r.GetValues(row);
                    rows.Add(row);
                }
            foreach (var row in rows) Insert(dst, target, row);
            return rows.Count;
        }

        long SelectInto(SelectIntoStmt si)
        {
            var c = Conn();
            string srcDb = si.Source.Count == 3 ? store.Find(si.Source[0]) : Db;
            if (srcDb == null) throw new SqlError(208, "Invalid object name '" + string.Join(".", si.Source) + "'.");
            if (Catalog.Columns(c, si.Target).Count > 0)
                throw new SqlError(2714, "There is already an object named '" + si.Target + "' in the database.");
            try
            {
                if (srcDb.Equals(Db, StringComparison.OrdinalIgnoreCase)) return CopyTable(c, si.Source.Last(), c, "main", si.Target);
                using (var src = store.Open(srcDb)) return CopyTable(src, si.Source.Last(), c, "main", si.Target);
            }
            catch (SQLiteException e) { throw Translate(e); }
        }

        static void Insert(SQLiteConnection c, string table, object[] row)
        {
            using (var cmd = new SQLiteCommand("INSERT INTO " + table + " VALUES (" + string.Join(", ", row.Select((v, i) => "@p" + i)) + ")", c))
            {
                for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("@p" + i, row[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        static ResultSet Read(SQLiteDataReader r)
        {
            var rs = new ResultSet();
            if (r.FieldCount == 0)
            {
                while (r.NextResult()) { }
                rs.Affected = Math.Max(0, r.RecordsAffected);
                return rs;
            }
            rs.Names = new List<string>();
            rs.Rows = new List<object[]>();
            // An expression without an alias has no name in SQL Server.
            for (int i = 0; i < r.FieldCount; i++) rs.Names.Add(Regex.IsMatch(r.GetName(i), @"^[\p{L}_#@][\p{L}\p{N}_#@$]*$") ? r.GetName(i) : "");
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    object v;
                    try { v = r.GetValue(i); }
                    catch (FormatException) { throw new SqlError(241, "Conversion failed when converting date and/or time from character string."); }
                    row[i] = v is DBNull ? null : v;
                }
                rs.Rows.Add(row);
            }
            rs.Types = new List<ColType>();
            for (int i = 0; i < r.FieldCount; i++)
            {
                string decl = r.GetDataTypeName(i);
                rs.Types.Add(string.IsNullOrEmpty(decl) ? SqlTypes.ForValues(rs.Rows.Select(x => x[i])) : SqlTypes.Of(decl).Col);
            }
            return rs;
        }

        static object ToSqlite(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString(Tds.DateFormat, CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? 1L : 0L;
            // Decimal values become doubles, so digits beyond a double's precision are lost,
            // whereas SQL Server keeps decimal and money exact.
            if (v is decimal || v is float) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return v;
        }

        static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        static void Execute(SQLiteConnection c, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, c)) cmd.ExecuteNonQuery();
        }

        static SqlError Translate(SQLiteException e)
        {
            string m = e.Message;
            Match x;
            if ((x = Regex.Match(m, "no such table: (?:main\\.)?(\\S+)")).Success) return new SqlError(208, "Invalid object name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, "no such column: (\\S+)")).Success) return new SqlError(207, "Invalid column name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, "table (\\S+) already exists")).Success) return new SqlError(2714, "There is already an object named '" + x.Groups[1].Value.Trim('"') + "' in the database.");
            if (m.Contains("UNIQUE constraint failed")) return new SqlError(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key. (" + m.Replace("\r\n", " ") + ")");
            if (m.Contains("NOT NULL constraint failed")) return new SqlError(515, "Cannot insert the value NULL into a column that does not allow nulls. (" + m.Replace("\r\n", " ") + ")");
            if (m.Contains("syntax error")) return new SqlError(102, "Incorrect syntax. (" + m.Replace("\r\n", " ") + ")");
            // SQLite errors not matched above come back as error 50000 carrying SQLite's own
            // message, not SQL Server's number and text for that case.
            return new SqlError(50000, m.Replace("\r\n", " "));
        }

        // Procedures and settings live in master.

        void CreateProcedure(CreateProcStmt c)
        {
            // Procedures are stored in master whichever database is current, so a procedure
            // created in one database is found by name from any other. SQL Server keeps procedures
            // per database.
            WithMaster(m =>
            {
                if (ProcedureText(m, c.Name) != null) throw new SqlError(2714, "There is already an object named '" + c.Name + "' in the database.");
                Insert(m, "_standin_procedures", new object[] { c.Name, c.Text });
            });
        }

        ProcDef LoadProcedure(string name)
        {
            string text = null;
            WithMaster(m => text = ProcedureText(m, name));
            return text == null ? null : Parser.ParseProcedure(text);
        }

        static string ProcedureText(SQLiteConnection m, string name)
        {
            using (var cmd = new SQLiteCommand("SELECT text FROM _standin_procedures WHERE name = @n COLLATE NOCASE", m))
            {
                cmd.Parameters.AddWithValue("@n", name);
                return cmd.ExecuteScalar() as string;
            }
        }

        void SetSetting(string name, string value)
        {
            WithMaster(m =>
            {
                using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO _standin_settings (name, value) VALUES (@n, @v)", m))
                {
                    cmd.Parameters.AddWithValue("@n", name);
                    cmd.Parameters.AddWithValue("@v", value);
                    cmd.ExecuteNonQuery();
                }
            });
        }

        void WithMaster(Action<SQLiteConnection> action)
        {
            if (Db.Equals("master", StringComparison.OrdinalIgnoreCase)) { action(Conn()); return; }
            using (var m = store.Open("master")) action(m);
        }
    }

    /// <summary>The tables, columns and procedures of one database, read from SQLite.</summary>
    sealed class Catalog
    {
        public sealed class Column { public string Name, Type; public bool NotNull; public int Pk; }
        public sealed class Table { public string Name; public long Id; public List<Column> Columns; }

        public List<Table> Tables = new List<Table>();
        public List<string> Procedures = new List<string>();

        public static Catalog Load(SQLiteConnection c, string db)
        {
            var cat = new Catalog();
            var names = new List<string>();
            using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY rowid", c))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) names.Add(r.GetString(0));
            foreach (var n in names.Where(x => !x.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("_standin_", StringComparison.OrdinalIgnoreCase)))
                cat.Tables.Add(new Table { Name = n, Id = IdOf(n), Columns = Columns(c, n) });
            if (names.Contains("_standin_procedures"))
                using (var cmd = new SQLiteCommand("SELECT name FROM _standin_procedures", c))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) cat.Procedures.Add(r.GetString(0));
            return cat;
        }

        public static List<Column> Columns(SQLiteConnection c, string table)
        {
            var list = new List<Column>();
            using (var cmd = new SQLiteCommand("PRAGMA main.table_info(" + "\"" + table.Replace("\"", "\"\"") + "\")", c))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new Column { Name = Convert.ToString(r["name"]), Type = Convert.ToString(r["type"]), NotNull = Convert.ToInt64(r["notnull"]) != 0, Pk = Convert.ToInt32(r["pk"]) });
            return list;
        }

        /// <summary>A stable object_id for a name: FNV-1a of the lower-case name, kept positive.</summary>
        public static long IdOf(string name)
        {
            uint h = 2166136261;
            foreach (char ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
            return (h & 0x7FFFFFFF) | 1;
        }

        /// <summary>OBJECT_ID: 'T', 'dbo.T' or '[dbo].[T]' of a table or procedure here, else null.</summary>
        public object ObjectId(string name)
        {
            var toks = Lexer.Lex(name).Where(t => t.IsName).ToList();
            if (toks.Count == 0) return null;
            string n = toks.Last().Text;
            if (Tables.Any(t => t.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) || Procedures.Any(p => p.Equals(n, StringComparison.OrdinalIgnoreCase)))
                return IdOf(n);
            return null;
        }

        public object ObjectName(long id)
        {
            return (object)Tables.FirstOrDefault(t => t.Id == id)?.Name ?? Procedures.FirstOrDefault(p => IdOf(p) == id);
        }
    }

    /// <summary>OBJECT_ID, OBJECT_NAME, TYPE_NAME and SERVERPROPERTY as SQLite functions.</summary>
    sealed class Functions : SQLiteFunction
    {
        readonly Session session;
        readonly string name;
        Functions(Session s, string n) { session = s; name = n; }

        public static void Bind(SQLiteConnection c, Session s)
        {
            // OBJECT_ID and OBJECT_NAME take only the one-argument form here. SQL Server also
            // accepts an object type or a database id as a second argument.
            foreach (var n in new[] { "OBJECT_ID", "OBJECT_NAME", "TYPE_NAME", "SERVERPROPERTY", "TSQL_ADD" })
                c.BindFunction(new SQLiteFunctionAttribute(n, n == "TSQL_ADD" ? 2 : 1, FunctionType.Scalar), new Functions(s, n));
        }

        public override object Invoke(object[] args)
        {
            object a = args[0] is DBNull ? null : args[0];
            object result = null;
            if (name == "TSQL_ADD")
            {
                try { result = Session.Add(a, args[1] is DBNull ? null : args[1]); }
                catch (SqlError e) { session.FunctionError = e; throw; }
            }
            else if (a != null)
                switch (name)
                {
                    // Only the last name part is looked up, in the current database's catalog, so
                    // a database or schema prefix is ignored, unlike SQL Server.
                    case "OBJECT_ID": result = session.FunctionCatalog?.ObjectId(Tds.ToText(a)); break;
                    case "OBJECT_NAME": result = session.FunctionCatalog?.ObjectName(Convert.ToInt64(a, CultureInfo.InvariantCulture)); break;
                    case "TYPE_NAME": result = SqlTypes.NameOf(Convert.ToInt32(a, CultureInfo.InvariantCulture)); break;
                    default:
                        // Only 'productversion' gives a value; every other property gives NULL,
                        // whereas SQL Server answers many properties.
                        if (Tds.ToText(a).Equals("productversion", StringComparison.OrdinalIgnoreCase)) result = session.Version;
                        break;
                }
            return result ?? DBNull.Value;
        }
    }

    /// <summary>SQL Server's type ids and sizes, and the TDS type each declared type is sent as.</summary>
    static class SqlTypes
    {
        public sealed class Info { public string Name; public int Id; public int MaxLength; public ColType Col; }

        /// <summary>
        /// Decimal, numeric and money go out as Float, and decimal and numeric report max_length 9
        /// whatever their precision, where SQL Server uses 5 to 17 bytes. Uniqueidentifier goes out
        /// as text.
        /// </summary>
        static readonly Info[] All =
        {
            new Info { Name = "image", Id = 34, MaxLength = 16, Col = ColType.VarBinary },
            new Info { Name = "text", Id = 35, MaxLength = 16, Col = ColType.NVarChar },
            new Info { Name = "uniqueidentifier", Id = 36, MaxLength = 16, Col = ColType.NVarChar },
            new Info { Name = "date", Id = 40, MaxLength = 3, Col = ColType.DateTime },
            new Info { Name = "datetime2", Id = 42, MaxLength = 8, Col = ColType.DateTime },
            new Info { Name = "tinyint", Id = 48, MaxLength = 1, Col = ColType.Int1 },
            new Info { Name = "smallint", Id = 52, MaxLength = 2, Col = ColType.Int2 },
            new Info { Name = "int", Id = 56, MaxLength = 4, Col = ColType.Int4 },
            new Info { Name = "integer", Id = 56, MaxLength = 4, Col = ColType.Int4 },
            new Info { Name = "smalldatetime", Id = 58, MaxLength = 4, Col = ColType.DateTime },
            new Info { Name = "real", Id = 59, MaxLength = 4, Col = ColType.Float },
            new Info { Name = "money", Id = 60, MaxLength = 8, Col = ColType.Float },
            new Info { Name = "datetime", Id = 61, MaxLength = 8, Col = ColType.DateTime },
            new Info { Name = "float", Id = 62, MaxLength = 8, Col = ColType.Float },
            new Info { Name = "sql_variant", Id = 98, MaxLength = 8016, Col = ColType.NVarChar },
            new Info { Name = "ntext", Id = 99, MaxLength = 16, Col = ColType.NVarChar },
            new Info { Name = "bit", Id = 104, MaxLength = 1, Col = ColType.Bit },
            new Info { Name = "decimal", Id = 106, MaxLength = 9, Col = ColType.Float },
            new Info { Name = "numeric", Id = 108, MaxLength = 9, Col = ColType.Float },
            new Info { Name = "bigint", Id = 127, MaxLength = 8, Col = ColType.Int8 },
            new Info { Name = "varbinary", Id = 165, MaxLength = 1, Col = ColType.VarBinary },
            new Info { Name = "varchar", Id = 167, MaxLength = 1, Col = ColType.NVarChar },
            new Info { Name = "binary", Id = 173, MaxLength = 1, Col = ColType.VarBinary },
            new Info { Name = "char", Id = 175, MaxLength = 1, Col = ColType.NVarChar },
            new Info { Name = "nvarchar", Id = 231, MaxLength = 2, Col = ColType.NVarChar },
            new Info { Name = "nchar", Id = 239, MaxLength = 2, Col = ColType.NVarChar },
        };

        /// <summary>The type of a declared SQLite column type such as "nvarchar(50)"; max_length in bytes.</summary>
        public static Info Of(string decl)
        {
            var m = Regex.Match(decl ?? "", @"^\s*([A-Za-z_0-9]+)\s*(?:\(\s*(\w+))?");
            string baseName = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
            // A declared type name not in the table is reported as sql_variant, whereas SQL Server
            // would reject an unknown type when the table is created.
            var info = All.FirstOrDefault(x => x.Name == baseName) ?? All.First(x => x.Name == "sql_variant");
            int length = info.MaxLength;
            if (info.Id == 165 || info.Id == 167 || info.Id == 173 || info.Id == 175 || info.Id == 231 || info.Id == 239)
            {
                string arg = m.Groups[2].Value;
                int n;
                if (arg.Equals("max", StringComparison.OrdinalIgnoreCase)) length = -1;
                else if (int.TryParse(arg, out n)) length = n * info.MaxLength;
            }
            return new Info { Name = info.Name, Id = info.Id, MaxLength = length, Col = info.Col };
        }

        public static string NameOf(int id) => All.FirstOrDefault(x => x.Id == id)?.Name;

        /// <summary>The type of a column without a declared type, from its values.</summary>
        public static ColType ForValues(IEnumerable<object> values)
        {
            var list = values.Where(v => v != null).ToList();
            if (list.Count == 0) return ColType.Int4;
            Func<object, bool> integral = v => v is long || v is int || v is short || v is byte;
            if (list.All(integral))
                return list.All(v => { long x = Convert.ToInt64(v); return x >= int.MinValue && x <= int.MaxValue; }) ? ColType.Int4 : ColType.Int8;
            if (list.All(v => integral(v) || v is double || v is float || v is decimal)) return ColType.Float;
            if (list.All(v => v is DateTime)) return ColType.DateTime;
            if (list.All(v => v is bool)) return ColType.Bit;
            if (list.All(v => v is byte[])) return ColType.VarBinary;
            return ColType.NVarChar;
        }
    }
}

// Part of the SQL Server stand-in (see Program.cs).
// Runs the parsed T-SQL: control flow, variables, expressions, procedures and the
// database-level statements (USE, CREATE/DROP/ALTER DATABASE, RESTORE).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>The variables of a batch or procedure call, and where its results go.</summary>
    sealed class Scope
    {
        public readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public int Depth;       // 0 for a batch's own statements, more inside procedures
        public string Proc;
        public int Return;
    }

    sealed partial class Session
    {
        static readonly Dictionary<string, ProcDef> Builtins = new Dictionary<string, ProcDef>(StringComparer.OrdinalIgnoreCase);

        static Session()
        {
            // Procedures that the installed product's database holds.
            AddBuiltin("SP_GetBackUpVersion", (s, sc) =>
            {
                string name = Store.BackupName(Tds.ToText(sc.Vars["@filePath"]));
                if (name == null) return 1;
                sc.Vars["@backUpName"] = name;
                return 0;
            }, "@filePath", "@backUpName");
            AddBuiltin("SP_XpCmdShellStateChange", (s, sc) =>
            {
                s.SetSetting("xp_cmdshell", Tds.ToText(sc.Vars["@stateFlag"]));
                return 0;
            }, "@stateFlag");
        }

        static void AddBuiltin(string name, Func<Session, Scope, int> body, params string[] parameters)
        {
            var def = new ProcDef { Name = name, Native = body };
            foreach (var p in parameters) def.Params.Add(new ParamDef { Name = p, Default = new Lit() });
            Builtins[name] = def;
        }

        void RunBatch(string text, Scope sc)
        {
            var stmts = new Parser(text).Batch();
            foreach (var s in stmts)
                if (Exec(s, sc)) return;
        }

        /// <summary>Runs one statement. A failing statement sends its ERROR, sets @@ERROR and the run goes on.
        /// Returns true when a RETURN ends the batch or procedure.</summary>
        bool Exec(Stmt s, Scope sc)
        {
            try
            {
                switch (s)
                {
                    case Block b:
                        foreach (var x in b.Body)
                            if (Exec(x, sc)) return true;
                        return false;
                    case IfStmt f:
                    {
                        bool c = Truth(Eval(f.Cond, sc));
                        Err = 0;
                        var branch = c ? f.Then : f.Else;
                        return branch != null && Exec(branch, sc);
                    }
                    case DeclareStmt d:
                        foreach (var v in d.Vars)
                            sc.Vars[v.Key] = v.Value == null ? null : Eval(v.Value, sc);
                        return false;
                    case SetVarStmt v:
                        Eval(new VarRef { Name = v.Var }, sc);
                        sc.Vars[v.Var] = Eval(v.Value, sc);
                        break;
                    case PrintStmt p:
                        Out.Message(false, 0, Tds.ToText(Eval(p.Value, sc)) ?? "", ServerName, sc.Proc, 1);
                        break;
                    case ReturnStmt r:
                    {
                        object v = r.Value == null ? null : Eval(r.Value, sc);
                        sc.Return = v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
                        return true;
                    }
                    case ExecStmt e:
                    {
                        var args = e.Args.Select(a => new CallArg { Name = a.Name, Value = Eval(a.Value, sc), Output = a.Output, Target = (a.Value as VarRef)?.Name }).ToList();
                        int ret = CallProc(e.Proc, args, sc.Depth + 1, null);
                        foreach (var a in args)
                            if (a.Output && a.Target != null) sc.Vars[a.Target] = a.Value;
                        if (e.ResultVar != null) sc.Vars[e.ResultVar] = (long)ret;
                        break;
                    }
                    case DbStmt d: RunDb(d, sc); break;
                    case RestoreStmt r:
                    {
                        string db = r.Db;
                        if (string.Equals(store.Find(db), Db, StringComparison.OrdinalIgnoreCase))
                            throw new SqlError(3101, "Exclusive access could not be obtained because the database is in use.", Terminating("RESTORE DATABASE"));
                        // The MOVE expressions are only evaluated, so an undeclared variable in
                        // them still fails, but their targets are never used; SQL Server places
                        // the restored files at those paths.
                        foreach (var m in r.Moves) Eval(m, sc);
                        store.Restore(db, Tds.ToText(Eval(r.From, sc)), r.Replace);
                        break;
                    }
                    case CreateProcStmt c: CreateProcedure(c); break;
                    case SelectIntoStmt si: Done(sc, SelectInto(si)); break;
                    case SqlStmt q: Send(RunSql(q.Toks, sc), sc); break;
                }
                Err = 0;
            }
            catch (Exception e)
            {
                // Every error here lets the batch go on with the next statement, while in SQL
                // Server a conversion failure such as 245 ends the whole batch.
                Error(e, sc);
                Out.Done(sc.Depth == 0 ? 0xFD : 0xFF, 0x01 | 0x02, 0);
                Err = AsSqlError(e).Number;
            }
            return false;
        }

        static SqlError Terminating(string what) => new SqlError(3013, what + " is terminating abnormally.");

        void Done(Scope sc, long count) => Out.Done(sc.Depth == 0 ? 0xFD : 0xFF, 0x01 | 0x10, count);

        void Send(ResultSet rs, Scope sc)
        {
            if (rs.Names == null) { Done(sc, rs.Affected); return; }
            Out.ColMetadata(rs.Names, rs.Types);
            foreach (var row in rs.Rows) Out.Row(rs.Types, row);
            Done(sc, rs.Rows.Count);
        }

        void RunDb(DbStmt d, Scope sc)
        {
            string db = store.Find(d.Db);
            switch (d.Op)
            {
                case "USE":
                    if (db == null) throw new SqlError(911, "Database '" + d.Db + "' does not exist. Make sure that the name is entered correctly.");
                    if (inTransaction && !string.Equals(db, Db, StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(8009, "The stand-in cannot change databases inside a transaction.");
                    string old = Db;
                    Db = db;
                    Out.EnvChange(1, db, old);
                    break;
                case "CREATE":
                    store.Create(d.Db);
                    break;
                case "DROP":
                    if (db == null) throw new SqlError(3701, "Cannot drop the database '" + d.Db + "', because it does not exist or you do not have permission.");
                    // Dropping master is refused here with 3702, as if the database were in use;
                    // SQL Server refuses it with its system-database error instead.
                    if (string.Equals(db, Db, StringComparison.OrdinalIgnoreCase) || db.Equals("master", StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(3702, "Cannot drop database \"" + db + "\" because it is currently in use.");
                    store.Drop(db);
                    break;
                case "ALTER":
                {
                    if (db == null) throw new SqlError(5011, "User does not have permission to alter database '" + d.Db + "', the database does not exist, or the database is not in a state that allows access checks.");
                    object level = Eval(d.Level, sc);
                    var allowed = new long[] { 80, 90, 100, 110, 120, 130, 140, 150, 160 };
                    if (!(level is long) || !allowed.Contains((long)level))
                        throw new SqlError(15048, "Valid values of the database compatibility level are 80, 90, 100, 110, 120, 130, 140, 150, or 160.");
                    SetSetting("compatibility_level:" + db, Tds.ToText(level));
                    break;
                }
            }
        }

        /// <summary>Calls a built-in, stored or sp_executesql procedure and returns its return value.
        /// OUTPUT arguments get the parameters' final values. onStart runs once the procedure is found.</summary>
        int CallProc(string name, List<CallArg> args, int depth, Action onStart)
        {
            string proc = name.Split('.').Last().Trim('[', ']');
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Count == 0) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
                onStart?.Invoke();
                var inner = new Scope { Depth = depth };
                // The second argument, the parameter definition, is never read, and values passed
                // without a name are dropped; SQL Server declares the parameters from that
                // definition and also binds values by position.
                foreach (var a in args.Skip(2))
                    if (a.Name != null) inner.Vars[a.Name] = a.Value;
                RunBatch(Tds.ToText(args[0].Value) ?? "", inner);
                foreach (var a in args.Skip(2))
                    if (a.Output && a.Name != null) a.Value = inner.Vars[a.Name];
                return 0;
            }
            ProcDef def;
            if (!Builtins.TryGetValue(proc, out def)) def = LoadProcedure(proc);
            if (def == null) throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
            var sc = new Scope { Depth = depth, Proc = def.Name };
            var bound = new Dictionary<CallArg, ParamDef>();
            for (int i = 0; i < args.Count; i++)
            {
                var a = args[i];
                ParamDef pd;
                if (a.Name == null)
                {
                    if (i >= def.Params.Count) throw new SqlError(8144, "Procedure or function " + def.Name + " has too many arguments specified.");
                    pd = def.Params[i];
                }
                else
                {
                    pd = def.Params.FirstOrDefault(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
                    if (pd == null) throw new SqlError(8145, a.Name + " is not a parameter for procedure " + def.Name + ".");
                }
                sc.Vars[pd.Name] = a.Value;
                bound[a] = pd;
            }
            foreach (var pd in def.Params)
            {
                if (sc.Vars.ContainsKey(pd.Name)) continue;
                if (pd.Default == null)
                    throw new SqlError(201, "Procedure or function '" + def.Name + "' expects parameter '" + pd.Name + "', which was not supplied.");
                sc.Vars[pd.Name] = Eval(pd.Default, sc);
            }
            onStart?.Invoke();
            int ret;
            if (def.Native != null) ret = def.Native(this, sc);
            else
            {
                foreach (var s in def.Body)
                    if (Exec(s, sc)) break;
                ret = sc.Return;
            }
            foreach (var kv in bound)
                if (kv.Key.Output) kv.Key.Value = sc.Vars[kv.Value.Name];
            return ret;
        }

        object Eval(Expr e, Scope sc)
        {
            switch (e)
            {
                case Lit lit: return lit.V;
                case VarRef v:
                {
                    if (v.Name.Equals("@@ERROR", StringComparison.OrdinalIgnoreCase)) return (long)Err;
                    object val;
                    if (!sc.Vars.TryGetValue(v.Name, out val)) throw new SqlError(137, "Must declare the scalar variable \"" + v.Name + "\".");
                    return val;
                }
                case Unary u:
                {
                    object x = Eval(u.E, sc);
                    if (x == null) return null;
                    if (u.Op == "NOT") return !Truth(x);
                    return x is double ? -(double)x : (object)(-Convert.ToInt64(x, CultureInfo.InvariantCulture));
                }
                case SubQuery q:
                {
                    var rs = RunSql(q.Query, sc);
                    if (q.Exists) return rs.Rows != null && rs.Rows.Count > 0;
                    return rs.Rows != null && rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
                }
            }
            var b = (Bin)e;
            object l = Eval(b.L, sc), r = Eval(b.R, sc);
            if (b.Op == "AND" || b.Op == "OR")
            {
                bool and = b.Op == "AND";
                if ((l != null && Truth(l) != and) || (r != null && Truth(r) != and)) return !and;
                return l == null || r == null ? null : (object)and;
            }
            if (l == null || r == null) return null;
            switch (b.Op)
            {
                case "+": return Add(l, r);
                case "-":
                    if (l is double || r is double || l is decimal || r is decimal)
                        return Convert.ToDouble(l, CultureInfo.InvariantCulture) - Convert.ToDouble(r, CultureInfo.InvariantCulture);
                    return Convert.ToInt64(l, CultureInfo.InvariantCulture) - Convert.ToInt64(r, CultureInfo.InvariantCulture);
                default:
                {
                    int c = Compare(l, r);
                    switch (b.Op)
                    {
                        case "=": return c == 0;
                        case "<>": return c != 0;
                        case "<": return c < 0;
                        case ">": return c > 0;
                        case "<=": return c <= 0;
                        default: return c >= 0;
                    }
                }
            }
        }

        /// <summary>T-SQL '+': strings are joined; with a number on either side both are added as numbers.</summary>
        internal static object Add(object l, object r)
        {
            if (l == null || r == null) return null;
            if (l is string && r is string) return (string)l + (string)r;
            l = Number(l);
            r = Number(r);
            if (l is long && r is long) return (long)l + (long)r;
            return Convert.ToDouble(l, CultureInfo.InvariantCulture) + Convert.ToDouble(r, CultureInfo.InvariantCulture);
        }

        static object Number(object o)
        {
            if (o is double || o is float || o is decimal) return Convert.ToDouble(o, CultureInfo.InvariantCulture);
            if (IsNumber(o)) return Convert.ToInt64(o, CultureInfo.InvariantCulture);
            long n;
            double d;
            string s = Tds.ToText(o).Trim();
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            // A string such as '1.5' becomes a double here, so '1.5' + 1 gives 2.5; SQL Server
            // converts the string to int and fails with 245.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw new SqlError(245, "Conversion failed when converting the nvarchar value '" + s + "' to data type int.");
        }

        static bool IsNumber(object o) => o is long || o is int || o is short || o is byte || o is double || o is float || o is decimal || o is bool;

        static int Compare(object l, object r)
        {
            if (IsNumber(l) && IsNumber(r))
                return Convert.ToDouble(l, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(r, CultureInfo.InvariantCulture));
            if (IsNumber(l) || IsNumber(r))
            {
                double x, y;
                if (double.TryParse(Tds.ToText(l), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && double.TryParse(Tds.ToText(r), NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    return x.CompareTo(y);
                throw new SqlError(245, "Conversion failed when converting the varchar value to data type int.");
            }
            // The default collation ignores case and trailing spaces.
            return string.Compare(Tds.ToText(l).TrimEnd(' '), Tds.ToText(r).TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
        }

        static bool Truth(object o)
        {
            if (o == null) return false;
            if (o is bool) return (bool)o;
            return Convert.ToDouble(o, CultureInfo.InvariantCulture) != 0;
        }
    }
}

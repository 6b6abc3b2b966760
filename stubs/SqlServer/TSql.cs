// Part of the SQL Server stand-in (see Program.cs).
// The T-SQL subset: tokens, statements, expressions and the parser that builds them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    enum TK { Word, Ident, Var, Str, Num, Sym, End }

    sealed class Tok
    {
        public TK Kind;
        public string Text;
        public int Pos;
        public bool Is(string word) => Kind == TK.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsSym(string s) => Kind == TK.Sym && Text == s;
        public bool IsName => Kind == TK.Word || Kind == TK.Ident;
        public override string ToString() => Text;
    }

    abstract class Stmt { }
    sealed class Block : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    sealed class IfStmt : Stmt { public Expr Cond; public Stmt Then, Else; }
    sealed class DeclareStmt : Stmt { public List<KeyValuePair<string, Expr>> Vars = new List<KeyValuePair<string, Expr>>(); }
    sealed class SetVarStmt : Stmt { public string Var; public Expr Value; }
    sealed class NopStmt : Stmt { }
    sealed class PrintStmt : Stmt { public Expr Value; }
    sealed class ReturnStmt : Stmt { public Expr Value; }
    sealed class ExecStmt : Stmt { public string ResultVar; public string Proc; public List<Arg> Args = new List<Arg>(); }
    sealed class Arg { public string Name; public Expr Value; public bool Output; }
    /// <summary>USE, CREATE DATABASE, DROP DATABASE, ALTER DATABASE ... SET COMPATIBILITY_LEVEL.</summary>
    sealed class DbStmt : Stmt { public string Op, Db; public Expr Level; }
    sealed class RestoreStmt : Stmt { public string Db; public Expr From; public List<Expr> Moves = new List<Expr>(); public bool Replace; }
    sealed class CreateProcStmt : Stmt { public string Name, Text; }
    sealed class SelectIntoStmt : Stmt { public string Target; public List<string> Source; }
    /// <summary>A statement SQLite runs, after the names and literals are rewritten.</summary>
    sealed class SqlStmt : Stmt { public List<Tok> Toks; }

    abstract class Expr { }
    sealed class Lit : Expr { public object V; }
    sealed class VarRef : Expr { public string Name; }
    sealed class Bin : Expr { public string Op; public Expr L, R; }
    sealed class Unary : Expr { public string Op; public Expr E; }
    /// <summary>EXISTS (query), or a scalar (query).</summary>
    sealed class SubQuery : Expr { public bool Exists; public List<Tok> Query; }

    sealed class ParamDef { public string Name; public Expr Default; public bool Output; }
    sealed class ProcDef
    {
        public string Name;
        public List<ParamDef> Params = new List<ParamDef>();
        public List<Stmt> Body;
        public Func<Session, Scope, int> Native; // a built-in procedure
    }

    static class Lexer
    {
        public static List<Tok> Lex(string s)
        {
            var toks = new List<Tok>();
            int i = 0;
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i >= s.Length) break;
                char c = s[i];
                int start = i;
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = e < 0 ? s.Length : e + 2;
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'') { toks.Add(new Tok { Kind = TK.Str, Text = Quoted(s, ref i, '\''), Pos = start }); continue; }
                if (c == '[') { toks.Add(new Tok { Kind = TK.Ident, Text = Quoted(s, ref i, ']'), Pos = start }); continue; }
                if (c == '"') { toks.Add(new Tok { Kind = TK.Ident, Text = Quoted(s, ref i, '"'), Pos = start }); continue; }
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    toks.Add(new Tok { Kind = c == '@' ? TK.Var : TK.Word, Text = s.Substring(start, i - start), Pos = start });
                    continue;
                }
                // Numbers are only digits and dots, so a 0x binary literal or an exponent such as
                // 1e3, both valid T-SQL, splits into a number followed by a word.
                if (char.IsDigit(c))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    toks.Add(new Tok { Kind = TK.Num, Text = s.Substring(start, i - start), Pos = start });
                    continue;
                }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                int len = two == "<>" || two == "!=" || two == "<=" || two == ">=" ? 2 : 1;
                toks.Add(new Tok { Kind = TK.Sym, Text = s.Substring(i, len), Pos = start });
                i += len;
            }
            toks.Add(new Tok { Kind = TK.End, Text = "", Pos = s.Length });
            return toks;
        }

        static string Quoted(string s, ref int i, char close)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                if (s[i] == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                    i++;
                    return sb.ToString();
                }
                sb.Append(s[i++]);
            }
        }
    }

    sealed class Parser
    {
        readonly List<Tok> t;
        readonly string src;
        int p;

        static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IF", "ELSE", "BEGIN", "END", "DECLARE", "SET", "PRINT", "RETURN", "EXEC", "EXECUTE", "USE",
            "CREATE", "DROP", "ALTER", "RESTORE", "SELECT", "INSERT", "UPDATE", "DELETE",
        };

        public Parser(string text) { src = text; t = Lexer.Lex(text); }

        Tok Peek(int k = 0) => t[Math.Min(p + k, t.Count - 1)];
        Tok Next() => t[Math.Min(p++, t.Count - 1)];

        SqlError Syntax() => new SqlError(102, "Incorrect syntax near '" + (Peek().Kind == TK.End ? "end of batch" : Peek().Text) + "'.");

        Tok Expect(string word)
        {
            if (!Peek().Is(word)) throw Syntax();
            return Next();
        }

        void ExpectSym(string s)
        {
            if (!Peek().IsSym(s)) throw Syntax();
            Next();
        }

        string Name()
        {
            if (!Peek().IsName) throw Syntax();
            return Next().Text;
        }

        /// <summary>A dotted name: db.schema.object, schema.object or object.</summary>
        public List<string> QualifiedName()
        {
            var parts = new List<string> { Name() };
            while (Peek().IsSym(".")) { Next(); parts.Add(Name()); }
            return parts;
        }

        public List<Stmt> Batch()
        {
            var list = new List<Stmt>();
            while (Peek().Kind != TK.End)
            {
                var s = Statement();
                if (s != null) list.Add(s);
            }
            return list;
        }

        Stmt Statement()
        {
            var k = Peek();
            if (k.IsSym(";")) { Next(); return null; }
            if (k.Kind != TK.Word) throw Syntax();
            switch (k.Text.ToUpperInvariant())
            {
                case "BEGIN":
                {
                    Next();
                    var b = new Block();
                    while (!Peek().Is("END"))
                    {
                        if (Peek().Kind == TK.End) throw Syntax();
                        var s = Statement();
                        if (s != null) b.Body.Add(s);
                    }
                    Next();
                    return b;
                }
                case "IF":
                {
                    Next();
                    var st = new IfStmt { Cond = Expression() };
                    st.Then = NonEmptyStatement();
                    if (Peek().Is("ELSE")) { Next(); st.Else = NonEmptyStatement(); }
                    return st;
                }
                case "DECLARE":
                {
                    Next();
                    var d = new DeclareStmt();
                    do
                    {
                        if (d.Vars.Count > 0) Next();
                        if (Peek().Kind != TK.Var) throw Syntax();
                        string v = Next().Text;
                        if (Peek().Is("AS")) Next();
                        // The declared type is read and thrown away, so a variable keeps whatever
                        // value is assigned to it instead of being converted to its type as in SQL
                        // Server.
                        TypeName();
                        Expr init = null;
                        if (Peek().IsSym("=")) { Next(); init = Expression(); }
                        d.Vars.Add(new KeyValuePair<string, Expr>(v, init));
                    } while (Peek().IsSym(","));
                    return d;
                }
                case "SET":
                {
                    Next();
                    if (Peek().Kind == TK.Var)
                    {
                        string v = Next().Text;
                        ExpectSym("=");
                        return new SetVarStmt { Var = v, Value = Expression() };
                    }
                    Name();
                    while (Peek().IsSym(",")) { Next(); Name(); }
                    if (!Peek().Is("ON") && !Peek().Is("OFF")) throw Syntax();
                    Next();
                    // SET options such as NOCOUNT or QUOTED_IDENTIFIER are accepted and then
                    // ignored; SQL Server applies them to the session.
                    return new NopStmt();
                }
                case "PRINT": Next(); return new PrintStmt { Value = Expression() };
                case "RETURN":
                {
                    Next();
                    var n = Peek();
                    bool hasValue = n.Kind == TK.Num || n.Kind == TK.Var || n.Kind == TK.Str || n.IsSym("(") || n.IsSym("-");
                    return new ReturnStmt { Value = hasValue ? Expression() : null };
                }
                case "EXEC": case "EXECUTE": return Exec();
                case "USE": Next(); return new DbStmt { Op = "USE", Db = Name() };
                case "CREATE":
                    if (Peek(1).Is("DATABASE")) { Next(); Next(); return new DbStmt { Op = "CREATE", Db = Name() }; }
                    if (Peek(1).Is("PROCEDURE") || Peek(1).Is("PROC"))
                    {
                        // The procedure is the rest of the batch, as in T-SQL. Parsing it now reports
                        // syntax errors at CREATE time.
                        string text = src.Substring(k.Pos);
                        var def = ParseProcedure(text);
                        p = t.Count - 1;
                        return new CreateProcStmt { Name = def.Name, Text = text };
                    }
                    if (Peek(1).Is("TABLE")) return Sql();
                    throw Syntax();
                case "DROP":
                    if (Peek(1).Is("DATABASE")) { Next(); Next(); return new DbStmt { Op = "DROP", Db = Name() }; }
                    if (Peek(1).Is("TABLE")) return Sql();
                    throw Syntax();
                case "ALTER":
                {
                    Next(); Expect("DATABASE");
                    var st = new DbStmt { Op = "ALTER", Db = Name() };
                    Expect("SET"); Expect("COMPATIBILITY_LEVEL"); ExpectSym("=");
                    st.Level = Expression();
                    return st;
                }
                case "RESTORE":
                {
                    Next(); Expect("DATABASE");
                    var st = new RestoreStmt { Db = Name() };
                    Expect("FROM"); Expect("DISK"); ExpectSym("=");
                    st.From = Expression();
                    if (Peek().Is("WITH"))
                    {
                        do
                        {
                            Next();
                            // Options other than MOVE, REPLACE, RECOVERY and NORECOVERY, such as
                            // STATS or FILE, are syntax errors here.
                            if (Peek().Is("MOVE")) { Next(); st.Moves.Add(Expression()); Expect("TO"); st.Moves.Add(Expression()); }
                            else if (Peek().Is("REPLACE")) { Next(); st.Replace = true; }
                            else if (Peek().Is("RECOVERY") || Peek().Is("NORECOVERY")) Next();
                            else throw Syntax();
                        } while (Peek().IsSym(","));
                    }
                    return st;
                }
                case "SELECT":
                    // Only SELECT * INTO target FROM source is recognised, with no column list,
                    // join or WHERE clause; anything after the source name is parsed as a new
                    // statement.
                    if (Peek(1).IsSym("*") && Peek(2).Is("INTO"))
                    {
                        p += 3;
                        var st = new SelectIntoStmt { Target = Name() };
                        Expect("FROM");
                        st.Source = QualifiedName();
                        return st;
                    }
                    return Sql();
                case "INSERT": case "UPDATE": case "DELETE":
                    return Sql();
                // Any other leading keyword, such as WHILE, TRUNCATE, MERGE or RAISERROR, is a
                // syntax error here, though SQL Server runs it.
                default:
                    throw Syntax();
            }
        }

        Stmt NonEmptyStatement()
        {
            var s = Statement();
            if (s == null) throw Syntax();
            return s;
        }

        string TypeName()
        {
            string name = Name();
            if (Peek().IsSym("("))
            {
                while (!Peek().IsSym(")")) { if (Peek().Kind == TK.End) throw Syntax(); Next(); }
                Next();
            }
            return name;
        }

        Stmt Exec()
        {
            Next();
            var st = new ExecStmt();
            if (Peek().Kind == TK.Var && Peek(1).IsSym("=")) { st.ResultVar = Next().Text; Next(); }
            st.Proc = string.Join(".", QualifiedName());
            var n = Peek();
            // Arguments are read only when the first starts with a variable, string, number or
            // minus, so in EXEC p NULL or EXEC p DEFAULT the word is parsed as the next statement;
            // EXEC ('...') is a syntax error.
            if (n.Kind == TK.Var || n.Kind == TK.Str || n.Kind == TK.Num || n.IsSym("-"))
            {
                do
                {
                    if (st.Args.Count > 0) Next();
                    var a = new Arg();
                    if (Peek().Kind == TK.Var && Peek(1).IsSym("=")) { a.Name = Next().Text; Next(); }
                    a.Value = Expression();
                    if (Peek().Is("OUTPUT") || Peek().Is("OUT")) { Next(); a.Output = true; }
                    st.Args.Add(a);
                } while (Peek().IsSym(","));
            }
            return st;
        }

        /// <summary>Collects a statement for SQLite: up to ';' or the start of the next statement.</summary>
        Stmt Sql()
        {
            var first = Next();
            var toks = new List<Tok> { first };
            int depth = 0, cases = 0;
            while (true)
            {
                var k = Peek();
                if (k.Kind == TK.End) break;
                if (depth == 0 && k.IsSym(";")) { Next(); break; }
                if (k.IsSym("(")) depth++;
                if (k.IsSym(")")) depth--;
                if (k.Is("CASE")) cases++;
                if (depth == 0 && k.Kind == TK.Word && Starters.Contains(k.Text))
                {
                    var prev = toks[toks.Count - 1];
                    bool continues = (k.Is("END") && cases > 0)
                        || (k.Is("SET") && first.Is("UPDATE"))
                        || (k.Is("SELECT") && (first.Is("INSERT") || prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")));
                    if (!continues) break;
                    if (k.Is("END")) cases--;
                }
                toks.Add(Next());
            }
            return new SqlStmt { Toks = toks };
        }

        public Expr Expression() => Or();

        Expr Or()
        {
            var e = And();
            while (Peek().Is("OR")) { Next(); e = new Bin { Op = "OR", L = e, R = And() }; }
            return e;
        }

        Expr And()
        {
            var e = Not();
            while (Peek().Is("AND")) { Next(); e = new Bin { Op = "AND", L = e, R = Not() }; }
            return e;
        }

        Expr Not()
        {
            if (Peek().Is("NOT")) { Next(); return new Unary { Op = "NOT", E = Not() }; }
            var e = Add();
            var k = Peek();
            if (k.Kind == TK.Sym && (k.Text == "=" || k.Text == "<>" || k.Text == "!=" || k.Text == "<" || k.Text == ">" || k.Text == "<=" || k.Text == ">="))
            {
                Next();
                e = new Bin { Op = k.Text == "!=" ? "<>" : k.Text, L = e, R = Add() };
            }
            return e;
        }

        /// <summary>
        /// Only + and - are binary operators; *, /, %, LIKE, IN, IS NULL and function calls, all
        /// valid T-SQL, are syntax errors in these expressions.
        /// </summary>
        Expr Add()
        {
            var e = Primary();
            while (Peek().IsSym("+") || Peek().IsSym("-"))
            {
                string op = Next().Text;
                e = new Bin { Op = op, L = e, R = Primary() };
            }
            return e;
        }

        Expr Primary()
        {
            var k = Next();
            switch (k.Kind)
            {
                case TK.Num:
                    if (k.Text.Contains(".")) return new Lit { V = double.Parse(k.Text, CultureInfo.InvariantCulture) };
                    return new Lit { V = long.Parse(k.Text, CultureInfo.InvariantCulture) };
                case TK.Str: return new Lit { V = k.Text };
                case TK.Var: return new VarRef { Name = k.Text };
            }
            if (k.IsSym("-")) return new Unary { Op = "-", E = Primary() };
            if (k.Is("NULL")) return new Lit { V = null };
            if (k.Is("EXISTS")) { if (!Peek().IsSym("(")) throw Syntax(); Next(); return new SubQuery { Exists = true, Query = UntilClose() }; }
            if (k.IsSym("("))
            {
                if (Peek().Is("SELECT")) return new SubQuery { Query = UntilClose() };
                var e = Expression();
                ExpectSym(")");
                return e;
            }
            p--;
            throw Syntax();
        }

        /// <summary>The tokens up to the ')' that closes an already read '('; consumes that ')'.</summary>
        List<Tok> UntilClose()
        {
            var list = new List<Tok>();
            int depth = 1;
            while (true)
            {
                var k = Next();
                if (k.Kind == TK.End) throw Syntax();
                if (k.IsSym("(")) depth++;
                if (k.IsSym(")") && --depth == 0) return list;
                list.Add(k);
            }
        }

        /// <summary>Parses "CREATE PROC[EDURE] name [params] AS body".</summary>
        public static ProcDef ParseProcedure(string text)
        {
            var ps = new Parser(text);
            ps.Expect("CREATE");
            if (!ps.Peek().Is("PROC")) ps.Expect("PROCEDURE"); else ps.Next();
            // Only the last part of the name is kept, so a schema prefix is dropped; options such
            // as WITH RECOMPILE before AS are syntax errors here, though SQL Server accepts them.
            var def = new ProcDef { Name = ps.QualifiedName().Last() };
            bool paren = ps.Peek().IsSym("(");
            if (paren) ps.Next();
            while (ps.Peek().Kind == TK.Var)
            {
                var pd = new ParamDef { Name = ps.Next().Text };
                if (ps.Peek().Is("AS")) ps.Next();
                ps.TypeName();
                if (ps.Peek().IsSym("=")) { ps.Next(); pd.Default = ps.Primary(); }
                if (ps.Peek().Is("OUTPUT") || ps.Peek().Is("OUT")) { ps.Next(); pd.Output = true; }
                def.Params.Add(pd);
                if (!ps.Peek().IsSym(",")) break;
                ps.Next();
            }
            if (paren) ps.ExpectSym(")");
            ps.Expect("AS");
            def.Body = ps.Batch();
            return def;
        }
    }
}

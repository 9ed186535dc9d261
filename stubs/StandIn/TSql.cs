// Stand-in for SQL Server: turns the T-SQL that this code and the schema files send into SQLite SQL.
// Only the forms the project uses are handled. Not the project's code.
using System.Collections.Concurrent;
using System.Text;

public static class TSql
{
    public enum K { Word, Quoted, Str, Num, Blob, Param, Op }

    public sealed class Tok
    {
        public readonly K K; public readonly string T;
        public Tok(K k, string t) { K = k; T = t; }
        public bool Is(params string[] w) => (K == K.Word || K == K.Quoted) && w.Any(x => string.Equals(T, x, StringComparison.OrdinalIgnoreCase));
        public bool Op(string o) => K == K.Op && T == o;
        public bool Name => K == K.Word || K == K.Quoted;
    }

    /// <summary>One SQLite statement; run it only when Cond (an SQLite expression) is true, if given. Parameters are named in lower case.</summary>
    public sealed class Stmt { public string Sql; public string Cond; }

    sealed class Fn { public List<string> Pars; public List<Tok> Body; }
    static readonly ConcurrentDictionary<string, Fn> Fns = new(StringComparer.OrdinalIgnoreCase);

    static readonly string[] StmtWords = { "insert", "update", "delete", "select", "create", "drop", "alter", "declare", "exec", "execute", "print", "use", "truncate", "if", "commit", "rollback" };
    static readonly string[] SetOptions = { "identity_insert", "nocount", "ansi_nulls", "quoted_identifier", "xact_abort", "dateformat", "ansi_padding", "transaction" };
    static readonly string[] TextTypes = { "char", "varchar", "nchar", "nvarchar", "text", "ntext", "date", "datetime", "datetime2", "smalldatetime", "time", "uniqueidentifier" };
    static readonly string[] StrFuncs = { "ltrim", "rtrim", "trim", "replace", "substring", "substr", "upper", "lower", "left", "right", "char", "nchar", "concat", "format" };
    static readonly string[] ListEnd = { "from", "where", "group", "order", "having", "union", "except", "intersect", "into", "limit" };

    /// <summary>Translates a T-SQL text (one or many statements) to SQLite statements. stringParams: names of string parameters (for '+').
    /// CREATE FUNCTION ... RETURNS ... RETURN (...) is remembered (nothing to run); later calls become the body with the arguments put in.</summary>
    public static List<Stmt> Translate(string tsql, ICollection<string> stringParams = null)
    {
        var sp = new HashSet<string>(stringParams ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var res = new List<Stmt>();
        foreach (var s in Split(Lex(tsql))) One(s, res, sp);
        return res;
    }

    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        bool At(int k, char c) => k < n && char.ToLowerInvariant(s[k]) == c;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(i + 1, '-')) { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && At(i + 1, '*')) { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
            if (c == '\'' || (c == 'N' || c == 'n') && At(i + 1, '\''))
            {
                i += c == '\'' ? 1 : 2; var sb = new StringBuilder();
                while (i < n)
                {
                    if (s[i] == '\'') { if (At(i + 1, '\'')) { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                r.Add(new Tok(K.Str, sb.ToString())); continue;
            }
            if (c == '[' || c == '"')
            {
                int e = s.IndexOf(c == '[' ? ']' : '"', i + 1); if (e < 0) e = n;
                r.Add(new Tok(K.Quoted, s.Substring(i + 1, e - i - 1))); i = e + 1; continue;
            }
            int j = i + 1;
            if (c == '0' && At(i + 1, 'x'))
            {
                for (j = i + 2; j < n && Uri.IsHexDigit(s[j]); j++) { }
                r.Add(new Tok(K.Blob, s.Substring(i + 2, j - i - 2)));
            }
            else if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
            {
                for (j = i; j < n && (char.IsDigit(s[j]) || s[j] == '.'); j++) { }
                r.Add(new Tok(K.Num, s[i..j]));
            }
            else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@' || s[j] == '#' || s[j] == '$')) j++;
                r.Add(new Tok(c == '@' ? K.Param : K.Word, s[i..j]));
            }
            else if (j < n && s.Substring(i, 2) is "<=" or ">=" or "<>" or "!=" or "||") r.Add(new Tok(K.Op, s.Substring(i, ++j - i)));
            else r.Add(new Tok(K.Op, c.ToString()));
            i = j;
        }
        return r;
    }

    // Splits at ';', GO, and before a keyword that starts a statement (the code sends "...Where Code=5Update ...").
    static List<List<Tok>> Split(List<Tok> ts)
    {
        var all = new List<List<Tok>>(); var cur = new List<Tok>();
        int d = 0; string head = null; bool sawSel = false, sawValues = false;
        void Flush() { if (cur.Count > 0) all.Add(cur); cur = new List<Tok>(); head = null; sawSel = sawValues = false; }
        for (int i = 0; i < ts.Count; i++)
        {
            var t = ts[i]; var next = i + 1 < ts.Count ? ts[i + 1] : null;
            if (d == 0)
            {
                if (t.Op(";") || t.Is("go")) { Flush(); continue; }
                bool starts = t.K == K.Word && (t.Is(StmtWords) || t.Is("with") && next != null && next.Name
                    || t.Is("set") && next != null && next.Is(SetOptions) || t.Is("begin") && next != null && next.Is("tran", "transaction"));
                if (starts && cur.Count > 0)
                {
                    var prev = cur[^1];
                    if (prev.Is("table", "view", "index", "function", "procedure", "trigger")) { }   // "create table if not exists"
                    else if (head == "if") head = null;     // the IF's body: stays with its condition
                    else if (t.Is("select") && (prev.Is("union", "all", "except", "intersect")
                        || head is "insert" && !sawValues && !sawSel || head is "with" or "create" && !sawSel)) { }
                    else if (head == "create" && t.Is("with")) { }
                    else Flush();
                }
                if (t.K == K.Word && head == null) head = t.T.ToLowerInvariant();
                if (t.Is("select")) sawSel = true;
                if (t.Is("values")) sawValues = true;
            }
            if (t.Op("(")) d++;
            if (t.Op(")")) d--;
            cur.Add(t);
        }
        Flush();
        return all;
    }

    static void One(List<Tok> s, List<Stmt> res, HashSet<string> sp)
    {
        s = s.Where((t, i) => !(t.Is("dbo") && i + 1 < s.Count && s[i + 1].Op(".")) && !(t.Op(".") && i > 0 && s[i - 1].Is("dbo"))).ToList();
        if (s.Count == 0 || s[0].Is("set", "use", "print", "go", "begin", "commit", "rollback")) return;
        if (s[0].Is("if"))
        {
            int b = 1, d = 0;
            for (; b < s.Count; b++) { if (s[b].Op("(")) d++; if (s[b].Op(")")) d--; if (d == 0 && s[b].K == K.Word && s[b].Is(StmtWords)) break; }
            var cond = Emit(Rewrite(s.GetRange(1, b - 1), sp)); var inner = new List<Stmt>();
            One(s.GetRange(b, s.Count - b), inner, sp);
            foreach (var x in inner) { x.Cond = x.Cond == null ? cond : $"({cond}) and ({x.Cond})"; res.Add(x); }
            return;
        }
        if (s.Count > 2 && s[0].Is("create") && s[1].Is("function")) { Register(s); return; }
        if (s.Count > 2 && s[0].Is("create") && s[1].Is("table")) s = Table(s);
        res.Add(new Stmt { Sql = Emit(Rewrite(s, sp)) });
    }

    static string Emit(IEnumerable<Tok> ts) => string.Join(" ", ts.Select(t => t.K switch
    {
        K.Str => "'" + t.T.Replace("'", "''") + "'",
        K.Quoted => "\"" + t.T + "\"",
        K.Blob => "X'" + (t.T.Length % 2 == 1 ? "0" : "") + t.T + "'",
        K.Param => t.T.ToLowerInvariant(),
        _ => t.T
    }));

    static int Match(List<Tok> s, int open)
    {
        for (int i = open, d = 0; i < s.Count; i++)
        {
            if (s[i].Op("(")) d++;
            if (s[i].Op(")") && --d == 0) return i;
        }
        return s.Count - 1;
    }

    // Token ranges between depth-1 commas inside the parens open..close.
    static List<List<Tok>> Items(List<Tok> s, int open, int close)
    {
        var r = new List<List<Tok>> { new() };
        for (int i = open + 1, d = 0; i < close; i++)
        {
            if (s[i].Op("(")) d++;
            if (s[i].Op(")")) d--;
            if (d == 0 && s[i].Op(",")) r.Add(new()); else r[^1].Add(s[i]);
        }
        return r;
    }

    static void Register(List<Tok> s)
    {
        int open = s.FindIndex(t => t.Op("(")), close = Match(s, open);
        var pars = Items(s, open, close).Where(x => x.Count > 0 && x[0].K == K.Param).Select(x => x[0].T).ToList();
        int r = s.FindIndex(close, t => t.Is("return"));
        var body = s.GetRange(r + 1, s.Count - r - 1);
        if (body.Count > 1 && body[0].Op("(") && Match(body, 0) == body.Count - 1) body = body.GetRange(1, body.Count - 2);
        Fns[s[2].T] = new Fn { Pars = pars, Body = body };
    }

    // CREATE TABLE: an IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT; other declared types stay as written.
    static List<Tok> Table(List<Tok> s)
    {
        int open = s.FindIndex(t => t.Op("(")), close = Match(s, open);
        var r = s.GetRange(0, open + 1);
        foreach (var def in Items(s, open, close))
        {
            if (r.Count > open + 1) r.Add(new Tok(K.Op, ","));
            r.AddRange(def.Any(t => t.Is("identity")) ? def.Take(1).Concat(Lex("INTEGER PRIMARY KEY AUTOINCREMENT")) : def);
        }
        r.Add(new Tok(K.Op, ")"));
        return r;
    }

    static List<Tok> Expand(List<Tok> s, int depth)
    {
        for (int i = 0; i + 1 < s.Count; i++)
        {
            if (!s[i].Name || !s[i + 1].Op("(") || !Fns.TryGetValue(s[i].T, out var f) || i > 0 && s[i - 1].Op(".")) continue;
            if (depth > 20) throw new Exception("function calls nest too deep: " + s[i].T);
            int c = Match(s, i + 1); var args = Items(s, i + 1, c);
            var body = new List<Tok> { new(K.Op, "(") };
            foreach (var t in f.Body)
            {
                int k = t.K == K.Param ? f.Pars.FindIndex(p => p.Equals(t.T, StringComparison.OrdinalIgnoreCase)) : -1;
                if (k < 0 || k >= args.Count) { body.Add(t); continue; }
                body.Add(new Tok(K.Op, "(")); body.AddRange(args[k]); body.Add(new Tok(K.Op, ")"));
            }
            body.Add(new Tok(K.Op, ")"));
            body = Expand(body, depth + 1);
            s.RemoveRange(i, c - i + 1); s.InsertRange(i, body); i += body.Count - 1;
        }
        return s;
    }

    static List<Tok> Rewrite(List<Tok> s, HashSet<string> sp)
    {
        s = Expand(new List<Tok>(s), 0);
        for (int i = 0; i < s.Count; i++)
        {
            var t = s[i]; bool call = i + 1 < s.Count && s[i + 1].Op("(");
            bool empty = call && i + 2 < s.Count && s[i + 2].Op(")");
            if (t.Is("isnull") && call) s[i] = new Tok(K.Word, "ifnull");
            else if (t.Is("len") && call) s[i] = new Tok(K.Word, "length");
            else if (t.Is("getdate") && empty) { s.RemoveRange(i + 1, 2); s[i] = new Tok(K.Word, "datetime('now','localtime')"); }
            else if (t.Is("scope_identity") && empty) { s.RemoveRange(i + 1, 2); s[i] = new Tok(K.Word, "last_insert_rowid()"); }
            else if (t.Op("(") && i > 0 && s[i - 1].Name && i + 2 < s.Count && s[i + 1].Is("max") && s[i + 2].Op(")")) s.RemoveRange(i--, 3);
            else if (t.Is("cast") && call)
            {
                int c = Match(s, i + 1), a = c;
                for (int k = i + 2, d = 0; k < c; k++) { if (s[k].Op("(")) d++; if (s[k].Op(")")) d--; if (d == 0 && s[k].Is("as")) a = k; }
                if (a + 1 < c && s[a + 1].Is(TextTypes))
                {
                    s.RemoveRange(a + 1, c - a - 1); s.Insert(a + 1, new Tok(K.Word, "text"));
                    // SQL Server compares a string with a number as numbers: cast(x as nvarchar) > 5
                    int o = a + 3, v = o + 1 < s.Count && s[o + 1].Op("-") ? o + 2 : o + 1;
                    if (v < s.Count && s[v].K == K.Num && (s[o].Op("<") || s[o].Op(">") || s[o].Op("=") || s[o].Op("<=") || s[o].Op(">=") || s[o].Op("<>")))
                        s[a + 1] = new Tok(K.Word, "numeric");
                }
                else if (a + 1 < c && s[a + 1].Is("bit")) s[a + 1] = new Tok(K.Word, "integer");
            }
        }
        if (s.Count > 1 && s[0].Is("with") && !s[1].Is("recursive")) s.Insert(1, new Tok(K.Word, "recursive"));
        Concat(s, sp);
        for (int i = s.Count - 1; i >= 0; i--) if (s[i].Is("select")) Top(s, i);
        for (int i = s.Count - 1; i >= 0; i--) if (s[i].Is("select")) Aliases(s, i);
        return s;
    }

    // '+' becomes '||' next to a string: a literal, a string parameter, a cast to text, a string function, or another '||'.
    static void Concat(List<Tok> s, HashSet<string> sp)
    {
        for (int pass = 0; pass < 2; pass++)
            for (int i = 1; i + 1 < s.Count; i++)
            {
                if (!s[i].Op("+")) continue;
                int l = Start(s, i - 1), r = End(s, i + 1);
                if (Stringy(s, l, i - 1, sp) || Stringy(s, i + 1, r, sp) || l > 0 && s[l - 1].Op("||") || r + 1 < s.Count && s[r + 1].Op("||"))
                    s[i] = new Tok(K.Op, "||");
            }
    }

    static int Start(List<Tok> s, int j)
    {
        if (s[j].Op(")")) { for (int d = 0; j >= 0; j--) { if (s[j].Op(")")) d++; if (s[j].Op("(") && --d == 0) break; } return j > 0 && s[j - 1].Name ? j - 1 : j; }
        while (j >= 2 && s[j - 1].Op(".")) j -= 2;
        return j;
    }

    static int End(List<Tok> s, int j)
    {
        while (j + 2 < s.Count && s[j + 1].Op(".")) j += 2;
        if (s[j].Op("(")) return Match(s, j);
        return j + 1 < s.Count && s[j].Name && s[j + 1].Op("(") ? Match(s, j + 1) : j;
    }

    static bool Stringy(List<Tok> s, int a, int b, HashSet<string> sp)
    {
        if (a == b) return s[a].K == K.Str || s[a].K == K.Param && sp.Contains(s[a].T);
        if (s[a].Is(StrFuncs)) return true;
        return s[a].Is("cast") && s[b - 1].Is("text") && s[b - 2].Is("as");
    }

    // SELECT [DISTINCT] TOP n ... -> ... LIMIT n at the end of that select (its closing paren or the statement's end).
    static void Top(List<Tok> s, int i)
    {
        int t = i + 1 < s.Count && s[i + 1].Is("distinct", "all") ? i + 2 : i + 1;
        if (t + 1 >= s.Count || !s[t].Is("top")) return;
        int e = s[t + 1].Op("(") ? Match(s, t + 1) : t + 1;
        var n = s.GetRange(t + 1, e - t);
        s.RemoveRange(t, e - t + 1);
        int j = i + 1;
        for (int d = 0; j < s.Count; j++) { if (s[j].Op("(")) d++; if (s[j].Op(")") && d-- == 0) break; }
        s.Insert(j, new Tok(K.Word, "limit")); s.InsertRange(j + 1, n);
    }

    // "alias = expr" items of a select list -> "expr as alias".
    static void Aliases(List<Tok> s, int i)
    {
        int a = i + 1 < s.Count && s[i + 1].Is("distinct", "all") ? i + 2 : i + 1, j = a;
        var starts = new List<int> { a };
        for (int d = 0; j < s.Count; j++)
        {
            if (s[j].Op("(")) d++;
            if (s[j].Op(")") && d-- == 0) break;
            if (d == 0 && (s[j].K == K.Word && s[j].Is(ListEnd))) break;
            if (d == 0 && s[j].Op(",")) starts.Add(j + 1);
        }
        starts.Add(j + 1);
        for (int k = starts.Count - 2; k >= 0; k--)
        {
            int b = starts[k], e = starts[k + 1] - 1;
            if (e - b < 3 || !s[b].Name || !s[b + 1].Op("=")) continue;
            var alias = s[b];
            s.Insert(e, alias); s.Insert(e, new Tok(K.Word, "as")); s.RemoveRange(b, 2);
        }
    }
}

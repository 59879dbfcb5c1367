// Part of the SQL Server stand-in (see Program.cs): a small SQL engine over the catalog views.
// SELECT list FROM view [AS] alias {[INNER | LEFT [OUTER]] JOIN view [AS] alias ON cond} [WHERE cond]
// [ORDER BY expr [ASC | DESC], ...], and EXEC sp_helptext. Expressions: literals, parameters, columns,
// +, unary -, /, =, <>, IN, IS NULL, AND, CASE WHEN, CAST(... AS VARCHAR), ISNULL and SCHEMA_NAME, with
// SQL's NULL rules and case-insensitive string comparison.
using System.Text.RegularExpressions;

using Row = System.Collections.Generic.Dictionary<string, object>;
using Env = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>;

class SqlError : Exception
{
    public int Number;
    public byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}

class Sql
{
    static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "ORDER", "BY", "AS", "JOIN", "INNER", "LEFT", "OUTER", "ON", "AND",
        "CASE", "WHEN", "THEN", "ELSE", "END", "IS", "NULL", "IN", "ASC", "DESC", "EXEC", "CAST"
    };
    /// <summary>
    /// Nothing here lexes '*', '&lt;' or '&gt;', so SELECT * and range comparisons, which SQL
    /// Server accepts, fail with a syntax error.
    /// </summary>
    static readonly Regex Lexer = new Regex(@"\s+|(?<s>N?'(?:[^']|'')*')|(?<n>\d+)|(?<b>\[[^\]]*\])|(?<i>[@#\w]+)|(?<o><>|[-+/=(),.;])");

    readonly List<(string Text, char Kind)> toks = new List<(string, char)>();
    readonly Catalog db;
    readonly IDictionary<string, object> parameters;
    int pos;

    public Sql(Catalog db, string text, IDictionary<string, object> parameters)
    {
        this.db = db;
        this.parameters = parameters;
        int at = 0;
        for (var m = Lexer.Match(text); m.Success && m.Index == at; at += m.Length, m = m.NextMatch())
            foreach (var kind in "snbio")
                if (m.Groups[kind.ToString()].Success)
                    toks.Add((m.Value, kind == 'i' && Keywords.Contains(m.Value) ? 'k' : kind));
        if (at < text.Length)
            throw Syntax(text.Substring(at, 1));
    }

    static SqlError Syntax(string near) => Keywords.Contains(near)
        ? new SqlError(156, $"Incorrect syntax near the keyword '{near}'.", 15)
        : new SqlError(102, $"Incorrect syntax near '{near}'.", 15);

    string Peek => pos < toks.Count ? toks[pos].Text : "";

    bool Accept(string text)
    {
        if (pos >= toks.Count || toks[pos].Kind == 'b' || toks[pos].Kind == 's' || !toks[pos].Text.Equals(text, StringComparison.OrdinalIgnoreCase))
            return false;
        pos++;
        return true;
    }

    void Expect(string text)
    {
        if (!Accept(text))
            throw Syntax(pos < toks.Count ? Peek : text);
    }

    string Name()
    {
        if (pos >= toks.Count || (toks[pos].Kind != 'i' && toks[pos].Kind != 'b'))
            throw Syntax(Peek);
        string t = toks[pos++].Text;
        return t[0] == '[' ? t.Substring(1, t.Length - 2) : t;
    }

    string MultiPartName()
    {
        string name = Name();
        while (Accept("."))
            name += "." + Name();
        return name;
    }

    /// <summary>Runs the statement: column names and rows.</summary>
    public (List<string> Names, List<object[]> Rows) Run()
    {
        (List<string>, List<object[]>) result;
        if (Accept("EXEC"))
        {
            string proc = MultiPartName();
            var arg = Expr();
            if (!proc.Equals("sp_helptext", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
            result = (new List<string> { "Text" }, db.HelpText(Str(arg(new Env()))));
        }
        else
            result = Select();
        Accept(";");
        if (pos < toks.Count)
            throw Syntax(Peek);
        return result;
    }

    (List<string>, List<object[]>) Select()
    {
        Expect("SELECT");
        var names = new List<string>();
        var items = new List<Func<Env, object>>();
        do
        {
            int start = pos;
            items.Add(Expr());
            bool column = (pos - start == 1 || (pos - start == 3 && toks[start + 1].Text == ".")) && "ib".Contains(toks[pos - 1].Kind);
            names.Add(Accept("AS") ? Name() : column ? toks[pos - 1].Text.Trim('[', ']') : "");
        } while (Accept(","));

        Expect("FROM");
        var envs = new List<Env>();
        var (alias, rows) = Source();
        foreach (var row in rows)
            envs.Add(new Env(StringComparer.OrdinalIgnoreCase) { [alias] = row });
        while (true)
        {
            bool left = Accept("LEFT");
            if (left)
                Accept("OUTER");
            else
                Accept("INNER");
            if (!Accept("JOIN"))
                break;
            (alias, rows) = Source();
            Expect("ON");
            var on = Expr();
            var joined = new List<Env>();
            foreach (var env in envs)
            {
                var matches = rows.Select(r => new Env(env, StringComparer.OrdinalIgnoreCase) { [alias] = r }).Where(e => True(on(e))).ToList();
                if (matches.Count == 0 && left)
                    matches.Add(new Env(env, StringComparer.OrdinalIgnoreCase) { [alias] = null });
                joined.AddRange(matches);
            }
            envs = joined;
        }

        if (Accept("WHERE"))
        {
            var where = Expr();
            envs = envs.Where(e => True(where(e))).ToList();
        }
        if (Accept("ORDER"))
        {
            Expect("BY");
            IOrderedEnumerable<Env> sorted = null;
            var comparer = Comparer<object>.Create((a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : Compare(a, b).Value);
            do
            {
                var key = Expr();
                bool desc = Accept("DESC");
                if (!desc)
                    Accept("ASC");
                sorted = sorted == null
                    ? (desc ? envs.OrderByDescending(key, comparer) : envs.OrderBy(key, comparer))
                    : (desc ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer));
            } while (Accept(","));
            envs = sorted.ToList();
        }
        return (names, envs.Select(e => items.Select(item => item(e)).ToArray()).ToList());
    }

    (string, List<Row>) Source()
    {
        string view = MultiPartName();
        if (!db.Views.TryGetValue(view, out var rows))
            throw new SqlError(208, $"Invalid object name '{view}'.");
        if (Accept("AS") || (pos < toks.Count && (toks[pos].Kind == 'i' || toks[pos].Kind == 'b')))
            return (Name(), rows);
        return (view.Substring(view.LastIndexOf('.') + 1), rows);
    }

    static bool True(object v) => v is bool b && b;

    static string Str(object v) => v switch { null => null, bool b => b ? "1" : "0", _ => v.ToString() };

    static long Num(object v) => v switch
    {
        bool b => b ? 1 : 0,
        long l => l,
        _ => long.TryParse(((string)v).Trim(), out long n) ? n
            : throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{v}' to data type int.")
    };

    /// <summary>Compares two values, null when either is NULL; text compares without case.</summary>
    static int? Compare(object a, object b)
    {
        if (a == null || b == null)
            return null;
        if (a is string sa && b is string sb)
            return string.Compare(sa.TrimEnd(), sb.TrimEnd(), StringComparison.OrdinalIgnoreCase);
        return Num(a).CompareTo(Num(b));
    }

    Func<Env, object> Expr()
    {
        var left = Predicate();
        while (Accept("AND"))
        {
            var a = left;
            var b = Predicate();
            left = e =>
            {
                object x = a(e), y = b(e);
                return Equals(x, false) || Equals(y, false) ? false : x == null || y == null ? null : (object)true;
            };
        }
        return left;
    }

    Func<Env, object> Predicate()
    {
        var left = Additive();
        if (Accept("IS"))
        {
            Expect("NULL");
            // Only IS NULL is parsed: IS NOT NULL and OR, which SQL Server has, end in a syntax
            // error here.
            return e => left(e) == null;
        }
        if (Accept("IN"))
        {
            Expect("(");
            var list = new List<Func<Env, object>>();
            do
                list.Add(Additive());
            while (Accept(","));
            Expect(")");
            return e =>
            {
                var results = list.Select(item => Compare(left(e), item(e))).ToList();
                return results.Contains(0) ? true : results.Contains(null) ? null : (object)false;
            };
        }
        foreach (var op in new[] { "=", "<>" })
            if (Accept(op))
            {
                var right = Additive();
                return e =>
                {
                    int? c = Compare(left(e), right(e));
                    return c == null ? null : (c == 0) == (op == "=");
                };
            }
        return left;
    }

    /// <summary>A left-associative operator; NULL when either side is.</summary>
    Func<Env, object> Operator(string op, Func<Func<Env, object>> operand, Func<object, object, object> apply)
    {
        var left = operand();
        while (Accept(op))
        {
            var (a, b) = (left, operand());
            left = e =>
            {
                object x = a(e), y = b(e);
                return x == null || y == null ? null : apply(x, y);
            };
        }
        return left;
    }

    /// <summary>
    /// Only '+' and '/' are binary operators here; a '-' or '*' between two operands, which SQL
    /// Server takes, is a syntax error.
    /// </summary>
    Func<Env, object> Additive() =>
        Operator("+", Divide, (x, y) => x is string sx && y is string sy ? sx + sy : Num(x) + Num(y));

    Func<Env, object> Divide() =>
        Operator("/", Primary, (x, y) => Num(y) == 0 ? throw new SqlError(8134, "Divide by zero error encountered.") : Num(x) / Num(y));

    Func<Env, object> Primary()
    {
        if (pos >= toks.Count)
            throw Syntax("");
        var (text, kind) = toks[pos];
        if (kind == 's')
        {
            pos++;
            string value = text.Substring(text.IndexOf('\'') + 1).TrimEnd('\'').Replace("''", "'");
            return e => value;
        }
        if (kind == 'n')
        {
            pos++;
            long value = long.Parse(text);
            return e => value;
        }
        if (Accept("-"))
        {
            var operand = Primary();
            return e => operand(e) == null ? null : -Num(operand(e));
        }
        if (Accept("("))
        {
            var inner = Expr();
            Expect(")");
            return inner;
        }
        if (Accept("NULL"))
            return e => null;
        if (Accept("CASE"))
        {
            var whens = new List<(Func<Env, object> When, Func<Env, object> Then)>();
            while (Accept("WHEN"))
            {
                var when = Expr();
                Expect("THEN");
                whens.Add((when, Expr()));
            }
            Func<Env, object> otherwise = Accept("ELSE") ? Expr() : e => null;
            Expect("END");
            return e => (whens.FirstOrDefault(w => True(w.When(e))).Then ?? otherwise)(e);
        }
        if (Accept("CAST"))
        {
            Expect("(");
            var value = Expr();
            Expect("AS");
            string type = Name();
            if (Accept("("))
            {
                // The length token is skipped and values are never cut; SQL Server cuts to that
                // length, and to 30 characters when CAST names no length.
                pos++;
                Expect(")");
            }
            Expect(")");
            if (!type.Equals("VARCHAR", StringComparison.OrdinalIgnoreCase) && !type.Equals("NVARCHAR", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(243, $"Type {type} is not a defined system type.");
            return e => Str(value(e));
        }
        if (kind == 'i' && text[0] == '@')
        {
            pos++;
            if (!parameters.TryGetValue(text, out var value))
                throw new SqlError(137, $"Must declare the scalar variable \"{text}\".", 15);
            return e => value;
        }
        string name = Name();
        if (Accept("("))
        {
            var args = new List<Func<Env, object>>();
            do
                args.Add(Expr());
            while (Accept(","));
            Expect(")");
            if (name.Equals("ISNULL", StringComparison.OrdinalIgnoreCase) && args.Count == 2)
                return e => args[0](e) ?? args[1](e);
            if (name.Equals("SCHEMA_NAME", StringComparison.OrdinalIgnoreCase) && args.Count == 1)
                return e => args[0](e) == null ? null : db.SchemaName(Num(args[0](e)));
            throw new SqlError(195, $"'{name}' is not a recognized built-in function name.", 15);
        }
        string alias = null;
        if (Accept("."))
        {
            alias = name;
            name = Name();
        }
        return e => Column(e, alias, name);
    }

    static object Column(Env env, string alias, string name)
    {
        Row row;
        if (alias != null)
        {
            if (!env.TryGetValue(alias, out row))
                throw new SqlError(4104, $"The multi-part identifier \"{alias}.{name}\" could not be bound.");
            if (row == null)
                return null;
        }
        else
        {
            var sources = env.Values.Where(r => r != null && r.ContainsKey(name)).ToList();
            if (sources.Count > 1)
                throw new SqlError(209, $"Ambiguous column name '{name}'.");
            // An unqualified column that exists only in a table a LEFT JOIN left without a match
            // is found in no row, so it raises 207 here where SQL Server gives NULL.
            row = sources.FirstOrDefault() ?? env.Values.FirstOrDefault();
        }
        if (row == null || !row.TryGetValue(name, out var value))
            throw new SqlError(207, $"Invalid column name '{name}'.");
        return value;
    }
}

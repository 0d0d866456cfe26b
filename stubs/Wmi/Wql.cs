// Stand-in for the WMI service's WQL: SELECT * | props FROM class [WHERE …] with =, <>, !=, <, >, <=,
// >=, LIKE, IS [NOT] NULL, AND, OR, NOT and parentheses (strings compared without regard to case);
// ASSOCIATORS OF {path} and REFERENCES OF {path} WHERE AssocClass / ResultClass / Role / ResultRole.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class Wql
    {
        sealed class Token
        {
            public char Kind;   // w word, s string, n number, o operator, p {path}, other: the symbol itself
            public string Text;
            public bool Is(string word) { return Kind == 'w' && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        }

        static readonly object Null = new object();

        public static List<Instance> Run(WmiNamespace ns, string query, out string[] only)
        {
            List<Token> t = Lex(query ?? "");
            int at = 0;
            Func<Token> next = () => at < t.Count ? t[at++] : new Token { Kind = ' ', Text = "" };
            Func<string, bool> take = w => { if (at < t.Count && t[at].Is(w)) { at++; return true; } return false; };
            only = null;
            Token first = next();
            if (first.Is("select"))
            {
                List<string> props = new List<string>();
                for (Token p = next(); !p.Is("from"); p = next())
                {
                    if (p.Kind == 'w') props.Add(p.Text);
                    else if (p.Kind != '*' && p.Kind != ',') throw new ManagementException(ManagementStatus.InvalidQuery);
                }
                if (props.Count > 0) only = props.ToArray();
                Token cls = next();
                Func<Instance, bool> cond = take("where") ? Or(t, ref at) : (i => true);
                if (cls.Kind != 'w' || at < t.Count) throw new ManagementException(ManagementStatus.InvalidQuery);
                return ns.Of(cls.Text).Where(cond).ToList();
            }
            bool associators = first.Is("associators");
            if (!(associators || first.Is("references")) || !take("of") || at >= t.Count || t[at].Kind != 'p')
                throw new ManagementException(ManagementStatus.InvalidQuery);
            ManagementPath path = new ManagementPath(next().Text);
            Dictionary<string, string> opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            take("where");
            while (at < t.Count)
            {
                string name = next().Text, value = "";
                if (at < t.Count && t[at].Kind == 'o' && t[at].Text == "=")
                {
                    at++;
                    value = next().Text;
                }
                opt[name] = value;
            }
            WmiNamespace where = path.NamespacePath == "" ? ns : ns.Machine.Namespace(path.NamespacePath);
            Instance x = where.Find(path);
            if (x == null) throw new ManagementException(ManagementStatus.NotFound);
            // In this stub, only ResultClass, AssocClass, ResultRole and Role are read from the
            // options. Any other option after WHERE, such as ClassDefsOnly or KeysOnly, is parsed
            // and then ignored. WMI honours these options; for example, ClassDefsOnly returns
            // class definitions instead of instances.
            Func<string, string> o = k => opt.ContainsKey(k) && opt[k] != "" ? opt[k] : null;
            return associators
                ? ns.Machine.Related(x, o("ResultClass"), o("AssocClass"), o("ResultRole"), o("Role"))
                : ns.Machine.Relationships(x, o("ResultClass"), o("Role"));
        }

        static Func<Instance, bool> Or(List<Token> t, ref int at)
        {
            Func<Instance, bool> left = And(t, ref at);
            while (at < t.Count && t[at].Is("or"))
            {
                at++;
                Func<Instance, bool> l = left, r = And(t, ref at);
                left = i => l(i) || r(i);
            }
            return left;
        }

        static Func<Instance, bool> And(List<Token> t, ref int at)
        {
            Func<Instance, bool> left = Not(t, ref at);
            while (at < t.Count && t[at].Is("and"))
            {
                at++;
                Func<Instance, bool> l = left, r = Not(t, ref at);
                left = i => l(i) && r(i);
            }
            return left;
        }

        static Func<Instance, bool> Not(List<Token> t, ref int at)
        {
            if (at < t.Count && t[at].Is("not"))
            {
                at++;
                Func<Instance, bool> f = Not(t, ref at);
                return i => !f(i);
            }
            if (at < t.Count && t[at].Kind == '(')
            {
                at++;
                Func<Instance, bool> f = Or(t, ref at);
                if (at >= t.Count || t[at++].Kind != ')') throw new ManagementException(ManagementStatus.InvalidQuery);
                return f;
            }
            if (at + 2 > t.Count) throw new ManagementException(ManagementStatus.InvalidQuery);
            Token a = t[at++], op = t[at++];
            if (op.Is("is"))
            {
                bool not = at < t.Count && t[at].Is("not");
                if (not) at++;
                if (at >= t.Count || !t[at++].Is("null")) throw new ManagementException(ManagementStatus.InvalidQuery);
                return i => (Value(i, a.Text) == null) != not;
            }
            // Only the comparison operators and LIKE get past this check. WQL's ISA operator,
            // which WMI accepts in a WHERE clause, is rejected in this stub as an invalid query.
            if (at >= t.Count || (op.Kind != 'o' && !op.Is("like"))) throw new ManagementException(ManagementStatus.InvalidQuery);
            Token b = t[at++];
            string oper = op.Kind == 'o' ? op.Text : "like";
            if (a.Kind != 'w' || Literal(a) != null)
            {
                Token s = a; a = b; b = s;
                oper = oper == "<" ? ">" : oper == ">" ? "<" : oper == "<=" ? ">=" : oper == ">=" ? "<=" : oper;
            }
            object lit = Literal(b);
            if (a.Kind != 'w' || lit == null) throw new ManagementException(ManagementStatus.InvalidQuery);
            return i => Compare(Value(i, a.Text), oper, lit);
        }

        static object Literal(Token t)
        {
            if (t.Kind == 's') return t.Text;
            if (t.Kind == 'n') return decimal.Parse(t.Text, CultureInfo.InvariantCulture);
            if (t.Is("true")) return true;
            if (t.Is("false")) return false;
            if (t.Is("null")) return Null;
            return null;
        }

        static object Value(Instance i, string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "__CLASS": return i.Class;
                case "__PATH": return i.Path;
                case "__RELPATH": return i.Ns.RelPath(i);
                default: return i.Props.Get(name);
            }
        }

        static bool Compare(object v, string op, object lit)
        {
            if (lit == Null) return op == "=" ? v == null : (op == "<>" || op == "!=") && v != null;
            if (v == null || v is Array) return false;
            int c;
            decimal n;
            if (v is bool)
                c = ((bool)v).CompareTo(lit is bool ? (bool)lit : Cim.Text(lit) == "1" || Cim.Text(lit).Equals("true", StringComparison.OrdinalIgnoreCase));
            else if (!(v is string) && !(v is char) && decimal.TryParse(Cim.Text(lit), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                c = System.Convert.ToDecimal(v, CultureInfo.InvariantCulture).CompareTo(n);
            else if (op == "like")
                return Regex.IsMatch(Cim.Text(v), Like(Cim.Text(lit)), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            else
                c = string.Compare(Cim.Text(v), Cim.Text(lit), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return c == 0;
                case "<>":
                case "!=": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
                default: return false;
            }
        }

        static string Like(string pattern)
        {
            StringBuilder r = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char ch = pattern[i];
                if (ch == '%') r.Append(".*");
                else if (ch == '_') r.Append('.');
                else if (ch == '[')
                {
                    int end = pattern.IndexOf(']', i + 1);
                    if (end < 0) end = pattern.Length - 1;
                    r.Append('[').Append(pattern.Substring(i + 1, end - i - 1).Replace("\\", "\\\\")).Append(']');
                    i = end;
                }
                else r.Append(Regex.Escape(ch.ToString()));
            }
            return r.Append('$').ToString();
        }

        static List<Token> Lex(string q)
        {
            List<Token> list = new List<Token>();
            for (int i = 0; i < q.Length;)
            {
                char ch = q[i];
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                StringBuilder s = new StringBuilder();
                if (ch == '{')
                {
                    int end = q.IndexOf('}', i);
                    if (end < 0) throw new ManagementException(ManagementStatus.InvalidQuery);
                    list.Add(new Token { Kind = 'p', Text = q.Substring(i + 1, end - i - 1).Trim() });
                    i = end + 1;
                }
                else if (ch == '\'' || ch == '"')
                {
                    for (i++; i < q.Length && q[i] != ch; i++)
                    {
                        if (q[i] == '\\' && i + 1 < q.Length) i++;
                        s.Append(q[i]);
                    }
                    i++;
                    list.Add(new Token { Kind = 's', Text = s.ToString() });
                }
                else if (char.IsDigit(ch) || (ch == '-' && i + 1 < q.Length && char.IsDigit(q[i + 1])))
                {
                    for (s.Append(ch), i++; i < q.Length && (char.IsDigit(q[i]) || q[i] == '.'); i++) s.Append(q[i]);
                    list.Add(new Token { Kind = 'n', Text = s.ToString() });
                }
                else if (char.IsLetter(ch) || ch == '_')
                {
                    for (; i < q.Length && (char.IsLetterOrDigit(q[i]) || q[i] == '_'); i++) s.Append(q[i]);
                    list.Add(new Token { Kind = 'w', Text = s.ToString() });
                }
                else if ("<>!=".IndexOf(ch) >= 0)
                {
                    string two = i + 1 < q.Length ? q.Substring(i, 2) : "";
                    string op = two == "<>" || two == "!=" || two == "<=" || two == ">=" ? two : ch.ToString();
                    if (op == "!") throw new ManagementException(ManagementStatus.InvalidQuery);
                    list.Add(new Token { Kind = 'o', Text = op });
                    i += op.Length;
                }
                else if ("(),*".IndexOf(ch) >= 0)
                {
                    list.Add(new Token { Kind = ch, Text = ch.ToString() });
                    i++;
                }
                else throw new ManagementException(ManagementStatus.InvalidQuery);
            }
            return list;
        }
    }
}

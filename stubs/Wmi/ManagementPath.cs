// Stand-in for System.Management.ManagementPath: reads and writes WMI object paths of the form
// \\server\namespace:Class.Key="value",Key2=2 (or Class=@ for a singleton, or a bare namespace).
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace System.Management
{
    public class ManagementPath
    {
        string server = "", nsPath = "", className = "";
        bool singleton;
        readonly List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
        readonly List<bool> quoted = new List<bool>();

        public ManagementPath() { }

        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path
        {
            get
            {
                string s = server != "" ? @"\\" + server + (nsPath != "" ? @"\" + nsPath : "") : nsPath;
                string o = RelativePath;
                return o == "" ? s : s == "" ? o : s + ":" + o;
            }
            set
            {
                server = nsPath = "";
                SetObject("");
                string rest = value ?? "";
                bool hasServer = rest.StartsWith(@"\\") || rest.StartsWith("//");
                if (hasServer)
                {
                    int s = rest.IndexOfAny(new[] { '\\', '/' }, 2);
                    server = s < 0 ? rest.Substring(2) : rest.Substring(2, s - 2);
                    rest = s < 0 ? "" : rest.Substring(s + 1);
                }
                int limit = rest.IndexOfAny(new[] { '.', '=', '"', '\'' });
                string head = limit < 0 ? rest : rest.Substring(0, limit);
                int colon = head.LastIndexOf(':');
                if (colon >= 0)
                {
                    nsPath = head.Substring(0, colon).Replace('/', '\\');
                    SetObject(rest.Substring(colon + 1));
                }
                else if (hasServer || head.IndexOfAny(new[] { '\\', '/' }) >= 0) nsPath = rest.Replace('/', '\\');
                else SetObject(rest);
            }
        }

        public string RelativePath
        {
            get
            {
                if (singleton) return className + "=@";
                if (keys.Count == 0) return className;
                return className + "." + string.Join(",", keys.Select((k, i) => (k.Key == "" ? "" : k.Key + "=") + (quoted[i] ? Quote(k.Value) : k.Value)));
            }
            set { SetObject(value ?? ""); }
        }

        public string ClassName
        {
            get { return className; }
            set { SetObject(value ?? ""); }
        }

        public string NamespacePath
        {
            get { return nsPath; }
            set { nsPath = (value ?? "").Replace('/', '\\').Trim('\\'); }
        }

        public string Server
        {
            get { return server; }
            set { server = value ?? ""; }
        }

        public bool IsInstance { get { return keys.Count > 0 || singleton; } }
        public bool IsSingleton { get { return singleton; } }

        public void SetAsClass()
        {
            keys.Clear();
            quoted.Clear();
            singleton = false;
        }

        public override string ToString()
        {
            return Path;
        }

        public ManagementPath Clone()
        {
            return new ManagementPath(Path);
        }

        /// <summary>Key names and unescaped values; a key written without its name has name "".</summary>
        internal List<KeyValuePair<string, string>> KeyValues { get { return keys.ToList(); } }

        /// <summary>Class.Key="value",... with strings quoted and escaped, numbers as they are.</summary>
        internal static string Compose(string cls, IEnumerable<KeyValuePair<string, object>> keyValues)
        {
            List<string> parts = keyValues.Select(k => k.Key + "=" + (k.Value is string || k.Value is char || k.Value == null
                ? Quote(Convert.ToString(k.Value)) : Cim.Text(k.Value))).ToList();
            return parts.Count == 0 ? cls + "=@" : cls + "." + string.Join(",", parts);
        }

        static string Quote(string v)
        {
            return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        void SetObject(string obj)
        {
            SetAsClass();
            int dot = obj.IndexOf('.'), eq = obj.IndexOf('=');
            if (obj.EndsWith("=@"))
            {
                className = obj.Substring(0, obj.Length - 2);
                singleton = true;
                return;
            }
            int start = dot >= 0 && (eq < 0 || dot < eq) ? dot : eq;
            className = start < 0 ? obj : obj.Substring(0, start);
            if (start < 0) return;
            int i = start == dot ? dot + 1 : start;
            while (i < obj.Length)
            {
                int e = obj.IndexOf('=', i);
                // Only a key without "=" throws here, and it throws ArgumentException;
                // System.Management throws ArgumentOutOfRangeException for a path it cannot parse,
                // while this stub accepts other malformed text such as an unclosed quote.
                if (e < 0) throw new ArgumentException("Invalid object path: " + obj);
                string name = obj.Substring(i, e - i).Trim();
                i = e + 1;
                StringBuilder v = new StringBuilder();
                bool q = i < obj.Length && (obj[i] == '"' || obj[i] == '\'');
                if (q)
                {
                    char end = obj[i++];
                    for (; i < obj.Length && obj[i] != end; i++)
                    {
                        if (obj[i] == '\\' && i + 1 < obj.Length) i++;
                        v.Append(obj[i]);
                    }
                    i++;
                }
                else for (; i < obj.Length && obj[i] != ','; i++) v.Append(obj[i]);
                keys.Add(new KeyValuePair<string, string>(name, q ? v.ToString() : v.ToString().Trim()));
                quoted.Add(q);
                while (i < obj.Length && (obj[i] == ',' || obj[i] == ' ')) i++;
            }
        }
    }
}

// Part of the WMI stand-in (see Management.cs): the repository folder named by WMI_REPOSITORY, the WQL queries
// run over it, and the call handed to the provider classes under Providers/.
//   <WMI_REPOSITORY>/root/CIMV2/secRMM/                 a namespace (folder names match case-insensitively)
//   <WMI_REPOSITORY>/root/CIMV2/secRMM/<Class>.xml       the class and its instances:
//     <Instances><Instance><P N="Name">value</P><P N="Count" T="uint32">5</P><P N="Gone"/></Instance></Instances>
//   T is the CIM type (string when absent); <P N="x"/> is null, <P N="x"></P> is "".
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    // What a provider method gets: Providers/<Class>.cs holds "public static void <Method>(ProviderCall call)".
    public sealed class ProviderCall
    {
        internal ProviderCall(ManagementScope scope, string className, ManagementObject instance, ManagementBaseObject inParams)
        { Scope = scope; ClassName = className; Instance = instance; In = inParams; }
        public ManagementScope Scope { get; }
        public string Namespace => Scope.Namespace;
        public string ClassName { get; }
        public ManagementObject Instance { get; }          // null for a static method
        public ManagementBaseObject In { get; }
        public ManagementBaseObject Out { get; } = new ManagementBaseObject(true);
        // An in-parameter's value, null when not set.
        public object Arg(string name) { foreach (PropertyData p in In.Properties) if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value; return null; }
    }

    public static class WmiRepository
    {
        public static string Root => Environment.GetEnvironmentVariable("WMI_REPOSITORY");

        public static string NormalizeNamespace(string path)
        {
            string s = (path ?? "").Replace('/', '\\');
            if (s.StartsWith(@"\\")) { int i = s.IndexOf('\\', 2); s = i < 0 ? "" : s.Substring(i + 1); }
            int c = s.IndexOf(':');
            return (c < 0 ? s : s.Substring(0, c)).Trim('\\');
        }

        // The namespace's folder, or null when it isn't there.
        // (create: makes the folders that are missing).
        public static string NamespaceFolder(string ns, bool create = false)
        {
            string dir = Root;
            if (string.IsNullOrEmpty(dir) || !(create || Directory.Exists(dir))) return null;
            foreach (string part in NormalizeNamespace(ns).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Directory.Exists(dir) ? Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase)) : null;
                if (next == null && !create) return null;
                dir = next ?? Directory.CreateDirectory(Path.Combine(dir, part)).FullName;
            }
            return dir;
        }

        static string ClassFile(string ns, string className)
        {
            string dir = NamespaceFolder(ns);
            return dir == null ? null : Directory.GetFiles(dir, "*.xml").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), className, StringComparison.OrdinalIgnoreCase));
        }

        // A class is there when its file is, or when its provider declares this namespace (const string Namespace) and,
        // for a provider that keeps its state in a folder of its name (StateFolder), that folder is there.
        public static bool ClassExists(string ns, string className)
        {
            if (ClassFile(ns, className) != null) return true;
            Type provider = ProviderType(className);
            var f = provider?.GetField("Namespace");
            return f != null && NamespaceFolder(provider.GetMethod("StateFolder") == null ? ns : ns + @"\" + provider.Name) != null
                && string.Equals((string)f.GetValue(null), NormalizeNamespace(ns), StringComparison.OrdinalIgnoreCase);
        }

        public static Type ProviderType(string className) =>
            typeof(WmiRepository).Assembly.GetTypes().FirstOrDefault(t => t.Namespace == "System.Management.Providers" && string.Equals(t.Name, className, StringComparison.OrdinalIgnoreCase));

        public static List<Dictionary<string, object>> ReadInstances(string ns, string className)
        {
            var list = new List<Dictionary<string, object>>();
            string file = ClassFile(ns, className);
            if (file == null) return list;
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(file);
            foreach (XmlElement inst in doc.DocumentElement.SelectNodes("Instance"))
            {
                var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlElement p in inst.SelectNodes("P"))
                    d[p.GetAttribute("N")] = p.IsEmpty ? null : FromText(p.InnerText, p.GetAttribute("T"));
                list.Add(d);
            }
            return list;
        }

        public static void WriteInstances(string ns, string className, IEnumerable<IDictionary<string, object>> instances)
        {
            string dir = NamespaceFolder(ns, true);
            var doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("Instances"));
            foreach (var inst in instances)
            {
                XmlElement e = (XmlElement)root.AppendChild(doc.CreateElement("Instance"));
                foreach (var kv in inst)
                {
                    XmlElement p = (XmlElement)e.AppendChild(doc.CreateElement("P"));
                    p.SetAttribute("N", kv.Key);
                    if (kv.Value == null) continue;
                    string t = TypeName(kv.Value);
                    if (t != "string") p.SetAttribute("T", t);
                    p.InnerText = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    p.IsEmpty = false;
                }
            }
            var settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize };
            using (var w = XmlWriter.Create(ClassFile(ns, className) ?? Path.Combine(dir, className + ".xml"), settings)) doc.Save(w);
        }

        static readonly string[] s_types = { "string", "boolean", "uint8", "uint16", "uint32", "uint64", "sint8", "sint16", "sint32", "sint64", "real32", "real64" };
        static readonly Type[] s_clr = { typeof(string), typeof(bool), typeof(byte), typeof(ushort), typeof(uint), typeof(ulong), typeof(sbyte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double) };

        static object FromText(string text, string cimType)
        {
            int i = Array.IndexOf(s_types, cimType == "" ? "string" : cimType.ToLowerInvariant());
            return i <= 0 ? text : Convert.ChangeType(text, s_clr[i], CultureInfo.InvariantCulture);
        }

        static string TypeName(object value) { int i = Array.IndexOf(s_clr, value.GetType()); return i < 0 ? "string" : s_types[i]; }
    }

    // WQL over the repository: SELECT props|* FROM Class [WHERE p = 'v' [AND q = 3 ...]],
    // SELECT * FROM Meta_Class WHERE __Class = 'X' and ASSOCIATORS OF (below). Values compare case-insensitively, as WMI's strings do.
    static class WmiQuery
    {
        static readonly Regex s_select = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex s_cond = new Regex(@"\G\s*(?:AND\s+)?(?<p>\w+)\s*=\s*(?:'(?<v>(?:[^'\\]|\\.)*)'|""(?<v>(?:[^""\\]|\\.)*)""|(?<v>[\w.+-]+))\s*", RegexOptions.IgnoreCase);

        // ASSOCIATORS OF {Class.Key='v'} WHERE ResultClass = R: the R instances whose property named Class holds v
        // (e.g. a Win32_DiskPartition with <P N="Win32_LogicalDisk">E:</P>); v is taken as written or unescaped.
        static readonly Regex s_assoc = new Regex(@"^\s*ASSOCIATORS\s+OF\s+\{(?<cls>\w+)\.\w+\s*=\s*'(?<v>(?:[^'\\]|\\.)*)'\s*\}\s+WHERE\s+ResultClass\s*=\s*(?<r>\w+)\s*$", RegexOptions.IgnoreCase);

        internal static List<ManagementBaseObject> Run(ManagementScope scope, string query)
        {
            Match a = s_assoc.Match(query ?? "");
            if (a.Success)
            {
                string v = a.Groups["v"].Value, source = a.Groups["cls"].Value, r = a.Groups["r"].Value;
                if (!WmiRepository.ClassExists(scope.Namespace, r)) throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class ");
                // Unlike WMI, which follows association class instances, this stub keeps the
                // ResultClass instances whose property named after the source class holds the key
                // value, as written or unescaped. The key's own property name is ignored.
                return Instances(scope, r).Where(i => i.TryGetValue(source, out object s) && s is string t && (string.Equals(t, v, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t, Regex.Replace(v, @"\\(.)", "$1"), StringComparison.OrdinalIgnoreCase))).Select(i => (ManagementBaseObject)new ManagementObject(scope, r, i)).ToList();
            }
            Match m = s_select.Match(query ?? "");
            var conds = new List<KeyValuePair<string, string>>();
            int end = 0;
            if (m.Success && m.Groups["where"].Success)
                for (Match c = s_cond.Match(m.Groups["where"].Value); c.Success && c.Index == end; c = c.NextMatch())
                {
                    conds.Add(new KeyValuePair<string, string>(c.Groups["p"].Value, Regex.Replace(c.Groups["v"].Value, @"\\(.)", "$1")));
                    end += c.Length;
                }
            // Only property = value tests joined by AND are parsed, with the value quoted or bare
            // and backslash escapes removed. Unlike WMI's WQL, a WHERE that holds OR, LIKE, <, >
            // or parentheses stops the parse before the end of the clause, so the query throws
            // InvalidQuery instead of running.
            if (!m.Success || (m.Groups["where"].Success && end != m.Groups["where"].Length))
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");

            string cls = m.Groups["cls"].Value;
            var result = new List<ManagementBaseObject>();
            if (string.Equals(cls, "Meta_Class", StringComparison.OrdinalIgnoreCase))
            {
                var byName = conds.Where(c => string.Equals(c.Key, "__Class", StringComparison.OrdinalIgnoreCase)).ToList();
                // A Meta_Class query answers only a lone __Class = 'X' test. Unlike WMI, which
                // lists classes for other conditions or for no WHERE at all, any other form gives
                // an empty result here.
                if (byName.Count == 1 && conds.Count == 1 && WmiRepository.ClassExists(scope.Namespace, byName[0].Value))
                    result.Add(new ManagementClass(scope, new ManagementPath(byName[0].Value), null));
                return result;
            }
            if (!WmiRepository.ClassExists(scope.Namespace, cls))
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class ");

            string[] props = m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            foreach (var inst in Instances(scope, cls))
            {
                if (!conds.All(c => inst.TryGetValue(c.Key, out object v) && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), c.Value, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var shown = props.Contains("*") ? inst : inst.Where(kv => props.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(kv => kv.Key, kv => kv.Value);
                result.Add(new ManagementObject(scope, cls, shown));
            }
            return result;
        }

        // The class file's instances, then those its provider makes (public static IEnumerable<IDictionary<string, object>> Instances(ManagementScope)).
        static IEnumerable<IDictionary<string, object>> Instances(ManagementScope scope, string cls)
        {
            MethodInfo live = WmiRepository.ProviderType(cls)?.GetMethod("Instances", BindingFlags.Public | BindingFlags.Static);
            var fromProvider = live == null ? Enumerable.Empty<IDictionary<string, object>>() : (IEnumerable<IDictionary<string, object>>)live.Invoke(null, new object[] { scope });
            return WmiRepository.ReadInstances(scope.Namespace, cls).Cast<IDictionary<string, object>>().Concat(fromProvider);
        }
    }
}

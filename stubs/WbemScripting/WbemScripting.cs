// Stand-in for the WMI scripting COM type library (wbemdisp, WbemScripting): SWbemLocator.ConnectServer and
// SWbemServices.ExecQuery answer from the same repository folder as the System.Management stand-in (WMI_REPOSITORY;
// every server name maps to it). Besides the plain SELECT it evaluates the two-class join
//   SELECT a.p, b.q | a.* | * FROM ClassA a JOIN ClassB b ON a.x = b.y [WHERE a.p = 'v' [AND b.q = 3]]
// whose rows hold one embedded object per alias, as WMI gives them. Only the members the parts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WbemScripting
{
    public enum WbemAuthenticationLevelEnum
    {
        wbemAuthenticationLevelDefault = 0, wbemAuthenticationLevelNone = 1, wbemAuthenticationLevelConnect = 2,
        wbemAuthenticationLevelCall = 3, wbemAuthenticationLevelPkt = 4, wbemAuthenticationLevelPktIntegrity = 5,
        wbemAuthenticationLevelPktPrivacy = 6
    }

    public class SWbemSecurity
    {
        public WbemAuthenticationLevelEnum AuthenticationLevel { get; set; }
    }

    public class SWbemLocator
    {
        /// <summary>
        /// AuthenticationLevel is only stored; ConnectServer never reads it.
        /// </summary>
        public SWbemSecurity Security_ { get; } = new SWbemSecurity();

        // Fails as WMI does when the namespace isn't there (0x8004100E).
        public SWbemServices ConnectServer(string strServer = ".", string strNamespace = "", string strUser = "", string strPassword = "",
            string strLocale = "", string strAuthority = "", int iSecurityFlags = 0, object objWbemNamedValueSet = null)
        {
            // strUser, strPassword, strAuthority, the locale and the flags are not used, so no
            // credentials are checked.
            string ns = WmiRepository.NormalizeNamespace(strNamespace);
            if (WmiRepository.NamespaceFolder(ns) == null) throw new COMException("Invalid namespace ", unchecked((int)0x8004100E));
            return new SWbemServices(ns);
        }
    }

    public class SWbemServices
    {
        static readonly Regex s_join = new Regex(@"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+(?<c1>\w+)\s+(?<a1>\w+)\s+(?:INNER\s+)?JOIN\s+(?<c2>\w+)\s+(?<a2>\w+)\s+ON\s+(?<l>\w+\.\w+)\s*=\s*(?<r>\w+\.\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex s_cond = new Regex(@"^\s*(?<a>\w+)\.(?<p>\w+)\s*=\s*(?:'(?<v>[^']*)'|(?<v>[\w.+-]+))\s*$");
        readonly string m_namespace;

        internal SWbemServices(string ns) { m_namespace = ns; }

        /// <summary>
        /// strQueryLanguage and iFlags are not used; all matching rows are read before the set is
        /// returned.
        /// </summary>
        public SWbemObjectSet ExecQuery(string strQuery, string strQueryLanguage = "WQL", int iFlags = 16, object objWbemNamedValueSet = null)
        {
            Match m = s_join.Match(strQuery ?? "");
            if (!m.Success)
            {
                // A plain SELECT goes to the System.Management stand-in.
                try
                {
                    var searcher = new ManagementObjectSearcher(new ManagementScope(m_namespace), new ObjectQuery(strQuery));
                    return new SWbemObjectSet(searcher.Get().Cast<ManagementBaseObject>()
                        .Select(o => new SWbemObject(o.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase))));
                }
                catch (ManagementException e) { throw new COMException(e.Message, (int)e.ErrorCode); }
            }

            string a1 = m.Groups["a1"].Value, a2 = m.Groups["a2"].Value;
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [a1] = m.Groups["c1"].Value, [a2] = m.Groups["c2"].Value };
            var conds = m.Groups["where"].Success
                ? Regex.Split(m.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c => s_cond.Match(c)).ToList()
                : new List<Match>();
            string[] cols = m.Groups["cols"].Value.Split(',').Select(c => c.Trim()).ToArray();
            string[] l = m.Groups["l"].Value.Split('.'), r = m.Groups["r"].Value.Split('.');
            if (aliases.Count != 2 || conds.Any(c => !c.Success || !aliases.ContainsKey(c.Groups["a"].Value)) || !aliases.ContainsKey(l[0]) || !aliases.ContainsKey(r[0])
                || cols.Any(c => c != "*" && !(c.Split('.').Length == 2 && aliases.ContainsKey(c.Split('.')[0]))))
                throw new COMException("Invalid query ", unchecked((int)0x80041017));
            if (aliases.Values.Any(c => !WmiRepository.ClassExists(m_namespace, c)))
                throw new COMException("Invalid class ", unchecked((int)0x80041010));

            var rows = new List<SWbemObject>();
            foreach (var x in WmiRepository.ReadInstances(m_namespace, aliases[a1]))
                foreach (var y in WmiRepository.ReadInstances(m_namespace, aliases[a2]))
                {
                    var row = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase) { [a1] = x, [a2] = y };
                    if (!Same(Value(row, l), Value(row, r)) || !conds.All(c => Same(Value(row, new[] { c.Groups["a"].Value, c.Groups["p"].Value }), c.Groups["v"].Value)))
                        continue;
                    var shown = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var alias in new[] { a1, a2 })
                    {
                        var props = row[alias].Where(kv => cols.Any(c => c == "*" || string.Equals(c, alias + ".*", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(c, alias + "." + kv.Key, StringComparison.OrdinalIgnoreCase)));
                        if (props.Any()) shown[alias] = new SWbemObject(props.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase));
                    }
                    rows.Add(new SWbemObject(shown));
                }
            return new SWbemObjectSet(rows);
        }

        static object Value(Dictionary<string, Dictionary<string, object>> row, string[] aliasAndProp) =>
            row[aliasAndProp[0]].TryGetValue(aliasAndProp[1], out object v) ? v : null;

        // WMI's string comparisons ignore case.
        static bool Same(object a, object b) =>
            a != null && b != null && string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only enumeration is offered; the COM set's Count and ItemIndex members are missing.
    /// </summary>
    public class SWbemObjectSet : IEnumerable
    {
        readonly List<SWbemObject> m_objects;
        internal SWbemObjectSet(IEnumerable<SWbemObject> objects) { m_objects = objects.ToList(); }
        public IEnumerator GetEnumerator() => m_objects.GetEnumerator();
    }

    public class SWbemObject
    {
        /// <summary>
        /// Holds only property values, without the COM object's Path_, Methods_ or Put_.
        /// </summary>
        internal SWbemObject(IDictionary<string, object> values) { Properties_ = new SWbemPropertySet(values); }
        public SWbemPropertySet Properties_ { get; }
    }

    public class SWbemPropertySet
    {
        readonly IDictionary<string, object> m_values;
        internal SWbemPropertySet(IDictionary<string, object> values) { m_values = values; }

        // Not found (0x80041002) for a property the object doesn't hold.
        public SWbemProperty Item(string strName, int iFlags = 0)
        {
            if (!m_values.TryGetValue(strName, out object v)) throw new COMException("Not found ", unchecked((int)0x80041002));
            return new SWbemProperty(v);
        }
    }

    public class SWbemProperty
    {
        internal SWbemProperty(object value) { Value = value; }
        /// <summary>
        /// Read-only, where the COM property's Value can also be set.
        /// </summary>
        public object Value { get; }
    }
}

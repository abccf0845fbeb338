// Stand-in for WMI (the framework's System.Management), which Mono leaves unimplemented, and for the product's
// WMI providers behind it. Classes and instances live in a repository folder (WmiRepository.cs); provider methods
// are plain code under Providers/. Only the members the parts call.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace System.Management
{
    public enum AuthenticationLevel { Default = 0, None = 1, Connect = 2, Call = 3, Packet = 4, PacketIntegrity = 5, PacketPrivacy = 6, Unchanged = -1 }
    public enum ImpersonationLevel { Default = 0, Anonymous = 1, Identify = 2, Impersonate = 3, Delegate = 4 }

    public enum ManagementStatus
    {
        NoError = 0, Failed = unchecked((int)0x80041001), NotFound = unchecked((int)0x80041002),
        ProviderFailure = unchecked((int)0x80041004), InvalidParameter = unchecked((int)0x80041008),
        InvalidNamespace = unchecked((int)0x8004100E), InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017), InvalidMethod = unchecked((int)0x8004102E)
    }

    public class ManagementException : SystemException
    {
        public ManagementException(ManagementStatus status, string message) : base(message) { ErrorCode = status; }
        public ManagementStatus ErrorCode { get; }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; } = ImpersonationLevel.Impersonate;
        public bool EnablePrivileges { get; set; }
    }

    public class ObjectGetOptions { }
    public class PutOptions { }
    public class InvokeMethodOptions { }

    public class ManagementPath
    {
        public ManagementPath() { }
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
        // "\\.\root\cimv2:Class.Key='v'" -> root\cimv2 and Class; "Class" alone -> no namespace.
        public string NamespacePath { get { int i = (Path ?? "").IndexOf(':'); return i < 0 ? "" : Path.Substring(0, i); } }
        public string ClassName { get { string s = (Path ?? "").Substring((Path ?? "").IndexOf(':') + 1); int i = s.IndexOf('.'); return i < 0 ? s : s.Substring(0, i); } }
        public override string ToString() => Path ?? "";
    }

    public class ManagementScope
    {
        public ManagementScope() : this(@"root\cimv2") { }
        public ManagementScope(string path) : this(path, null) { }
        /// <summary>
        /// The options are stored but never read, because Connect checks only the namespace folder.
        /// A user name, password or authority therefore changes nothing here, whereas WMI uses them
        /// to log on to the target machine.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options) { Path = new ManagementPath(path); Options = options ?? new ConnectionOptions(); }
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public bool IsConnected { get; private set; }
        // The namespace without the machine part: \\server\root\sms -> root\sms (every machine is this repository).
        public string Namespace => WmiRepository.NormalizeNamespace(Path.Path);

        // Fails as on a machine without the namespace (no repository, or no folder for it).
        public void Connect()
        {
            if (WmiRepository.NamespaceFolder(Namespace) == null)
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace ");
            IsConnected = true;
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly List<PropertyData> m_list = new List<PropertyData>();
        // Open collections (method parameters, new instances) take any name; others hold their class's properties.
        internal bool Open;
        public int Count => m_list.Count;
        public PropertyData this[string name]
        {
            get
            {
                PropertyData p = m_list.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (p != null) return p;
                if (!Open) throw new ManagementException(ManagementStatus.NotFound, "Not found ");
                p = new PropertyData(name, null);
                m_list.Add(p);
                return p;
            }
        }
        internal void Set(string name, object value) { bool o = Open; Open = true; this[name].Value = value; Open = o; }
        public IEnumerator GetEnumerator() => m_list.GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(bool open) { Properties = new PropertyDataCollection { Open = open }; }
        internal ManagementBaseObject(IDictionary<string, object> values) : this(false) { foreach (var kv in values) Properties.Set(kv.Key, kv.Value); }
        public PropertyDataCollection Properties { get; }
        public object this[string propertyName] { get => Properties[propertyName].Value; set => Properties[propertyName].Value = value; }
        public object GetPropertyValue(string propertyName) => this[propertyName];
        public void SetPropertyValue(string propertyName, object propertyValue) => this[propertyName] = propertyValue;
        internal Dictionary<string, object> ToDictionary()
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyData p in Properties) d[p.Name] = p.Value;
            return d;
        }
        /// <summary>
        /// This does nothing here, whereas WMI's objects release their underlying COM object on
        /// Dispose.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementScope m_scope;
        internal string m_className;
        internal ManagementObject(ManagementScope scope, string className, bool open) : base(open) { m_scope = scope; m_className = className; }
        internal ManagementObject(ManagementScope scope, string className, IDictionary<string, object> values) : base(values) { m_scope = scope; m_className = className; }
        public ManagementScope Scope => m_scope;

        // Records the instance in its class file.
        public ManagementPath Put() => Put(null);
        public ManagementPath Put(PutOptions options)
        {
            Bind();
            var list = WmiRepository.ReadInstances(m_scope.Namespace, m_className);
            // Each Put appends a new entry, so putting the same instance twice stores it twice.
            // WMI instead replaces the instance that has the same key values. The returned path
            // also lacks the key part that WMI puts after the class name.
            list.Add(ToDictionary());
            WmiRepository.WriteInstances(m_scope.Namespace, m_className, list);
            return new ManagementPath(m_scope.Namespace + ":" + m_className);
        }

        /// <summary>
        /// The method name is not checked, and the returned object starts empty and accepts any
        /// parameter name. WMI returns the method's declared in-parameters and rejects any name the
        /// method does not declare.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) { Bind(); return new ManagementBaseObject(true); }

        // Runs Providers/<class>.<methodName>; a ManagementClass calls it static (no instance).
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Bind();
            MethodInfo m = WmiRepository.ProviderType(m_className)?.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (m == null) throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method ");
            var call = new ProviderCall(m_scope, m_className, this is ManagementClass ? null : this, inParameters ?? new ManagementBaseObject(true));
            try { m.Invoke(null, new object[] { call }); }
            catch (TargetInvocationException e) when (e.InnerException is ManagementException) { throw e.InnerException; }
            catch (TargetInvocationException e) { throw new ManagementException(ManagementStatus.ProviderFailure, "Provider failure: " + e.InnerException.Message); }
            return call.Out;
        }

        internal void Bind()
        {
            if (!m_scope.IsConnected) m_scope.Connect();
            if (!WmiRepository.ClassExists(m_scope.Namespace, m_className))
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class ");
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path.ClassName, false)
        {
            Properties.Set("__Class", path.ClassName);
        }
        public void Get() => Bind();
        /// <summary>
        /// The new instance accepts any property name, and Put stores whatever was set. WMI gives
        /// an instance with only the class's declared properties and throws on any other name.
        /// </summary>
        public ManagementObject CreateInstance() { Bind(); return new ManagementObject(m_scope, m_className, true); }
    }

    public class ObjectQuery
    {
        public ObjectQuery() { }
        public ObjectQuery(string query) { QueryString = query; }
        public virtual string QueryString { get; set; }
    }
    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery() { }
        public WqlObjectQuery(string query) : base(query) { }
    }
    public class SelectQuery : WqlObjectQuery
    {
        public SelectQuery() { }
        public SelectQuery(string query) : base(query) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> m_list;
        internal ManagementObjectCollection(List<ManagementBaseObject> list) { m_list = list; }
        public int Count => m_list.Count;
        public IEnumerator GetEnumerator() => m_list.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher() : this(new ManagementScope(), new ObjectQuery()) { }
        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(), query) { }
        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { Scope = scope ?? new ManagementScope(); Query = query; }
        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }
        public ManagementObjectCollection Get()
        {
            if (!Scope.IsConnected) Scope.Connect();
            return new ManagementObjectCollection(WmiQuery.Run(Scope, Query.QueryString));
        }
        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF datetime "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes from UTC) -> local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            DateTime t = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                .AddTicks(long.Parse(dmtfDate.Substring(15, 6), CultureInfo.InvariantCulture) * 10);
            int offset = int.Parse(dmtfDate.Substring(22, 3), CultureInfo.InvariantCulture) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(t.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}

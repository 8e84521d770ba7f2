// Stand-in for WMI (System.Management), which Mono ships but whose members throw. It answers the
// WQL queries the program sends (SELECT props|* FROM Class [WHERE Prop=value]) from the stand-in
// host folder, read afresh on every Get(), with the classes, properties and value types that
// Windows gives (see README, "Stand-ins").
#if STANDIN
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using H = NvmeDoctor.StandinHost;

namespace System.Management
{
    // The WBEM_E_* codes that Windows puts into ManagementException.ErrorCode.
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
    }

    public class ManagementException : SystemException
    {
        public ManagementStatus ErrorCode { get; private set; }
        internal ManagementException(ManagementStatus code, string message) : base(message) { ErrorCode = code; }
    }

    public class ManagementScope
    {
        internal readonly string Ns;
        public ManagementScope(string path)
        {
            // "\\server\root\x" or "root\x": only the namespace matters on the one local machine.
            string p = (path ?? "").Replace('/', '\\');
            if (p.StartsWith(@"\\")) { int i = p.IndexOf('\\', 2); p = i < 0 ? "" : p.Substring(i + 1); }
            Ns = p.ToLowerInvariant();
        }
        public void Connect()
        {
            if (Ns != Wmi.Cimv2 && Ns != Wmi.Storage) throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; set; }
        public ObjectQuery(string query) { QueryString = query; }
    }

    public class ManagementPath
    {
        public string Path { get; set; }
        public ManagementPath(string path) { Path = path; }
        public string ClassName { get { int i = Path.LastIndexOf(':'); return Path.Substring(i + 1); } }
    }

    public class ObjectGetOptions { }
    public class InvokeMethodOptions { }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly string Class;
        internal readonly int DiskNumber;
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal ManagementBaseObject(string cls, int disk) { Class = cls; DiskNumber = disk; }

        /// <summary>The property's value; null for an unknown one or one the query did not select.</summary>
        public object this[string name]
        {
            get { object v; return Props.TryGetValue(name, out v) ? v : null; }
            set { Props[name] = value; }
        }
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string cls, int disk) : base(cls, disk) { }

        /// <summary>MSFT_PhysicalDisk -> its MSFT_StorageReliabilityCounter; nothing else is related here.</summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            var res = new List<ManagementObject>();
            if (Class == "MSFT_PhysicalDisk" && string.Equals(relatedClass, "MSFT_StorageReliabilityCounter", StringComparison.OrdinalIgnoreCase))
            {
                var c = Wmi.Counters(DiskNumber);
                if (c != null) res.Add(c);
            }
            return new ManagementObjectCollection(res);
        }
    }

    public class ManagementClass : ManagementObject
    {
        readonly ManagementScope scope;
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.ClassName, -1) { this.scope = scope; }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            scope.Connect();
            if (scope.Ns != Wmi.Storage || !string.Equals(Class, "MSFT_StorageSetting", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException(ManagementStatus.NotFound, "Not found");
            if (!string.Equals(methodName, "UpdateHostStorageCache", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method");
            // Every query re-reads the host folder, so there is no cache to refresh.
            var r = new ManagementBaseObject("__PARAMETERS", -1);
            r["ReturnValue"] = 0u;
            return r;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;
        public ManagementObjectSearcher(string query) : this(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery(query)) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.scope = scope; this.query = query; }
        public ManagementObjectCollection Get() { scope.Connect(); return new ManagementObjectCollection(Wmi.Query(scope.Ns, query.QueryString)); }
        public void Dispose() { }
    }

    /// <summary>The classes the program queries, built from the host folder.</summary>
    internal static class Wmi
    {
        internal const string Cimv2 = @"root\cimv2", Storage = @"root\microsoft\windows\storage";

        // Class -> its namespace, then its properties (what a query may select or test).
        static readonly string[][] Classes =
        {
            new[] { "MSFT_Disk", Storage, "Number", "FriendlyName", "Size", "BusType", "IsSystem", "IsBoot", "IsReadOnly", "IsOffline", "HealthStatus", "PartitionStyle" },
            new[] { "MSFT_Partition", Storage, "DiskNumber", "PartitionNumber", "Offset", "Size", "DriveLetter", "GptType", "MbrType" },
            new[] { "MSFT_PhysicalDisk", Storage, "DeviceId" },
            new[] { "Win32_DiskDrive", Cimv2, "Index", "Model", "SerialNumber", "FirmwareRevision", "InterfaceType", "PNPDeviceID" },
            new[] { "Win32_LogicalDisk", Cimv2, "DeviceID", "FileSystem", "VolumeName" },
            new[] { "Win32_ComputerSystemProduct", Cimv2, "UUID" },
        };

        static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|([^\s'""]+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static List<ManagementObject> Query(string ns, string wql)
        {
            var m = Wql.Match(wql ?? "");
            if (!m.Success) throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
            string[] cls = Array.Find(Classes, c => string.Equals(c[0], m.Groups[2].Value, StringComparison.OrdinalIgnoreCase) && c[1] == ns);
            if (cls == null) throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");
            var known = new List<string>(cls).GetRange(2, cls.Length - 2);
            Predicate<string> isProp = p => known.Exists(k => string.Equals(k, p, StringComparison.OrdinalIgnoreCase));
            string sel = m.Groups[1].Value.Trim();
            var props = sel == "*" ? known : new List<string>(Array.ConvertAll(sel.Split(','), s => s.Trim()));
            string where = m.Groups[3].Success ? m.Groups[3].Value : null;
            if (!props.TrueForAll(isProp) || (where != null && !isProp(where))) throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
            string lit = m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Success ? m.Groups[5].Value : m.Groups[6].Value;

            var res = new List<ManagementObject>();
            foreach (var o in Instances(cls[0]))
            {
                if (where != null && !string.Equals(Convert.ToString(o[where], CultureInfo.InvariantCulture), lit, StringComparison.OrdinalIgnoreCase)) continue;
                // Like WMI, an object holds only the properties that were selected.
                var p = new ManagementObject(o.Class, o.DiskNumber);
                foreach (string name in props) p[name] = o[name];
                res.Add(p);
            }
            return res;
        }

        static ManagementObject Obj(string cls, int disk, params object[] kv)
        {
            var o = new ManagementObject(cls, disk);
            for (int i = 0; i < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
            return o;
        }

        static List<ManagementObject> Instances(string cls)
        {
            var res = new List<ManagementObject>();
            if (cls == "Win32_ComputerSystemProduct")
            {
                var mi = H.ReadIni(Path.Combine(H.Dir, "machine.ini"));
                res.Add(Obj(cls, -1, "UUID", H.Str(mi, "uuid", null)));
                return res;
            }
            foreach (int n in H.Disks())
            {
                var ini = H.Disk(n);
                if (ini == null) continue;   // unplugged between the listing and the read
                int style;
                var parts = H.Partitions(n, out style);
                switch (cls)
                {
                    case "MSFT_Disk":
                        bool sys = H.Flag(ini, "system");
                        // A disk without an image is a dead card: Windows still lists it, with no media, so 0 bytes.
                        res.Add(Obj(cls, n, "Number", (uint)n, "FriendlyName", H.Str(ini, "model", null),
                            "Size", (ulong)Math.Max(0, H.ImageSize(n)), "BusType", (ushort)H.Num(ini, "bus", 0),
                            "IsSystem", sys, "IsBoot", sys, "IsReadOnly", H.Flag(ini, "readonly") || H.Flag(ini, "locked"),
                            "IsOffline", H.Flag(ini, "offline"), "HealthStatus", (ushort)H.Num(ini, "health", 0),
                            "PartitionStyle", (ushort)style));
                        break;
                    case "MSFT_Partition":
                        foreach (var p in parts)
                            res.Add(Obj(cls, n, "DiskNumber", (uint)n, "PartitionNumber", (uint)p.Number, "Offset", (ulong)p.Offset,
                                "Size", (ulong)p.Size, "DriveLetter", Letter(ini, p.Number), "GptType", p.GptType,
                                "MbrType", p.GptType == null ? (object)(ushort)p.MbrType : null));
                        break;
                    case "MSFT_PhysicalDisk":
                        res.Add(Obj(cls, n, "DeviceId", n.ToString(CultureInfo.InvariantCulture)));
                        break;
                    case "Win32_DiskDrive":
                        long bus = H.Num(ini, "bus", 0);
                        res.Add(Obj(cls, n, "Index", (uint)n, "Model", H.Str(ini, "model", null),
                            "SerialNumber", H.Str(ini, "serial", null), "FirmwareRevision", H.Str(ini, "firmware", null),
                            "InterfaceType", bus == 7 ? "USB" : bus == 3 || bus == 11 ? "IDE" : "SCSI", "PNPDeviceID", H.Str(ini, "pnp", null)));
                        break;
                    case "Win32_LogicalDisk":
                        foreach (var p in parts)
                        {
                            char l = Letter(ini, p.Number);
                            if (l != '\0')
                                res.Add(Obj(cls, n, "DeviceID", l + ":", "FileSystem", H.FileSystem(n, p.Offset),
                                    "VolumeName", H.Str(ini, "label." + p.Number, "")));
                        }
                        break;
                }
            }
            return res;
        }

        // WMI hands the letter as a Char16, '\0' for a partition without one.
        static char Letter(Dictionary<string, string> ini, int part)
        {
            string l = H.Str(ini, "letter." + part, "");
            return l.Length > 0 && char.IsLetter(l[0]) ? char.ToUpperInvariant(l[0]) : '\0';
        }

        internal static ManagementObject Counters(int n)
        {
            var ini = H.Disk(n);
            if (ini == null || !new List<string>(ini.Keys).Exists(k => k.StartsWith("rc.", StringComparison.OrdinalIgnoreCase))) return null;
            // Absent counters stay null, as a provider that does not report one leaves it.
            Func<string, Func<long, object>, object> rc = (k, f) => { long v = H.Num(ini, "rc." + k, long.MinValue); return v == long.MinValue ? null : f(v); };
            return Obj("MSFT_StorageReliabilityCounter", n, "DeviceId", n.ToString(CultureInfo.InvariantCulture),
                "Wear", rc("Wear", v => (byte)v), "Temperature", rc("Temperature", v => (byte)v), "PowerOnHours", rc("PowerOnHours", v => (uint)v),
                "ReadErrorsTotal", rc("ReadErrorsTotal", v => (ulong)v), "WriteErrorsTotal", rc("WriteErrorsTotal", v => (ulong)v),
                "ReadErrorsUncorrected", rc("ReadErrorsUncorrected", v => (ulong)v));
        }
    }
}
#endif

// Stand-in for WMI (System.Management) off Windows, where Mono's System.Management throws
// NotImplementedException. It evaluates the WQL it is given over instance data of the machine
// being stood for, read from a plain JSON data file of the run:
// %windir%\System32\wbem\StandInRepository.json, shaped { namespace: { class: [ instance, ... ] } }.
// An instance is an object of properties; its "__Methods" maps each method name to the
// out-parameters object that method returns. A missing file means an empty repository.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    internal static class StandInRepository
    {
        private const string Condition =
            @"\s*(?<n>\w+)\s*=\s*(?:'(?<v>[^']*)'|""(?<v>[^""]*)""|(?<v>[-+.\w]+))\s*";

        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<p>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<c>\w+)(?:\s+WHERE\s" + Condition + @"(?:AND\s" + Condition + @")*)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// A null scope does not mean root\cimv2 as in System.Management, and a remote machine's
        /// prefix is kept, so such paths are looked up as written.
        /// </summary>
        public static JObject Namespace(string path)
        {
            string file = Environment.ExpandEnvironmentVariables(@"%windir%\System32\wbem\StandInRepository.json");
            if (Path.DirectorySeparatorChar == '/')
            {
                file = file.Replace('\\', '/');
            }
            JObject repository = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            string name = (path ?? "").Trim().Replace('/', '\\');
            foreach (string prefix in new[] { @"\\.\", @"\\localhost\" })
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(prefix.Length);
                }
            }
            if (!(repository.GetValue(name, StringComparison.OrdinalIgnoreCase) is JObject ns))
            {
                throw new ManagementException("Invalid namespace");
            }
            return ns;
        }

        public static List<ManagementBaseObject> Query(string scope, string query)
        {
            JObject ns = Namespace(scope);
            // Only SELECT of a property list or * from one class is taken, with name = value
            // conditions joined by AND and compared as case-insensitive text; other WQL, such as
            // OR or LIKE, gives Invalid query.
            Match match = Wql.Match(query ?? "");
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            if (!(ns.GetValue(match.Groups["c"].Value, StringComparison.OrdinalIgnoreCase) is JArray instances))
            {
                throw new ManagementException("Invalid class");
            }
            // Selected names an instance lacks are just left out, whereas WMI rejects a query
            // naming an unknown property.
            string[] selected = match.Groups["p"].Value.Split(',').Select(p => p.Trim()).ToArray();
            var results = new List<ManagementBaseObject>();
            foreach (JObject instance in instances.OfType<JObject>())
            {
                bool matches = true;
                for (int i = 0; i < match.Groups["n"].Captures.Count; i++)
                {
                    JToken token = instance.GetValue(match.Groups["n"].Captures[i].Value, StringComparison.OrdinalIgnoreCase);
                    if (token == null)
                    {
                        throw new ManagementException("Invalid query");
                    }
                    string actual = Convert.ToString(ToValue(token), CultureInfo.InvariantCulture) ?? "";
                    matches &= string.Equals(actual, match.Groups["v"].Captures[i].Value, StringComparison.OrdinalIgnoreCase);
                }
                if (matches)
                {
                    IEnumerable<JProperty> properties = instance.Properties().Where(p => p.Name != "__Methods"
                        && (selected[0] == "*" || selected.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
                    results.Add(new ManagementObject(properties, instance["__Methods"] as JObject));
                }
            }
            return results;
        }

        /// <summary>
        /// Numbers stay as Json.NET parses them, long or double, not the CIM types WMI returns such
        /// as uint, so casts written for WMI can fail.
        /// </summary>
        public static object ToValue(JToken token)
        {
            switch (token)
            {
                case JValue value:
                    return value.Value;
                case JArray array:
                    return array.Select(ToValue).ToArray();
                case JObject obj:
                    return new ManagementBaseObject(obj.Properties());
                default:
                    return null;
            }
        }
    }

    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path)
        {
            Path = path;
        }

        public void Connect()
        {
            StandInRepository.Namespace(Path);
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            query = queryString;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope?.Path, query?.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(StandInRepository.Query(scope, query));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(IEnumerable<JProperty> properties)
        {
            foreach (JProperty property in properties)
            {
                this.properties[property.Name] = StandInRepository.ToValue(property.Value);
            }
        }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName == null || !properties.TryGetValue(propertyName, out object value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly JObject methods;

        internal ManagementObject(IEnumerable<JProperty> properties, JObject methods) : base(properties)
        {
            this.methods = methods;
        }

        /// <summary>
        /// inParameters and options are ignored and no method runs; the out-parameters stored in
        /// the data file come back on each call.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (!(methods?.GetValue(methodName ?? "", StringComparison.OrdinalIgnoreCase) is JObject outParameters))
            {
                throw new ManagementException("Method not found");
            }
            return new ManagementBaseObject(outParameters.Properties());
        }
    }

    public class InvokeMethodOptions
    {
    }
}

// Stand-in for Windows' WMI (System.Management): the machine's WMI instances come from one XML file, named by the
// environment variable STUB_WMI_MACHINE and read again at each query. It answers WQL of the form
//   SELECT * | Prop1, Prop2 FROM Class [WHERE Prop = 'text' | 123]
// (class and property names case-insensitive, text compared case-insensitively, as WMI does).
// No variable, no file, or no namespace/class/instance matching: an empty collection.
// File format:
//   <machine>
//     <namespace name="root\cimv2">                      (namespace of a scope that names none)
//       <instance class="Win32_DiskDrive" id="disk0" related="part0">   (related: ids, space-separated)
//         <property name="Index" type="uint32">0</property>  (type: CIM name, default string, kept as written)
//         <property name="UserName" null="true" />            (property present, value null)
//         <method name="GetOwnerSid" return="0"><out>S-1-5-...</out></method>  (outs fill args[0], args[1]...)
//       </instance>
//     </namespace>
//   </machine>
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal static class MachineDescription
    {
        internal const string Variable = "STUB_WMI_MACHINE";
        internal const string DefaultNamespace = @"root\cimv2";

        private static readonly Regex Wql = new Regex(
            @"^\s*select\s+(?<sel>\*|\w+(\s*,\s*\w+)*)\s+from\s+(?<cls>\w+)" +
            @"(\s+where\s+(?<wp>\w+)\s*=\s*('(?<wv>[^']*)'|(?<wv>[^\s']+)))?\s*$",
            RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, Type> CimTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "string", typeof(string) }, { "boolean", typeof(bool) },
            { "uint8", typeof(byte) }, { "sint8", typeof(sbyte) },
            { "uint16", typeof(ushort) }, { "sint16", typeof(short) },
            { "uint32", typeof(uint) }, { "sint32", typeof(int) },
            { "uint64", typeof(ulong) }, { "sint64", typeof(long) },
            { "real32", typeof(float) }, { "real64", typeof(double) }
        };

        /// <summary>Runs a WQL query in a scope; throws ManagementException("Invalid query") for a form it does not know.</summary>
        internal static ManagementObjectCollection Query(string scope, string query)
        {
            Match m = Wql.Match(query ?? string.Empty);
            if (!m.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string[] selected = m.Groups["sel"].Value == "*"
                ? null
                : m.Groups["sel"].Value.Split(',').Select(p => p.Trim()).ToArray();
            string whereProperty = m.Groups["wp"].Success ? m.Groups["wp"].Value : null;
            string whereValue = m.Groups["wv"].Value;

            var found = new List<ManagementBaseObject>();
            XElement ns = FindNamespace(scope);
            if (ns != null)
            {
                foreach (XElement instance in Instances(ns, m.Groups["cls"].Value))
                {
                    if (whereProperty == null || Matches(instance, whereProperty, whereValue))
                    {
                        found.Add(new ManagementObject(instance, selected));
                    }
                }
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>The instances of a class related to an instance, either way round, in its namespace.</summary>
        internal static ManagementObjectCollection Related(XElement instance, string relatedClass)
        {
            var found = new List<ManagementBaseObject>();
            if (instance != null)
            {
                string id = (string)instance.Attribute("id");
                string[] ids = Ids(instance);
                foreach (XElement other in Instances(instance.Parent, relatedClass))
                {
                    string otherId = (string)other.Attribute("id");
                    if (other != instance && ((otherId != null && ids.Contains(otherId)) || (id != null && Ids(other).Contains(id))))
                    {
                        found.Add(new ManagementObject(other, null));
                    }
                }
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>The typed value of a property or method out element: attribute type (CIM name), null="true".</summary>
        internal static object Value(XElement e)
        {
            if ((string)e.Attribute("null") == "true")
            {
                return null;
            }
            Type type;
            if (!CimTypes.TryGetValue((string)e.Attribute("type") ?? "string", out type))
            {
                throw new ManagementException("Type mismatch");
            }
            return type == typeof(string) ? e.Value : Convert.ChangeType(e.Value.Trim(), type, CultureInfo.InvariantCulture);
        }

        private static XElement FindNamespace(string scope)
        {
            string path = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            XDocument doc = XDocument.Load(path);
            string name = Normalize(scope);
            return doc.Root.Elements("namespace").FirstOrDefault(
                n => string.Equals(Normalize((string)n.Attribute("name")), name, StringComparison.OrdinalIgnoreCase));
        }

        private static string Normalize(string scope)
        {
            string s = (scope ?? string.Empty).Replace('/', '\\').Trim();
            const string prefix = @"\\localhost\";
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(prefix.Length);
            }
            return s.Length == 0 ? DefaultNamespace : s;
        }

        private static IEnumerable<XElement> Instances(XElement ns, string className)
        {
            return ns.Elements("instance").Where(
                i => string.Equals((string)i.Attribute("class"), className, StringComparison.OrdinalIgnoreCase));
        }

        private static string[] Ids(XElement instance)
        {
            return ((string)instance.Attribute("related") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool Matches(XElement instance, string property, string value)
        {
            XElement p = instance.Elements("property").FirstOrDefault(
                e => string.Equals((string)e.Attribute("name"), property, StringComparison.OrdinalIgnoreCase));
            object v = p == null ? null : Value(p);
            return v != null && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
        }
    }
}

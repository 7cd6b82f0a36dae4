// Stand-in for Windows' WMI (System.Management): the objects a query hands back, built from the <instance> elements of
// the machine description named by STUB_WMI_MACHINE (see MachineDescription.cs). Only the members ProductConfig calls.
// As in WMI, asking an object for a property it does not have (or that the query did not select) throws
// ManagementException("Not found"); GetRelated finds the instances linked by the "related" ids, either way round;
// InvokeMethod fills args from the method's <out> elements in order and returns its "return" value (uint, default 0).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly XElement Instance;
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        internal ManagementBaseObject(XElement instance, string[] selected)
        {
            Instance = instance;
            if (instance == null)
            {
                return;
            }
            foreach (XElement p in instance.Elements("property"))
            {
                string name = (string)p.Attribute("name");
                if (selected == null || selected.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    properties.Add(new PropertyData(name, MachineDescription.Value(p)));
                }
            }
        }

        public PropertyDataCollection Properties
        {
            get { return properties; }
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName].Value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement instance, string[] selected)
            : base(instance, selected)
        {
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return MachineDescription.Related(Instance, relatedClass);
        }

        /// <summary>
        /// Unlike WMI, which runs the method on the machine, this stub runs nothing and only
        /// replays what the instance's XML lists.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            XElement method = Instance == null ? null : Instance.Elements("method").FirstOrDefault(
                m => string.Equals((string)m.Attribute("name"), methodName, StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                throw new ManagementException("Method not found");
            }
            List<XElement> outs = method.Elements("out").ToList();
            for (int i = 0; args != null && i < args.Length && i < outs.Count; i++)
            {
                args[i] = MachineDescription.Value(outs[i]);
            }
            return uint.Parse((string)method.Attribute("return") ?? "0");
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    /// <summary>
    /// Unlike System.Management's PropertyDataCollection, which can be counted and enumerated, this
    /// one can only be read by name.
    /// </summary>
    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> items = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal void Add(PropertyData p)
        {
            items[p.Name] = p;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData p;
                if (propertyName == null || !items.TryGetValue(propertyName, out p))
                {
                    throw new ManagementException("Not found");
                }
                return p;
            }
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        /// <summary>
        /// Empty in this stub, unlike System.Management, where disposing the collection releases
        /// the underlying WMI enumerator.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator
        {
            private readonly List<ManagementBaseObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current
            {
                get
                {
                    if (index < 0 || index >= items.Count)
                    {
                        throw new InvalidOperationException();
                    }
                    return items[index];
                }
            }

            public bool MoveNext()
            {
                if (index < items.Count)
                {
                    index++;
                }
                return index < items.Count;
            }
        }
    }
}

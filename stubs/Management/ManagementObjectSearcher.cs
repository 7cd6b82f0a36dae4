// Stand-in for Windows' WMI (System.Management): the query entry points ProductConfig uses. Each Get/GetInstances
// reads the machine description named by STUB_WMI_MACHINE again (see MachineDescription.cs for the format and the
// WQL it answers). A scope that names no namespace is root\cimv2; a \\localhost\ prefix is ignored.
namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString)
            : this(null, new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
            : this(null, query)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
            : this(scope, new ObjectQuery(queryString))
        {
        }

        private ManagementObjectSearcher(string scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return MachineDescription.Query(scope, query == null ? null : query.QueryString);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string className;

        /// <summary>path: a class of root\cimv2.</summary>
        public ManagementClass(string path)
            : base(null, null)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return MachineDescription.Query(null, "SELECT * FROM " + className);
        }
    }
}

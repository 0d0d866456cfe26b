// Stand-in for System.Management.ManagementScope: a machine and namespace; Connect finds the machine's
// description (a machine without one fails as an unreachable host, an absent namespace as invalid).
namespace System.Management
{
    public class ManagementScope
    {
        ManagementPath path;

        public ManagementScope() : this(new ManagementPath(@"\\.\root\cimv2"), null) { }
        public ManagementScope(string path) : this(new ManagementPath(path), null) { }
        public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path), options) { }

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path;
        }

        public ManagementPath Path
        {
            get { return path; }
            set
            {
                path = value ?? new ManagementPath();
                IsConnected = false;
            }
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            Namespace(null);
            IsConnected = true;
        }

        public ManagementScope Clone()
        {
            return new ManagementScope(path.Clone(), null);
        }

        /// <summary>The described namespace of this scope, or the one an object path names itself.</summary>
        internal WmiNamespace Namespace(ManagementPath objectPath)
        {
            bool own = objectPath != null && objectPath.NamespacePath != "";
            string server = objectPath != null && objectPath.Server != "" ? objectPath.Server : path.Server;
            string ns = own ? objectPath.NamespacePath : path.NamespacePath != "" ? path.NamespacePath : @"root\cimv2";
            return Machines.Get(server).Namespace(ns);
        }

        /// <summary>A scope for objects found in ns, reaching the machine by the name this scope uses.</summary>
        internal ManagementScope For(WmiNamespace ns)
        {
            return new ManagementScope(new ManagementPath(@"\\" + (path.Server == "" ? "." : path.Server) + @"\" + ns.Path), null) { IsConnected = true };
        }
    }
}

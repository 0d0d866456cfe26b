using System;
using System.Globalization;
using System.Management;

namespace TalriRen.HyperV.WMI
{
    /// <summary>
    /// Base of the typed wrappers over one WMI instance: each property reads the WMI property of the
    /// same name and each method invokes the WMI method of the same name.
    /// </summary>
    public abstract class WmiObject
    {
        private ManagementObject m_object;

        protected WmiObject(ManagementObject obj)
        {
            m_object = obj;
        }

        /// <summary>
        /// Binds the instance the path names; the path carries its own server and namespace.
        /// </summary>
        protected WmiObject(ManagementPath path) : this(new ManagementObject(null, path, null))
        {
        }

        public ManagementObject LateBoundObject { get { return m_object; } }
        public ManagementPath Path { get { return m_object.Path; } }

        /// <summary>
        /// The property as T; a null value gives default(T).
        /// </summary>
        protected T Get<T>(string name)
        {
            return To<T>(m_object[name]);
        }

        internal static T To<T>(object value)
        {
            if (value == null) return default(T);
            if (value is T) return (T)value;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invokes the method with its in-parameters given as name, value, name, value...
        /// </summary>
        protected ManagementBaseObject Invoke(string method, params object[] namedArgs)
        {
            return Invoke(m_object, method, namedArgs);
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string method, params object[] namedArgs)
        {
            ManagementBaseObject inParams = namedArgs.Length == 0 ? null : target.GetMethodParameters(method);
            for (int i = 0; i < namedArgs.Length; i += 2)
            {
                inParams[(string)namedArgs[i]] = namedArgs[i + 1];
            }
            return target.InvokeMethod(method, inParams, null);
        }

        /// <summary>
        /// Invokes a method whose outputs are its return value and a job.
        /// </summary>
        protected uint JobCall(string method, out ManagementPath job, params object[] namedArgs)
        {
            ManagementBaseObject o = Invoke(method, namedArgs);
            job = OutPath(o, "Job");
            return ReturnValue(o);
        }

        protected static uint ReturnValue(ManagementBaseObject outParams)
        {
            return Convert.ToUInt32(outParams["ReturnValue"]);
        }

        /// <summary>
        /// A reference out-parameter (a path string) as a path; null when the method set none.
        /// </summary>
        protected static ManagementPath OutPath(ManagementBaseObject outParams, string name)
        {
            string path = outParams[name] as string;
            return path == null ? null : new ManagementPath(path);
        }

        protected static ManagementPath[] OutPaths(ManagementBaseObject outParams, string name)
        {
            string[] paths = outParams[name] as string[] ?? new string[0];
            return Array.ConvertAll(paths, p => new ManagementPath(p));
        }

        /// <summary>
        /// A reference in-parameter is passed as the text of its path.
        /// </summary>
        protected static string Ref(ManagementPath path)
        {
            return path == null ? null : path.Path;
        }
    }
}

// Stand-in for System.Management.ManagementObject and ManagementClass: an instance at a path of a
// described machine (read on first use; Get, Put, Delete), the objects associated with it, and its
// methods; a class's instances, new instances and static methods.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        ManagementScope scope;
        ManagementPath path;

        public ManagementObject(string path) : this(null, new ManagementPath(path), null) { }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            // The options argument is not used in this stub; System.Management applies
            // ObjectGetOptions when the object is read.
            this.scope = scope ?? new ManagementScope();
            Path = path;
        }

        /// <summary>An object for a described instance, as queries and associations return it.</summary>
        internal static ManagementObject For(ManagementScope from, Instance i, string[] only)
        {
            ManagementObject o = new ManagementObject(from.For(i.Ns), new ManagementPath(i.Path), null);
            o.Bind(i);
            if (only != null) o.props.RemoveAll(p => !only.Any(n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase)));
            return o;
        }

        public ManagementScope Scope
        {
            get { return scope; }
            set
            {
                scope = value ?? new ManagementScope();
                source = null;
            }
        }

        public ManagementPath Path
        {
            get { return path; }
            set
            {
                path = value ?? new ManagementPath();
                source = null;
                if (path.ClassName != "") className = path.ClassName;
            }
        }

        internal override void Load()
        {
            if (source == null && path.IsInstance) Get();
        }

        public void Get()
        {
            WmiNamespace n = scope.Namespace(path);
            lock (Machines.Sync)
            {
                Instance i = path.IsInstance ? n.Find(path) : null;
                // A path that names no instance fails here with NotFound, whereas
                // System.Management's Get reads the class definition for a class path.
                if (i == null) throw new ManagementException(ManagementStatus.NotFound);
                Bind(i);
            }
        }

        void Bind(Instance i)
        {
            source = i;
            ns = i.Ns;
            className = i.Class;
            props = i.Props.Copy();
        }

        /// <summary>The described instance; throws as WMI does when it is gone.</summary>
        internal Instance Source()
        {
            Load();
            if (source == null || source.Deleted) throw new ManagementException(ManagementStatus.NotFound);
            return source;
        }

        public ManagementPath Put()
        {
            WmiNamespace n = source != null ? source.Ns : scope.Namespace(path);
            lock (Machines.Sync)
            {
                Instance i = source != null && !source.Deleted ? source : null;
                if (i == null)
                {
                    Instance probe = new Instance { Class = className, Props = props, Ns = n };
                    string rel = n.RelPath(probe);
                    i = n.Instances.FirstOrDefault(x => n.IsA(x.Class, className) && n.RelPath(x) == rel) ?? n.Add(new Instance { Class = className });
                }
                foreach (Prop p in props) i.Props.Set(p.Name, p.Value);
                Bind(i);
                return path = new ManagementPath(i.Path);
            }
        }

        public void Delete()
        {
            Instance i = Source();
            lock (Machines.Sync) i.Ns.Machine.Remove(i);
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return GetRelated(relatedClass, null, null, null, null, null, false, null);
        }

        /// <summary>Objects associated with this one; relatedRole is their role in the association,
        /// thisRole this object's.</summary>
        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier,
            string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            // The qualifier arguments, classDefinitionsOnly and options are not used in this stub,
            // though System.Management builds its associators query from them.
            Instance me = Source();
            lock (Machines.Sync)
                return Found(me.Ns.Machine.Related(me, relatedClass, relationshipClass, relatedRole, thisRole));
        }

        public ManagementObjectCollection GetRelationships(string relationshipClass)
        {
            Instance me = Source();
            lock (Machines.Sync)
                return Found(me.Ns.Machine.Relationships(me, relationshipClass, null));
        }

        internal ManagementObjectCollection Found(IEnumerable<Instance> found)
        {
            return new ManagementObjectCollection(found.Select(i => (ManagementBaseObject)For(scope, i, null)).ToList());
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Always an empty parameter object whatever the method, where System.Management gives
            // one holding the method's declared in-parameters.
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Instance target = this is ManagementClass ? null : Source();
            WmiNamespace n = target != null ? target.Ns : scope.Namespace(path);
            lock (Machines.Sync)
                return Methods.Invoke(n, target != null ? target.Class : path.ClassName, target, methodName, inParameters ?? GetMethodParameters(methodName), this);
        }

        /// <summary>Arguments by position (in-parameters, then out-parameters, which are written back).</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            string[] names = Methods.ParameterNames(path.ClassName, methodName);
            ManagementBaseObject inp = GetMethodParameters(methodName);
            for (int i = 0; args != null && i < args.Length && i < names.Length; i++)
                if (args[i] != null) inp[names[i]] = args[i];
            ManagementBaseObject outp = InvokeMethod(methodName, inp, null);
            for (int i = 0; args != null && i < args.Length && i < names.Length; i++)
                if (outp.props.Find(names[i]) != null) args[i] = outp[names[i]];
            return outp["ReturnValue"];
        }

        public override object Clone()
        {
            ManagementObject c = (ManagementObject)base.Clone();
            c.path = path.Clone();
            return c;
        }

        public override string ToString()
        {
            return path.Path;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path) { }
        public ManagementClass(ManagementPath path, ObjectGetOptions options) : base(null, path, options) { }
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) { }

        public ManagementObjectCollection GetInstances()
        {
            return GetInstances(null);
        }

        public ManagementObjectCollection GetInstances(EnumerationOptions options)
        {
            // The options argument is not used in this stub, unlike System.Management, which
            // enumerates with the given EnumerationOptions.
            WmiNamespace n = Scope.Namespace(Path);
            lock (Machines.Sync)
                return Found(n.Of(Path.ClassName));
        }

        public ManagementObject CreateInstance()
        {
            WmiNamespace n = Scope.Namespace(Path);
            ManagementPath p = new ManagementPath { Server = Path.Server, NamespacePath = Path.NamespacePath, ClassName = Path.ClassName };
            ManagementObject o = new ManagementObject(Scope, p, null);
            o.ns = n;
            return o;
        }
    }
}

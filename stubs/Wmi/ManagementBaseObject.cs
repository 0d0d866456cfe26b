// Stand-in for System.Management.ManagementBaseObject, PropertyData and PropertyDataCollection: a class
// name and its typed properties (an instance read from a machine description, method parameters, or
// an embedded object), with the system properties __CLASS, __PATH, __RELPATH, __NAMESPACE, ….
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable, ICloneable
    {
        internal static readonly string[] SystemNames =
            { "__GENUS", "__CLASS", "__SUPERCLASS", "__DYNASTY", "__RELPATH", "__PROPERTY_COUNT", "__DERIVATION", "__SERVER", "__NAMESPACE", "__PATH" };

        internal string className;
        internal PropBag props = new PropBag();
        /// <summary>The described instance this object was read from, and where it lives.</summary>
        internal Instance source;
        internal WmiNamespace ns;

        internal ManagementBaseObject() { }

        internal ManagementBaseObject(string cls)
        {
            className = cls;
        }

        /// <summary>ManagementObject reads its instance here on first use.</summary>
        internal virtual void Load() { }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        public object GetPropertyValue(string propertyName)
        {
            Load();
            if (propertyName.StartsWith("__")) return SystemValue(propertyName);
            Prop p = props.Find(propertyName);
            if (p == null) CheckKnown(propertyName);
            return p == null ? null : p.Value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Load();
            // A property of any name is stored here with no check against the class, unlike
            // System.Management, where setting a property the object's class does not define fails
            // with NotFound.
            props.Set(propertyName, propertyValue);
        }

        public string GetText(TextFormat format)
        {
            Load();
            // The format argument is not used here, so every format gives this XML, whereas
            // System.Management returns MOF text for TextFormat.Mof.
            return Cim.Write(this);
        }

        public virtual object Clone()
        {
            Load();
            ManagementBaseObject c = (ManagementBaseObject)MemberwiseClone();
            c.props = props.Copy();
            return c;
        }

        /// <summary>
        /// Does nothing in this stub, while System.Management's Dispose releases the underlying WMI
        /// object.
        /// </summary>
        public virtual void Dispose() { }

        /// <summary>A property that no instance of the class has is not found, as in WMI.</summary>
        internal void CheckKnown(string name)
        {
            lock (Machines.Sync)
                if (source != null && ns != null && !ns.HasProperty(className, name) && !SystemNames.Contains(name.ToUpperInvariant()))
                    throw new ManagementException(ManagementStatus.NotFound);
        }

        internal object SystemValue(string name)
        {
            List<string> derivation = ns == null ? new List<string>() : ns.Derivation(className);
            bool placed = source != null && ns != null;
            switch (name.ToUpperInvariant())
            {
                // Always 2, the instance genus, even for a ManagementClass, whereas WMI reports 1
                // for a class.
                case "__GENUS": return 2;
                case "__CLASS": return className;
                case "__SUPERCLASS": return derivation.FirstOrDefault();
                case "__DYNASTY": return derivation.LastOrDefault() ?? className;
                case "__DERIVATION": return derivation.ToArray();
                case "__PROPERTY_COUNT": return props.Count;
                case "__SERVER": return placed ? ns.Machine.Name : null;
                case "__NAMESPACE": return placed ? ns.Path : null;
                case "__RELPATH": return placed ? ns.RelPath(source) : null;
                case "__PATH": return placed ? ns.FullPath(source) : null;
                default: throw new ManagementException(ManagementStatus.NotFound);
            }
        }
    }

    public class PropertyData
    {
        readonly ManagementBaseObject owner;
        readonly string name;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        Prop Prop { get { return owner.props.Find(name); } }

        public string Name { get { return Prop == null ? name : Prop.Name; } }

        public object Value
        {
            get { return owner.GetPropertyValue(name); }
            set { owner.SetPropertyValue(name, value); }
        }
    }

    public class PropertyDataCollection : ICollection, IEnumerable
    {
        readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        IEnumerable<string> Names
        {
            get
            {
                owner.Load();
                return owner.props.Select(p => p.Name).ToArray();
            }
        }

        public virtual PropertyData this[string propertyName]
        {
            get
            {
                owner.Load();
                if (owner.props.Find(propertyName) == null) owner.CheckKnown(propertyName);
                return new PropertyData(owner, propertyName);
            }
        }

        public int Count { get { return Names.Count(); } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }

        public void CopyTo(Array array, int index)
        {
            foreach (PropertyData p in this) array.SetValue(p, index++);
        }

        public void CopyTo(PropertyData[] propertyArray, int index)
        {
            CopyTo((Array)propertyArray, index);
        }

        public IEnumerator GetEnumerator()
        {
            return Names.Select(n => new PropertyData(owner, n)).ToList().GetEnumerator();
        }
    }
}

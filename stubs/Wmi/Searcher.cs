// Stand-in for System.Management's queries (ObjectQuery, WqlObjectQuery, SelectQuery),
// ManagementObjectSearcher and ManagementObjectCollection: runs the WQL text against a described
// machine's namespace (see Wql.cs) and hands back the objects found.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.Management
{
    public abstract class ManagementQuery : ICloneable
    {
        public virtual string QueryString { get; set; }
        public virtual string QueryLanguage { get; set; } = "WQL";
        public virtual object Clone() { return MemberwiseClone(); }
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery() { }
        public ObjectQuery(string query) { QueryString = query; }

        public ObjectQuery(string language, string query)
        {
            QueryLanguage = language;
            QueryString = query;
        }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery() { }
        public WqlObjectQuery(string query) : base(query) { }
    }

    public class SelectQuery : WqlObjectQuery
    {
        string className, condition;
        StringCollection selected = new StringCollection();

        public SelectQuery() { }

        /// <summary>A whole query, or a class name alone.</summary>
        public SelectQuery(string queryOrClassName)
        {
            if (queryOrClassName.Trim().IndexOf(' ') < 0) ClassName = queryOrClassName.Trim();
            else QueryString = queryOrClassName;
        }

        public SelectQuery(string className, string condition) : this(className, condition, null) { }

        public SelectQuery(string className, string condition, string[] selectedProperties)
        {
            this.className = className;
            this.condition = condition;
            if (selectedProperties != null) selected.AddRange(selectedProperties);
            Build();
        }

        public string ClassName
        {
            get { return className; }
            set { className = value; Build(); }
        }

        public string Condition
        {
            get { return condition; }
            set { condition = value; Build(); }
        }

        public StringCollection SelectedProperties
        {
            get { return selected; }
            set { selected = value ?? new StringCollection(); Build(); }
        }

        void Build()
        {
            string props = selected.Count == 0 ? "*" : string.Join(",", selected.Cast<string>());
            QueryString = "select " + props + " from " + className + (string.IsNullOrEmpty(condition) ? "" : " where " + condition);
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher() : this((ManagementScope)null, null, null) { }
        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString), null) { }
        public ManagementObjectSearcher(ObjectQuery query) : this(null, query, null) { }
        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString), null) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope, query, null) { }
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
            : this(new ManagementScope(scope), new ObjectQuery(queryString), options) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            Scope = scope ?? new ManagementScope();
            Query = query ?? new ObjectQuery();
            Options = options ?? new EnumerationOptions();
        }

        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }
        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get()
        {
            WmiNamespace ns = Scope.Namespace(null);
            lock (Machines.Sync)
            {
                string[] only;
                List<Instance> found = Wql.Run(ns, Query.QueryString, out only);
                return new ManagementObjectCollection(found.Select(i => (ManagementBaseObject)ManagementObject.For(Scope, i, only)).ToList());
            }
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }

        public void CopyTo(Array array, int index)
        {
            foreach (ManagementBaseObject o in items) array.SetValue(o, index++);
        }

        public void CopyTo(ManagementBaseObject[] objectCollection, int index)
        {
            CopyTo((Array)objectCollection, index);
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> items;
            int at = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current { get { return items[at]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++at < items.Count; }
            public void Reset() { at = -1; }
            public void Dispose() { }
        }
    }
}

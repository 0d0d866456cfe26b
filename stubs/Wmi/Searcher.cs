// Stand-in for System.Management's queries (ObjectQuery, SelectQuery),
// ManagementObjectSearcher and ManagementObjectCollection: runs the WQL text against a described
// machine's namespace (see Wql.cs) and hands back the objects found.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery() { }
        public ObjectQuery(string query) { QueryString = query; }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        /// <summary>A whole query, or a class name alone.</summary>
        public SelectQuery(string queryOrClassName)
        {
            if (queryOrClassName.Trim().IndexOf(' ') < 0) QueryString = "select * from " + queryOrClassName.Trim();
            else QueryString = queryOrClassName;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(ObjectQuery query) : this(null, query) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope ?? new ManagementScope();
            Query = query ?? new ObjectQuery();
        }

        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            WmiNamespace ns = Scope.Namespace(null);
            lock (Machines.Sync)
            {
                string[] only;
                List<Instance> found = Wql.Run(ns, Query.QueryString, out only);
                // All matches are read into a list here, under the machines' lock, so Count and
                // every later enumeration see this one snapshot; the real collection instead walks
                // WMI's enumerator as it is iterated.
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

        /// <summary>
        /// Releases nothing in this stub, whereas the real collection's Dispose frees the COM
        /// enumerator it holds.
        /// </summary>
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

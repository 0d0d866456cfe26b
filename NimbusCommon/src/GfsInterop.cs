/*
 * Wraps a native GFS policy store behind one shared instance. connect hands a database path to the
 * native layer. The other methods marshal managed lists and maps into fixed-size native arrays and
 * back. Policies are kept per tag as parallel arrays of cardinality, version count and Gfs value,
 * and schedules are linked to tags by schedule, site and install id. Every native status passes
 * through throwIfError, and count arguments passed by ref carry a capacity in and the filled count
 * back out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace NimbusCommon
{
    public class GfsPolicy : ICloneable
    {
        private int versions;
        private int cardinality;
        private Gfs policy;

        public int Versions
        {
            get { return versions; }
            set { versions = value; }
        }
        public int Cardinality
        {
            get { return cardinality; }
            set { cardinality = value; }
        }
        public Gfs Policy
        {
            get { return policy; }
            set { policy = value; }
        }
        /// <summary>
        /// Copies all three fields; they are value types, so the copy shares nothing with the
        /// original.
        /// </summary>
        public Object Clone()
        {
            GfsPolicy myCopy = new GfsPolicy();
            myCopy.versions = this.versions;
            myCopy.cardinality = this.cardinality;
            myCopy.policy = this.policy;
            return myCopy;
        }
    }
    public class GfsInterop
    {
        /// <summary>
        /// Eagerly created singleton; the private constructor keeps other code from creating more.
        /// </summary>
        private static GfsInterop me = new GfsInterop();
        public static GfsInterop Instance
        {
            get { return me; }
        }
        /// <summary>
        /// Character capacity for strings exchanged with the native layer; listTags also uses it as
        /// the number of preallocated tag slots.
        /// </summary>
        public int STR_LEN = 512;
        /// <summary>
        /// Capacity handed to native list calls as the starting value of their in-out count.
        /// </summary>
        public int MAX_CHILD_ITEMS = 128;
        /// <summary>
        /// Native status codes: zero or above is success, and each negative value names a specific
        /// failure.
        /// </summary>
        public int N_GFS_OK = 0;
        public int N_GFS_BAD_CALL = -1;
        public int N_GFS_SERVER_ERROR = -2;
        public int N_GFS_OBJECT_NOT_FOUND = -3;

        [DllImport("uidao.dll")]
        private static extern int connect_gfs_db(string dbPath, int strLen);

        [DllImport("uidao.dll")]
        private static extern void disconnect_gfs_db();

        [DllImport("uidao.dll")]
        private static extern int setGfsPoliciesByTag(string uniqueTag, int[] cards, int[] versions, int[] gfsPolicy, int numToSet);

        [DllImport("uidao.dll")]
        private static extern int getGfsPoliciesByTag(string uniqueTag, int[] cards, int[] versions, int[] policies, ref int maxInstances);

        [DllImport("uidao.dll")]
        private static extern int listGfsTags([In, Out, MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler))] string[] outTags, ref int maxTags);

        [DllImport("uidao.dll")]
        private static extern int getGfsTagForSchedule(int schedId, int siteId, string installId, StringBuilder outTagName);

        [DllImport("uidao.dll")]
        private static extern int setGfsTagForSchedule(int schedId, int siteId, string installId, string uniqueTag);

        [DllImport("uidao.dll")]
        private static extern int getPooledVersions(int schedId, int siteId, string installId, string uuid, UInt64[] inVersions, int[] gfsBitmaps, int[] schedIds, ref int maxInOut);

        private GfsInterop()
        {

        }
        public void connect(string dbPath)
        {
            throwIfError(connect_gfs_db(dbPath, STR_LEN));
        }

        /// <summary>
        /// Preallocates 512 strings of 512 spaces so the custom marshaler has buffers to fill;
        /// maxTags goes in as 128 and comes back as the number of tags returned, which trims the
        /// list.
        /// </summary>
        public List<string> listTags()
        {
            string[] tags = new string[STR_LEN];
            int maxTags = MAX_CHILD_ITEMS;

            initStringArray(tags, STR_LEN);

            throwIfError(listGfsTags(tags, ref maxTags));

            return new List<string>(tags).GetRange(0, maxTags);
        }
        public string getTagForSchedule(int schedId, int siteId, string installId)
        {
            // A missing tag returns null rather than throwing, so callers can tell an unlinked
            // schedule from a failure.
            StringBuilder tagName = new StringBuilder(STR_LEN);
            int error = getGfsTagForSchedule(schedId, siteId, installId, tagName);
            if (error == N_GFS_OBJECT_NOT_FOUND)
                return null;

            throwIfError(error);
            return tagName.ToString();
        }
        public void setTagForSchedule(int schedId, int siteId, string installId, string tag)
        {
            throwIfError(setGfsTagForSchedule(schedId, siteId, installId, tag));
        }

        /// <summary>
        /// Flattens the list into three parallel arrays in list order, so index i of each describes
        /// policies[i]; an empty list sends zero entries.
        /// </summary>
        public void setPoliciesForTag(List<GfsPolicy> policies, string tag)
        {
            int[] cards = new int[policies.Count];
            int[] versions = new int[policies.Count];
            int[] gfsPolicies = new int[policies.Count];
            int x = 0;

            foreach (GfsPolicy thePol in policies)
            {
                cards[x] = thePol.Cardinality;
                versions[x] = thePol.Versions;
                gfsPolicies[x] = (int)thePol.Policy;
                x++;
            }

            throwIfError(setGfsPoliciesByTag(tag, cards, versions, gfsPolicies, policies.Count));
        }

        /// <summary>
        /// Sends one entry whose policy is gfsNone, with cardinality and versions left at the
        /// runtime's zero initial values.
        /// </summary>
        public void deleteTag(string tag)
        {
            int[] cards = new int[1];
            int[] versions = new int[1];
            int[] gfsPolicies = new int[1];

            gfsPolicies[0] = (int)Gfs.gfsNone;

            throwIfError(setGfsPoliciesByTag(tag, cards, versions, gfsPolicies, 1));
        }
        /// <summary>
        /// maxInstances enters as the 128-slot capacity and returns the number of filled slots, so
        /// only that many entries become GfsPolicy objects.
        /// </summary>
        public List<GfsPolicy> getPoliciesForTag(string tag)
        {
            int[] cards = new int[MAX_CHILD_ITEMS];
            int[] versions = new int[MAX_CHILD_ITEMS];
            int[] gfsPolicies = new int[MAX_CHILD_ITEMS];
            int maxInstances = MAX_CHILD_ITEMS;

            throwIfError(getGfsPoliciesByTag(tag, cards, versions, gfsPolicies, ref maxInstances));

            List<GfsPolicy> outList = new List<GfsPolicy>();

            for (int i = 0; i < maxInstances; i++)
            {
                GfsPolicy thePol = new GfsPolicy();
                thePol.Cardinality = cards[i];
                thePol.Policy = (Gfs)gfsPolicies[i];
                thePol.Versions = versions[i];
                outList.Add(thePol);
            }
            return outList;
        }
        /// <summary>
        /// The map's keys go to native code as epoch times. For each of the count entries returned,
        /// a RetainedPair holding the mask and schedule id is stored under the time converted back
        /// from epoch, replacing that key's value. An empty map sends zero-length arrays.
        /// </summary>
        public void getPooledVersions(int schedId, int siteId, string installId, string uuid, Dictionary<DateTime, RetainedPair> map)
        {
            int count = map.Count;
            int[] masks = new int[map.Count];
            int[] ids = new int[map.Count];
            UInt64[] times = new UInt64[map.Count];

            int i = 0;
            foreach (DateTime dt in map.Keys)
            {
                times[i] = (UInt64)MiscUtil.toEpoch(dt);
                i++;
            }

            throwIfError(getPooledVersions(schedId, siteId, installId, uuid, times, masks, ids, ref count));
            RetainedPair rp;
            for( i = 0; i < count; i ++)
            {
                rp = new RetainedPair();
                rp.mask = (GfsMask)masks[i];
                rp.schedId = ids[i];
                map[MiscUtil.fromEpoch((long)times[i])] = rp;
            }
        }
        /// <summary>
        /// Non-negative codes return at once; each of the three known negative codes raises a
        /// DaoException with a short message.
        /// </summary>
        private void throwIfError(int errorCode)
        {
            if (errorCode >= N_GFS_OK) return;

            if (errorCode == N_GFS_OBJECT_NOT_FOUND) throw new DaoException("Object not found");
            if (errorCode == N_GFS_BAD_CALL) throw new DaoException("Illegal call");
            if (errorCode == N_GFS_SERVER_ERROR) throw new DaoException("Internal error");
            return;
        }

        private void initStringArray(string[] items, int initSize)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = initString(initSize);
            }
        }
        /// <summary>
        /// Builds a string of initSize spaces, e.g. 3 gives three spaces, used as a preallocated
        /// output buffer.
        /// </summary>
        private string initString(int initSize)
        {
            StringBuilder ret = new StringBuilder(initSize);
            for (int i = 0; i < initSize; i++)
                ret.Append(" ");
            return ret.ToString();
        }
    }
}

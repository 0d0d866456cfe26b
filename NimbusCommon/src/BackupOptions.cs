/*
 * Holds per-VM backup settings plus job-wide flags, scripts and policy data, and turns them into
 * one delimited string and back. serialize writes the snapshot type digit, then each BackupVMInfo
 * as a record, then the job-wide values, each after ",,,". deserialize undoes this in reverse: it
 * splits first on ",,,", then on the record and inner separators. getInfo and setInfo find and
 * replace entries in VMs by VM name. The two methods share no code, so any change to the field
 * order has to be made in both.
 */
using System;
using System.Collections.Generic;

namespace NimbusCommon
{
    public class BackupOptions
    {
        public List<BackupVMInfo> VMs;

        public bool ShutdownVmBeforeSnap
        {
            get { return shutdownVmBeforeSnap; }
            set { shutdownVmBeforeSnap = value; }
        }
        public bool PowerOnVmAfterSnap 
        {
            get { return powerOnVmAfterSnap; }
            set { powerOnVmAfterSnap = value; }
        }
        public bool AllowJobEmail 
        {
            get { return allowJobEmail; }
            set { allowJobEmail = value; }
        }
        public bool EmailErrorsOnly 
        {
            get { return emailErrorsOnly; }
            set { emailErrorsOnly = value; }
        }

        public SnapshotType SnapshotType
        {
            get { return snapshotType; }
            set { snapshotType = value; }
        }
        /// <summary>
        /// Written as its integer value at the very start of the serialized string; deserialize
        /// reads back only that first character.
        /// </summary>
        private SnapshotType snapshotType = SnapshotType.standard;

        private bool shutdownVmBeforeSnap = false;
        private bool powerOnVmAfterSnap = true;
        private bool allowJobEmail = true;
        private bool emailErrorsOnly = false;
        public string preVmScript = "";
        public string postVmScript = "";

        // some fields for policy jobs
        public PolicyJobType policyType = PolicyJobType.none;
        public string policyFilterString = "";
        public List<int> policyHosts = new List<int>();

        //    Here is how we will serialize this object by parsing out the object we care about to a delimited
        //    string, which then gets eaten up by the other side and reconstituted. 
        // 
        //    A list of objects represented by records.  Each BackupVMInfo object has the following fields: 
        //    1. int vm id
        //    2. string vm name
        //    3. string snapshot uuid
        //    4. list of drives (int)
        //    5. exclude and include lists (string, prefixed with - or +)
        //    6. list of extensions to explicity exclude
        //    7. list of volumes (string)
        //    8. site id (int)

        #region serialize/deserialize
        public BackupOptions()
        {
            VMs = new List<BackupVMInfo>();
            snapshotType = SnapshotType.standard;
        }

        /// <summary>
        /// Linear search that returns the first entry whose VmName equals vmname exactly (ordinal,
        /// case-sensitive), or null when none matches.
        /// </summary>
        public BackupVMInfo getInfo(string vmname)
        {
            foreach (BackupVMInfo info in VMs)
            {
                if (info.VmName == vmname) { return info; }
            }
            return null;
        }

        /// <summary>
        /// Drops every entry with the same VmName and then appends binfo. The replaced VM therefore
        /// moves to the end of the list, and duplicate names collapse into one entry.
        /// </summary>
        public void setInfo(BackupVMInfo binfo)
        {
            // remove the old. 
            foreach (BackupVMInfo info in new List<BackupVMInfo>(VMs))
            {
                if (info.VmName == binfo.VmName)
                {
                    // The loop walks a copy of VMs because removing from the list being enumerated
                    // would throw InvalidOperationException.
                    VMs.Remove(info);
                }
            }
            // add the new
            VMs.Add(binfo);
        }

        /// <summary>
        /// Example: snapshot type 0 and one VM (id 5, name web, snap abc, drives 0 and 1, exclude
        /// C:\tmp, include C:\data, volume C:, site 2), with default flags, empty scripts and no
        /// policy, gives
        /// 0|?|5|_|web|_|abc|_|0??1|_|-C:\tmp??+C:\data|_||_|C:|_|2|_||?|,,,0,,,1,,,1,,,0,,,,,,,,,0,,,
        /// </summary>
        public string serialize()
        {
            string serializedOut = "";
            string guidDelim = "|?|";
            string delim = "|_|";
            string inner_delim = "??";
            string singleDelim = ",,,";

            // The enum goes out as its integer, but deserialize reads only one character back, so
            // this round-trips only for values 0 to 9.
            serializedOut += (int)snapshotType;
            // This separator makes the VM list start with |?|. deserialize splits that into a
            // leading empty record and skips it.
            serializedOut += guidDelim;

            int count = 0;
            foreach (BackupVMInfo info in VMs)
            {
                // generate vm string
                serializedOut += info.VMID.ToString() + delim;
                serializedOut += info.VmName + delim;
                serializedOut += info.SnapUUID.ToString() + delim;
                int c = 0;
                foreach (int d in info.drives)
                {
                    serializedOut += d.ToString();
                    c++;
                    // The separator goes only between items: drives 0 and 1 give 0??1, and an
                    // empty list leaves the field empty.
                    if (c != info.drives.Count) serializedOut += inner_delim;
                }
                serializedOut += delim;
                c = 0;
                // Excludes and includes share one field and one counter c, so ?? is left off only
                // after the last item across both lists. The - or + prefix is how deserialize
                // tells them apart.
                int max = info.includePaths.Count + info.excludePaths.Count;
                foreach (string ex in info.excludePaths)
                {
                    serializedOut += "-" + ex;
                    c++;
                    if (c != max) serializedOut += inner_delim;
                }
                foreach (string inc in info.includePaths)
                {
                    serializedOut += "+" + inc;
                    c++;
                    if (c != max) serializedOut += inner_delim;
                }
                serializedOut += delim;
                c = 0;
                foreach (string e in info.excludeExtensions)
                {
                    serializedOut += e;
                    c++;
                    if (c != info.excludeExtensions.Count) serializedOut += inner_delim;
                }
                serializedOut += delim;
                c = 0;
                foreach (string vol in info.volumes)
                {
                    serializedOut += vol;
                    c++;
                    if (c != info.volumes.Count) serializedOut += inner_delim;
                }
                serializedOut += delim;
                c = 0;
                // SiteId defaults to -1, so an unset site is written as -1. The trailing delim
                // gives every record an empty last field.
                serializedOut += info.SiteId + delim;

                // count is compared before it is incremented, so it is always below VMs.Count and
                // |?| follows every record, including the last.
                if (count != VMs.Count)
                {
                    serializedOut += guidDelim;
                }
                count++;
            }

            // the following are hacky globals that are appended to the end of the msg. 
            serializedOut += singleDelim;
            // The four flags follow as 0 or 1, each after ,,, and in the order deserialize reads
            // them into chunks 1 to 4.
            if (shutdownVmBeforeSnap)
            {
                serializedOut += "1";
            }
            else
            {
                serializedOut += "0";
            }

            serializedOut += singleDelim;
            if (powerOnVmAfterSnap)
            {
                serializedOut += "1";
            }
            else
            {
                serializedOut += "0";
            }

            serializedOut += singleDelim;
            if (allowJobEmail)
            {
                serializedOut += "1";
            }
            else
            {
                serializedOut += "0";
            }

            serializedOut += singleDelim;
            if (emailErrorsOnly)
            {
                serializedOut += "1";
            }
            else
            {
                serializedOut += "0";
            }

            serializedOut += singleDelim;
            serializedOut += preVmScript;

            serializedOut += singleDelim;
            serializedOut += postVmScript;

            // Policy data takes one of three shapes: a type digit (3 for tag, otherwise 2) plus
            // the filter string; 1 plus the host id list; or 0 plus an empty string. deserialize
            // casts the digit back to PolicyJobType, so these digits must match that enum's
            // values.
            if (!string.IsNullOrEmpty(policyFilterString))
            {
                serializedOut += singleDelim;
                if (policyType == PolicyJobType.tag)
                {
                    serializedOut += "3";
                }
                else
                {
                    serializedOut += "2";
                }
                serializedOut += singleDelim;
                serializedOut += policyFilterString;
            }
            else if (policyHosts.Count > 0)
            {
                serializedOut += singleDelim;
                serializedOut += "1";
                serializedOut += singleDelim;
                foreach (int i in policyHosts)
                {
                    serializedOut += i + ",";
                }
                // Removes the trailing comma, so hosts 4 and 7 end the string as ,,,1,,,4,7.
                serializedOut = serializedOut.TrimEnd(new char[] { ',' });
            }
            else
            {
                serializedOut += singleDelim;
                serializedOut += "0";
                serializedOut += singleDelim;
                // The final empty value still produces a ninth chunk when split, so deserialize
                // finds guidChunks[8] on this path too.
                serializedOut += "";
            }

            return serializedOut;
        }

        /// <summary>
        /// Fills this object from a serialize string: the first character is the snapshot type, and
        /// the rest splits on ,,, into the VM list (chunk 0) and the job-wide values (chunks 1 to
        /// 8). Parsed VMs and policy hosts are added to the existing lists rather than replacing
        /// them.
        /// </summary>
        public void deserialize(string inData)
        {
            // diZZZZZz, wakey wakey eggs and bacon. 
            string guidDelim = "\\|\\?\\|";
            // These are the regex-escaped forms of the separators in serialize, because
            // Regex.Split treats | and ? as metacharacters.
            string delim = "\\|_\\|";
            string inner_delim = "\\?\\?";
            string singleDelim = ",,,";

            int i = 0;
            // TryParse leaves i at 0 when the first character is not a digit. An empty inData
            // throws here from Substring.
            int.TryParse(inData.Substring(0,1), out i);
            snapshotType = (SnapshotType)i;

            string newInData = inData.Substring(1);

            string[] guidChunks = System.Text.RegularExpressions.Regex.Split(newInData, singleDelim); 

            // Each value is read only when its chunk exists, so a shorter string leaves the
            // remaining fields at their current values.
            if (guidChunks.Length > 1)
            {
                if (guidChunks.Length > 1)
                {
                    // Only the first character of the chunk is compared, so 1 sets true and
                    // anything else sets false. An empty chunk throws from Substring.
                    shutdownVmBeforeSnap = string.Compare(guidChunks[1].Substring(0, 1), "1") == 0;
                }
                
                if (guidChunks.Length > 2)
                {
                    powerOnVmAfterSnap = string.Compare(guidChunks[2].Substring(0, 1), "1") == 0;
                }

                if (guidChunks.Length > 3)
                {
                    allowJobEmail = string.Compare(guidChunks[3].Substring(0, 1), "1") == 0;
                }

                if (guidChunks.Length > 4)
                {
                    emailErrorsOnly = string.Compare(guidChunks[4].Substring(0, 1), "1") == 0;
                }

                if (guidChunks.Length > 5)
                {
                    preVmScript = guidChunks[5];
                }

                if (guidChunks.Length > 6)
                {
                    postVmScript = guidChunks[6];
                }

                // this is policy stuff
                if (guidChunks.Length > 7)
                {
                    int pint = 0;
                    int.TryParse(guidChunks[7], out pint);
                    policyType = (PolicyJobType)pint;
                }

                if (guidChunks.Length > 8)
                {
                    // policy data, will be a ',' delim list if its hosts or a string if it is a filter
                    if (policyType == PolicyJobType.tag || policyType == PolicyJobType.name)
                    {
                        // For tag and name policies the chunk is kept as the filter string. Any
                        // other type, including none, is read as a comma list of host ids.
                        policyFilterString = guidChunks[8];
                    }
                    else
                    {
                        // an int list
                        string[] hostIds = System.Text.RegularExpressions.Regex.Split(guidChunks[8], ",");
                        foreach (string j in hostIds)
                        {
                            int ix = 0;
                            // Entries that do not parse, such as the empty string from the
                            // no-policy case, are skipped.
                            if (int.TryParse(j, out ix))
                            {
                                policyHosts.Add(ix);
                            }
                        }
                    }
                }
            }
 
            string vmList = guidChunks[0];
            string[] vmRecords = System.Text.RegularExpressions.Regex.Split(vmList, guidDelim);

            foreach (string vmRecord in vmRecords)
            {
                if (vmRecord == "")
                {
                    continue;
                }

                // Because serialize ends each record with |_|, a full record splits into nine
                // fields: id, name, snap uuid, drives, paths, extensions, volumes, site id and an
                // empty last one.
                string[] fields = System.Text.RegularExpressions.Regex.Split(vmRecord, delim);
                //0 is vmid
                // vm name
                // vm snap name
                // drives
                // excludes
                // includes
                if (fields.Length<3) {
                    // Fewer than three fields aborts the whole call. VMs parsed before this point
                    // and the job-wide values stay set.
                    throw new Exception("Malformed data to deserialize");
                }

                BackupVMInfo binf = new BackupVMInfo();
                binf.VMID = int.Parse(fields[0]);
                binf.VmName = fields[1];
                binf.SnapUUID = fields[2];
                if (fields.Length == 3) continue; //so shut up. Force Quit Backup was just created.
                string drives = fields[3];
                string excludes = fields[4];
                string extexcludes = fields[5];
                string vols = "";
                if (fields.Length > 6)
                {
                    vols = fields[6];
                }
                if (fields.Length > 7)
                {
                    // An empty site field keeps the -1 set by the BackupVMInfo constructor.
                    if (fields[7] != "") binf.SiteId = int.Parse(fields[7]);
                }

                // parse drives
                string[] driveArr = System.Text.RegularExpressions.Regex.Split(drives, inner_delim);
                // Splitting an empty string returns one empty element, which the empty check
                // drops, so an empty field yields an empty list.
                foreach (string drive in driveArr)
                {
                    if (drive != "") binf.drives.Add(int.Parse(drive));
                }

                // parse excludes
                string[] excludeArr = System.Text.RegularExpressions.Regex.Split(excludes, inner_delim);
                foreach (string exc in excludeArr)
                {
                    // Empty items are ignored. A + prefix marks an include path; any other first
                    // character is stripped as the - of an exclude.
                    if (exc == "") { }
                    else if (exc.Substring(0, 1) == "+")
                    {
                        binf.includePaths.Add(exc.Substring(1));
                    }
                    else
                    {
                        binf.excludePaths.Add(exc.Substring(1));
                    }
                }
                // parse extexcludes
                string[] extexcludeArr = System.Text.RegularExpressions.Regex.Split(extexcludes, inner_delim);
                foreach (string exc in extexcludeArr)
                {
                    if (exc != "") binf.excludeExtensions.Add(exc);
                }
                // parse volumes
                string[] volumeArr = System.Text.RegularExpressions.Regex.Split(vols, inner_delim);
                foreach (string vol in volumeArr)
                {
                    if (vol != "") binf.volumes.Add(vol);
                }

                VMs.Add(binf);
            }
        }
    #endregion
    }
}

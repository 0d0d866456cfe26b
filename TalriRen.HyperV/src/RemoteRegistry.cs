/*
 * Reads and writes the Software\TalriRen registry key on a remote host through WMI's StdRegProv
 * class in root\default. The constructor binds to that class on the host's server and makes sure
 * the key exists. Each method then fills the input parameters for one StdRegProv method, invokes
 * it and returns its returnValue, where 0 means success. No hDefKey is passed, so StdRegProv uses
 * its default hive, HKEY_LOCAL_MACHINE. Every method except deleteKey works on Software\TalriRen.
 */
using NimbusCommon;
using NimbusCommon.Physical;
using TalriRen.HyperV.Computer;
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;

namespace TalriRen.HyperV
{
    public class RemoteRegistry
    {
        /// <summary>
        /// These are numeric registry type codes, matching the entries StdRegProv returns in the
        /// Types array of EnumValues.
        /// </summary>
        public enum ValueType
        {
            REG_SZ = 1,
            REG_EXPAND_SZ = 2,
            REG_BINARY = 3,
            REG_DWORD = 4,
            REG_MULTI_SZ = 7
        }
        private const string REMOTE_REGISTRY = @"Software\TalriRen";

        private ManagementObject m_stdRegProv = null;

        protected ManagementObject StdRegProv
        {
            get { return m_stdRegProv; }
            set { m_stdRegProv = value; }
        }


        public RemoteRegistry(Host host)
        {
            // StdRegProv lives in root\default, so this scope is moved there from the host's CimV2
            // namespace, keeping the same server.
            ManagementScope remoteScope = host.CimV2Scope.Clone();
            remoteScope.Path.NamespacePath = @"root\default";

            ManagementPath p = new ManagementPath(string.Format(@"\\{0}\root\Default:StdRegProv", remoteScope.Path.Server));
            StdRegProv = new ManagementClass(remoteScope, p, null);

            try
            {
                string[] rval;
                // Enumerating subkeys doubles as an existence test. A nonzero code is taken to
                // mean the key is absent, so creation is tried once before giving up.
                int ret = enumKey(out rval);
                if (ret != 0)
                {
                    ret = createKey();
                    if (ret != 0)
                    {
                        throw new Exception("Could not create QS Key in remote registry");
                    }
                }
            }
            catch (Exception e)
            {
                // This wraps everything thrown in the try, including the create failure above, so
                // callers see only this message with the cause inside.
                throw new Exception("Could not access remote registry", e);
            }
        }


        /// <summary>
        /// Fills names with the subkeys of Software\TalriRen.
        /// </summary>
        public int enumKey(out string[] names)
        {
            ManagementBaseObject inParams = StdRegProv.GetMethodParameters("EnumKey");
            inParams["sSubKeyName"] = REMOTE_REGISTRY;

            ManagementBaseObject outparams = StdRegProv.InvokeMethod("EnumKey", inParams, null);
            names = (string[])outparams["sNames"];
            return Convert.ToInt32(outparams["returnValue"]);
        }

        public int enumValues(out string[] names, out int[] types)
        {
            ManagementBaseObject inParams = StdRegProv.GetMethodParameters("EnumValues");
            inParams["sSubKeyName"] = REMOTE_REGISTRY;

            ManagementBaseObject outparams = StdRegProv.InvokeMethod("EnumValues", inParams, null);
            names = (string[])outparams["sNames"];
            // names and types are parallel arrays, and each entry of types is a code as listed in
            // ValueType.
            types = (int[])outparams["Types"];

            return Convert.ToInt32(outparams["returnValue"]);
        }

        public int createKey()
        {
            ManagementBaseObject inParams = StdRegProv.GetMethodParameters("CreateKey");
            inParams["sSubKeyName"] = REMOTE_REGISTRY;

            ManagementBaseObject outparams = StdRegProv.InvokeMethod("CreateKey", inParams, null);
            return Convert.ToInt32(outparams["returnValue"]);
        }

        /// <summary>
        /// Unlike the other methods, regKey here is a full path under the hive, not a path relative
        /// to Software\TalriRen.
        /// </summary>
        public int deleteKey(string regKey)
        {
            ManagementBaseObject inParams = StdRegProv.GetMethodParameters("DeleteKey");
            inParams["sSubKeyName"] = regKey;

            ManagementBaseObject outparams = StdRegProv.InvokeMethod("DeleteKey", inParams, null);
            return Convert.ToInt32(outparams["returnValue"]);
        }

        public int setStringValue(string regKeyToWriteName, string regKeyToWriteValue)
        {
            ManagementBaseObject inParams = StdRegProv.GetMethodParameters("SetStringValue");
            inParams["sSubKeyName"] = REMOTE_REGISTRY;
            inParams["sValueName"] = regKeyToWriteName;
            inParams["sValue"] = regKeyToWriteValue;

            ManagementBaseObject outparams = StdRegProv.InvokeMethod("SetStringValue", inParams, null);
            return Convert.ToInt32(outparams["returnValue"]);
        }

        public int getStringValue(string keyValueToRead, out string value)
        {
            ManagementBaseObject inParams = StdRegProv.GetMethodParameters("GetStringValue");
            inParams["sSubKeyName"] = @REMOTE_REGISTRY;
            inParams["sValueName"] = @keyValueToRead;

            ManagementBaseObject outparams = StdRegProv.InvokeMethod("GetStringValue", inParams, null);
            // value is null when the provider returns no sValue, so check the return code before
            // using it.
            value = outparams["sValue"] != null ? outparams["sValue"].ToString() : null;


            return Convert.ToInt32(outparams["returnValue"]);
        }

        // relative to QS Key
        public int deleteValue(string regKeyValueToDelete)
        {
            ManagementBaseObject inParams = StdRegProv.GetMethodParameters("DeleteValue");
            inParams["sSubKeyName"] = REMOTE_REGISTRY;
            inParams["sValueName"] = regKeyValueToDelete;

            ManagementBaseObject outparams = StdRegProv.InvokeMethod("DeleteValue", inParams, null);
            return Convert.ToInt32(outparams["returnValue"]);
        }
    }
}

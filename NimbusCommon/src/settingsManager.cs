/*
 * Keeps settings tables in memory by name. Each table is loaded on first request through Interop
 * from iniPath, and keys missing on disk are filled from a template; only "nimbus" has one.
 * Callers read single values, or take the cached table, change it in place, possibly through
 * setSettingEncrypted, and write it back with saveSettings. Encrypted values pass through Interop,
 * with the table's installID as key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Text;

namespace NimbusCommon
{
    /// <summary>
    /// Settings are cached per name in memory; loads, saves and reads of the cache take lockMe.
    /// </summary>
    public class SettingsManager
    {
        //where is the config
        private string iniPath;

        public static string getBasePath()
        {
            string trialPath = "c:\\kurgan";
            if (!System.IO.Directory.Exists(trialPath))
            {
                //use the exe path
                System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                trialPath = System.IO.Path.GetDirectoryName(entryAssembly.Location);
            }
            return trialPath;
        }

        private Dictionary<String, Dictionary<String, String>> cache = new Dictionary<String, Dictionary<String, String>>();
        private Dictionary<String, String> templates = new Dictionary<String, String>();

        private Object lockMe = new Object();

        public SettingsManager() 
        {
            iniPath = getBasePath();
            // Only loads under the name "nimbus" get template defaults.
            templates["nimbus"] = NimbusIniTemplate.template;
        }

        public SettingsManager(string inPath)
        {
            iniPath = inPath;
            templates["nimbus"] = NimbusIniTemplate.template;
        }

        public Dictionary<String, String> reloadSettings(String name)
        {
            lock (lockMe)
            {
                // Dictionaries handed out earlier keep their old contents and are no longer the
                // cached table.
                cache[name] = loadSettingsFromDisk(name);
                return cache[name];
            }
        }

        public string getSetting(string template, string request)
        {
            Dictionary<string, string> sm = getSettings(template);
            string returnValue;
            // A missing key leaves returnValue null, so the caller gets null rather than an
            // exception.
            sm.TryGetValue(request, out returnValue);
            return returnValue;
        }

        public bool getSettingBool(string template, string request)
        {
            string val = getSetting(template, request);
            // Only "true" in any letter case gives true; missing, empty or any other text gives
            // false.
            if (string.IsNullOrEmpty(val))
                return false;
            else if (val.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            else
                return false;
        }

        public int getSettingInt(string template, string request)
        {
            string val = getSetting(template, request);
            int parsed = 0;
            // On failure TryParse leaves 0, so a missing or non-numeric value reads as 0.
            int.TryParse(val, out parsed);
            return parsed;
        }

        public string getSettingEncrypted(string template, string request)
        {

            String installID = getSetting(template, "installID"); //this is key for the decryption

            var val = getSetting(template, request);

            // setSettingEncrypted stores blank values unencrypted, so they come back as they are.
            if (val == null || val == "")
                return val;

            int initSize = 1024;
            StringBuilder returnValue = new StringBuilder(initSize);
            int err = Interop.decryptProtectedString(val, installID, returnValue, initSize);

            // The plain text must fit the 1024-character buffer, and any non-negative code counts
            // as success.
            if (err >= 0)
                return returnValue.ToString();
            else
                throw new Exception("Loading of encrypted setting failed");
        }

        /*****************************************************************
         * This is used for working changes - a caller may want to change*
         * several settings, then save them all at once. you can get them
         * with getSettings, then call this for each. When you are done
         * and want to get the new settings - call reset settings
         * **************************************************************/
        public void setSettingEncrypted(Dictionary<string, string> working, String key, String newValue)
        {
            //a blank is not encrypted, because the test for data store password is simply
            //seeing whether it is blank (and other callers just want a blank)
            if (newValue == null || newValue == "")
                working[key] = newValue;
            else
            {
                // The working table must already hold installID, or the indexer throws
                // KeyNotFoundException. Nothing is stored until saveSettings.
                String installID = working["installID"];

                int initSize = 1024;
                StringBuilder returnValue = new StringBuilder(initSize);
                int err = Interop.encryptProtectedString(newValue, installID, returnValue, initSize);

                if (err != 0)
                {
                    throw new Exception("Encrypt failed");
                }
                else
                {
                    working[key] = returnValue.ToString();
                }
            }
        }

        public Dictionary<String, String> getSettings(String settingsName)
        {
            lock (lockMe)
            {
                if (!cache.ContainsKey(settingsName))
                {
                     // loadSettings takes lockMe again, which works because C# locks are
                     // re-entrant on the same thread.
                     loadSettings(settingsName);
                }

                return cache[settingsName];
            }
        }

        public void setSetting(string template, string key, string newValue)
        {
            Interop.setSettingItem(key, newValue);

            // The Interop store happens first, so if the table was never loaded the indexer throws
            // after the value is already stored.
            cache[template][key] = newValue;
        }

        public void saveSettings(Dictionary<string, string> sets, string settingsName)
        {
            lock (lockMe)
            {
                // A failed store throws before the cache changes. On success the cache holds the
                // caller's dictionary itself.
                serializeSettings(sets, settingsName);
                cache[settingsName] = sets;
            }
        }

        private void loadSettings(string name)
        {
            lock (lockMe)
            {
                cache[name] =  loadSettingsFromDisk(name);
            }
        }

        private Dictionary<String, String> loadSettingsFromDisk(String name)
        {

            int arrSize = 256;
            int initSize = 10240;
            
            string[] keys = new string[arrSize];
            string[] values = new string[arrSize];
            initStringArray(keys, initSize);
            initStringArray(values, initSize);

            // Goes in as the capacity of 256 pairs, and the loop below reads it back as the number
            // of pairs filled.
            int returnSize = arrSize;

            // What is read depends on iniPath alone; name only chooses the template.
            int err = Interop.loadSettings(iniPath, keys, values, ref returnSize, initSize);

            if (err != 0)
                throw new Exception("Settings cannot be loaded");

            Dictionary<String, String> ret = new Dictionary<String, String>();
            for (int i = 0; i < returnSize; i++)
            {
                // Add throws ArgumentException if the same key comes back twice.
                ret.Add(keys[i], values[i]);
            }

            if (templates.ContainsKey(name))
            {
                //pad in the default settings...
                StringReader sr = new StringReader(templates[name]);
                // parse adds only absent keys, so values from disk win over the template's
                // defaults.
                parse(sr, ret);
            }

            return ret;
        }


        private void serializeSettings(Dictionary<String, String> set, String name)
        {
            string[] keys = new string[set.Count];
            string[] values = new string[set.Count];
            int i = 0;
            foreach (KeyValuePair<String, String> kvp in set)
            {
                keys[i] = kvp.Key;
                // A null value is stored as "", so after a reload it reads back as an empty
                // string, not null.
                if (kvp.Value == null)
                {
                    values[i] = "";
                }
                else
                {
                    values[i] = kvp.Value;
                }
                i++;
            }

            int err = Interop.storeSettings(iniPath, keys, values, set.Count);

            if (err != 0)
                throw new Exception("Settings could not be stored");
        }

        private void parse(TextReader sr, Dictionary<String, String> target)
        {
            string line = "";

            while ((line = sr.ReadLine()) != null)
            {
                line = line.Trim();

                if (line.StartsWith("#"))
                    continue;

                if (line.Length < 3)
                    continue;

                // The key is the text before the first '=' and the value the text up to the
                // second, with no trimming around '='. For example, "k=a=b" gives value "a".
                string[] tokens = line.Split('=');

                if (tokens.Length < 2)
                {
                    Console.WriteLine("Skipping malformed property in ini file");
                    continue;
                }

                // Later duplicates never overwrite, so the first template line with a given key
                // wins.
                if (!target.ContainsKey(tokens[0]))
                {
                    target[tokens[0]] = tokens[1];
                }

            }
        }

        private void initStringArray(string[] items, int initSize)
        {
            for (int x = 0; x < items.Length; x++)
            {
                // Every slot gets a fresh string of initSize spaces before the array goes to
                // Interop.loadSettings.
                items[x] = initString(initSize);
            }
        }

        private string initString(int initSize)
        {
            return new string(' ', initSize);
        }
    }
}

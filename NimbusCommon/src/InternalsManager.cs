/*
 * Reads and writes named items through the native Interop layer. A failed store becomes an
 * exception, and getItemInt turns text into an int. getBasePath returns c:\kurgan when that folder
 * exists, otherwise the entry assembly's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace NimbusCommon
{
    public class InternalsManager
    {
        //where is the config
        private string iniPath;

        public static string getBasePath()
        {
            string trialPath = "c:\\kurgan";
            if (!System.IO.Directory.Exists(trialPath))
            {
                //use the exe path
                System.Reflection.Assembly ass = System.Reflection.Assembly.GetEntryAssembly();
                trialPath = System.IO.Path.GetDirectoryName(ass.Location);
            }
            return trialPath;
        }

        private Dictionary<String, String> templates = new Dictionary<String, String>();

        public InternalsManager() 
        {
            iniPath = getBasePath();
        }

        public InternalsManager(string confPath)
        {
            iniPath = confPath;
        }

        public string getItem(String name)
        {
            int initSize = 255;
            StringBuilder returnValue = new StringBuilder(initSize);
            // The result is whatever Interop.getInternalItem leaves in a StringBuilder of capacity
            // 255.
            Interop.getInternalItem(name, returnValue, initSize);

            return returnValue.ToString();
        }

        public void setItem(String name, String value)
        {
            // Any nonzero code is treated as failure.
            int err = Interop.setInternalItem(name, value);
            if (err != 0)
                throw new Exception("Item could not be stored");
        }

        public int getItemInt(String name)
        {
            String val = getItem(name);
            int ret = 0;
            // Any text that is not a whole number, including an empty string, throws with a "could
            // not be found" message.
            if (!int.TryParse(val, out ret))
            {
                throw new Exception("Item " + name + " could not be found");
            }
            return ret;
        }

        private string initString(int initSize)
        {
            return new string(' ', initSize);
        }
    }
}

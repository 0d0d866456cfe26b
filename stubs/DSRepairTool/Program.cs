// Stand-in for the vendor's data store repair tool (DSRepairTool.exe), which
// NimbusCommon.DSRepairToolWrapper starts and whose output lines it passes on: it says on standard
// output what it does for the options the wrapper gives (-g generate the HCL; -s reset the BDB
// signatures, -y without asking; none: check the data store) and ends with 0. An unknown option
// is reported on standard error and ends it with 1. It changes no data store.
using System;

namespace DSRepairTool
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool hcl = false, signatures = false, yes = false;
            foreach (string a in args)
            {
                if (a == "-g") hcl = true;
                else if (a == "-s") signatures = true;
                else if (a == "-y") yes = true;
                else
                {
                    Console.Error.WriteLine("Unknown option: " + a);
                    return 1;
                }
            }
            if (hcl)
                Console.WriteLine("Generating the HCL");
            if (signatures)
                Console.WriteLine(yes ? "Resetting the BDB signatures" : "Reset the BDB signatures? Run again with -y to confirm.");
            if (!hcl && !signatures)
                Console.WriteLine("Checking the data store");
            Console.WriteLine("Done");
            return 0;
        }
    }
}

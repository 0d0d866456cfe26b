/*
 * Builds a temp base folder holding DBs\nimbusdb.db, created by running nimbusdb.sql from beside
 * the test assembly. Exec runs SQL on a fresh connection per call with positional parameters. Run
 * compiles a body into probe.exe in the base folder and runs it under mono with the test's bin
 * folder on MONO_PATH. It returns the program's standard output and fails the test on a build
 * error or a non-zero exit. Dispose deletes the whole base folder, DB included.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// A base folder in the temp folder holding DBs\nimbusdb.db, made from the shipped schema.
    /// </summary>
    public sealed class ProductDb : IDisposable
    {
        public string BasePath { get; }

        public ProductDb()
        {
            BasePath = Path.Combine(Path.GetTempPath(), "nimbus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(BasePath, "DBs"));
            string dir = Path.GetDirectoryName(typeof(ProductDb).Assembly.Location);
            // The schema script goes through Exec like any other statement, with no parameters.
            Exec(File.ReadAllText(Path.Combine(dir, "nimbusdb.sql")));
        }

        public object Exec(string sql, params object[] values)
        {
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(BasePath, "DBs", "nimbusdb.db")))
            using (var cmd = new SQLiteCommand(sql, con))
            {
                con.Open();
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs body as a program of its own in the base folder, where DBManager looks for the DB
        /// (beside the entry assembly), with m = DBManager.Instance; answers what it writes.
        /// env: NAME=value pairs set for that program only.
        /// </summary>
        public string Run(string body, params string[] env)
        {
            string bin = Path.GetDirectoryName(typeof(ProductDb).Assembly.Location);
            var options = new CompilerParameters(new[] { Path.Combine(bin, "NimbusCommon.dll"), Path.Combine(bin, "Wmi.Standin.dll"), Path.Combine(bin, "TalriRen.HyperV.dll"), "System.Core.dll", "System.dll", "System.Windows.Forms.dll" },
                Path.Combine(BasePath, "probe.exe")) { GenerateExecutable = true };
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "using System.Linq; class P { static void Main() { var m = NimbusCommon.DBManager.Instance; " + body + " } }");
            Assert.Empty(built.Errors);
            var start = new ProcessStartInfo("mono", options.OutputAssembly)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // The probe sits in the base folder, not beside the product DLLs. MONO_PATH is what
            // lets it load them from the test's bin folder.
            start.EnvironmentVariables["MONO_PATH"] = bin;
            foreach (string e in env)
                start.EnvironmentVariables[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd(), errors = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // The program's error output becomes the assertion message.
                Assert.True(p.ExitCode == 0, errors);
                return output;
            }
        }

        public void Dispose()
        {
            Directory.Delete(BasePath, true);
        }
    }
}

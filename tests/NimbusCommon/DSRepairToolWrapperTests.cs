/*
 * Runs DSRepairToolWrapper on the tool beside the test assembly with the given flags. It gathers
 * the tool's standard output lines until a null line ends them, and checks which action the tool
 * reports.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class DSRepairToolWrapperTests
    {
        /// <summary>Runs the tool (stubs/DSRepairTool, beside the tests) with the flags; answers its output lines.</summary>
        private static List<string> run(DSRepairToolFlags flags)
        {
            var lines = new List<string>();
            var ended = new ManualResetEventSlim();
            var tool = new DSRepairToolWrapper(Path.GetDirectoryName(typeof(DSRepairToolWrapperTests).Assembly.Location), flags);
            // Waiting on ended after run lets the last lines in, even when they arrive after run
            // returns.
            tool.NewStandardOutMessage += line => { if (line == null) ended.Set(); else lines.Add(line); };
            tool.run(30000);
            Assert.True(ended.Wait(30000));
            return lines;
        }

        [Fact]
        public void ToolGetsTheOptionsOfItsFlagsAndItsOutputIsPassedOn()
        {
            // With both flags set, only the HCL generation is reported.
            Assert.Equal(new[] { "Generating the HCL", "Done" }, run(new DSRepairToolFlags { generateHCL = true, resetBDBSigs = true }));
            Assert.Equal(new[] { "Resetting the BDB signatures", "Done" }, run(new DSRepairToolFlags { resetBDBSigs = true }));
        }
    }
}

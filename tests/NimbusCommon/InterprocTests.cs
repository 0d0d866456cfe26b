using System.Threading;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class InterprocTests
    {
        /// <summary>
        /// The diagnostic run's stop request (ABDDiagnosticManager: "stopBenchmark" on topic 1), sent
        /// by another process, stops the benchmark of the tool listening through IPCHelper.
        /// </summary>
        [Fact]
        public void AStopRequestFromAnotherProcessStopsTheBenchmark()
        {
            var helper = new IPCHelper { conn = new InterprocConnection(), isBenchmark = true };
            helper.conn.connect(1);
            try
            {
                helper.conn.subscribeToTopic(1).MessageReceived += helper.IPC_MessageReceived;
                using (var db = new ProductDb())
                {
                    db.Run(@"var c = new NimbusCommon.InterprocConnection(); c.connect(2);
                        c.send(new System.Collections.Generic.Dictionary<string, string> { { ""stopBenchmark"", """" } }, 1);
                        c.dispose();");
                }
                for (int i = 0; i < 100 && helper.keepRunning; i++) Thread.Sleep(20);
                Assert.False(helper.keepRunning);
            }
            finally
            {
                helper.conn.dispose();
            }
        }
    }
}

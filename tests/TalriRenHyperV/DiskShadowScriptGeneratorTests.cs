using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.VSS;
using Xunit;

namespace Tests.TalriRenHyperV
{
    public class DiskShadowScriptGeneratorTests
    {
        // A host volume known by its GUID path only (no WMI here).
        private class FixedVolume : Volume
        {
            private readonly string m_id;
            public FixedVolume(string id) : base(null, null) { m_id = id; }
            public override string ID { get { return m_id; } }
        }

        private static List<VolumeToExpose> TwoVolumes()
        {
            return new List<VolumeToExpose>
            {
                new VolumeToExpose(new FixedVolume(@"\\?\Volume{aaaa}\"), "qsi_7_0"),
                new VolumeToExpose(new FixedVolume(@"\\?\Volume{bbbb}\"), "qsi_7_1")
            };
        }

        private static string[] Lines(System.Text.StringBuilder script)
        {
            return script.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void CreateScriptSnapshotsEachVolumeAndExposesItUnderItsName()
        {
            DiskShadowScriptGenerator gen = new DiskShadowScriptGenerator(TwoVolumes());
            gen.MetaDataFile = @"C:\Windows\qsi\backup.cab";
            gen.WritersToInclude.Add("{writer-in}");
            gen.WritersToExclude.Add("{writer-out}");

            string[] lines = Lines(gen.createShadowCopyScript());

            Assert.Equal(12, lines.Length);
            Assert.Equal(new[] { "set context persistent", @"set metadata C:\Windows\qsi\backup.cab", "set verbose on", "begin backup" }, lines.Take(4));
            Match first = Regex.Match(lines[4], @"^add volume \\\\\?\\Volume\{aaaa\}\\ alias (\S+)$");
            Match second = Regex.Match(lines[5], @"^add volume \\\\\?\\Volume\{bbbb\}\\ alias (\S+)$");
            Assert.True(first.Success && second.Success, lines[4] + " / " + lines[5]);
            Assert.NotEqual(first.Groups[1].Value, second.Groups[1].Value);
            Assert.Equal(new[] { "writer verify {writer-in}", "writer exclude {writer-out}", "create" }, lines.Skip(6).Take(3));
            Assert.Equal("EXPOSE %" + first.Groups[1].Value + "% qsi_7_0", lines[9]);
            Assert.Equal("EXPOSE %" + second.Groups[1].Value + "% qsi_7_1", lines[10]);
            Assert.Equal("end backup", lines[11]);
        }

        [Fact]
        public void NoWritersLeavesOutWriterRulesAndAnEmptyMetadataFile()
        {
            DiskShadowScriptGenerator gen = new DiskShadowScriptGenerator(TwoVolumes());
            gen.NoWriters = true;
            gen.WritersToInclude.Add("{writer-in}");

            string[] lines = Lines(gen.createShadowCopyScript());

            Assert.Equal("set context persistent nowriters", lines[0]);
            Assert.Equal("set verbose on", lines[1]);
            Assert.DoesNotContain(lines, l => l.StartsWith("writer") || l.StartsWith("set metadata"));
            Assert.Equal("create", lines[5]);
        }

        [Fact]
        public void DeleteScriptRemovesTheExposedCopiesByName()
        {
            DiskShadowScriptGenerator gen = new DiskShadowScriptGenerator(TwoVolumes());

            string[] lines = Lines(gen.deleteShadowCopyScript()).Where(l => l.Length > 0).ToArray();

            Assert.Equal(new[] { "delete shadows exposed qsi_7_0", "delete shadows exposed qsi_7_1" }, lines);
        }
    }
}

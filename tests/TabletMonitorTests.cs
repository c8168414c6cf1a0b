/*
 * Tests a bundled tablet monitor executable and two types from the assembly aliased as Monitor.
 * Two tests run the executable with a test flag, then check its exit code and the report text file
 * it leaves in its own folder, so a later run overwrites the earlier report. One test drives data
 * migration step by step in a throwaway root, with each step relying on the folders the previous
 * one left. The last test checks that download links must match exactly.
 */
extern alias Monitor;
using System.Collections.Generic;
using System.IO;
using Xunit;
using DataMigration = Monitor::DirectorScoreboard.DataMigration;
using UpdateLinks = Monitor::TorviRex.UpdateLinks;

namespace BoardSide.Tests
{
    public class TabletMonitorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test resolves this folder again.
        /// </summary>
        readonly string folder = Parts.Folder("002_DirectorScoreboard");
        string Exe { get { return Path.Combine(folder, "BoardSide Tablet Monitor.exe"); } }

        [Fact]
        public void SmokeTestStartsTheBundledServiceOnlyWithAnIsolatedDataFolder()
        {
            // A free port is passed so that the run after the smoke test can be probed on it.
            int port = Parts.FreePort();
            var environment = new Dictionary<string, string> { { "TABLET_MONITOR_PORT", port.ToString() }, { "TABLET_MONITOR_DATA", Parts.TemporaryFolder() } };
            Assert.Equal(0, Parts.Run(Exe, "--smoke-test", "", environment).Code);
            Assert.Equal("PASS: bundled service, WebView2, and isolated monitor identity.", File.ReadAllText(Path.Combine(folder, "smoke-test.txt")));
            // The assertion requires that nothing answers on that port once the smoke-test process
            // has exited.
            Assert.False(Parts.Answers(port));

            // An empty data path must be rejected with exit code 1 and a FAIL report instead of
            // falling back to a shared folder.
            environment["TABLET_MONITOR_DATA"] = "";
            Assert.Equal(1, Parts.Run(Exe, "--smoke-test", "", environment).Code);
            Assert.Equal("FAIL: Use an isolated test data folder.", File.ReadAllText(Path.Combine(folder, "smoke-test.txt")));
        }

        [Fact]
        public void PolicyTestPasses()
        {
            Assert.Equal(0, Parts.Run(Exe, "--policy-test").Code);
            Assert.Equal("PASS: monitor window restricted to its own local service.", File.ReadAllText(Path.Combine(folder, "policy-test.txt")));
        }

        [Fact]
        public void DataMigrationTakesTheBestLegacyFolderOnce()
        {
            var root = Parts.TemporaryFolder();
            string destination = Path.Combine(root, "ElsaVia-Studio", "Tablet-Monitor", "Data"), legacy = Path.Combine(root, "ALBELOR-Tablet-Monitor", "Data");
            // No source: the destination is named but not created.
            Assert.Equal(destination, DataMigration.EnsureMonitor(root));
            Assert.False(Directory.Exists(destination));

            // A legacy folder without settings.json still counts when it is the only one.
            Directory.CreateDirectory(Path.Combine(legacy, "pairs"));
            File.WriteAllText(Path.Combine(legacy, "pairs", "tablet.json"), "{}");
            // Migration copies rather than moves, so the legacy file must remain.
            DataMigration.EnsureMonitor(root);
            Assert.True(File.Exists(Path.Combine(destination, "pairs", "tablet.json")));
            Assert.True(File.Exists(Path.Combine(legacy, "pairs", "tablet.json")));

            // An existing destination is left untouched.
            File.WriteAllText(Path.Combine(legacy, "settings.json"), "{}");
            // The destination already exists from the previous step, so settings.json added to the
            // legacy folder must not reach it.
            DataMigration.EnsureMonitor(root);
            Assert.False(File.Exists(Path.Combine(destination, "settings.json")));

            // A later candidate holding settings.json wins over an earlier one without it.
            Directory.CreateDirectory(Path.Combine(root, "ALBELOR-OBS-Scoreboard", "Data"));
            var later = Path.Combine(root, "RensariaDesigns", "DirectorScoreboard", "Data");
            Directory.CreateDirectory(later);
            File.WriteAllText(Path.Combine(later, "settings.json"), "{\"from\":\"later\"}");
            // The candidate without settings.json was created first, so this checks ordering and
            // preference together.
            destination = DataMigration.Ensure(root);
            Assert.Equal("{\"from\":\"later\"}", File.ReadAllText(Path.Combine(destination, "settings.json")));
            // No leftover folders matching Data-migration-* may remain beside the destination.
            Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(destination), "Data-migration-*"));
        }

        [Fact]
        public void OnlyTheExactDownloadLinkIsADownload()
        {
            Assert.True(UpdateLinks.IsDownload(UpdateLinks.DownloadUrl));
            // Upper-casing the link must fail, so the comparison is case-sensitive.
            Assert.False(UpdateLinks.IsDownload(UpdateLinks.DownloadUrl.ToUpperInvariant()));
            // An appended query string must fail, so a mere prefix match is not enough.
            Assert.False(UpdateLinks.IsDownload(UpdateLinks.DownloadUrl + "?v=2"));
        }
    }
}

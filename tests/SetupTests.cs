/*
 * Tests the Tablet Monitor's install steps, reached through the Setup extern alias: installing a
 * payload archive under the install root, the archive embedded in the Setup assembly, and
 * migrating legacy data. Each test archive is built in memory and handed to InstallComponent as a
 * payload would be.
 */
extern alias Setup;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using SuiteMonitor = Setup::SuiteMonitor;

namespace BoardSide.Tests
{
    public class SetupTests
    {
        // Parts points LocalApplicationData, and with it the install root, at a temporary folder.
        readonly string temporary = Parts.TemporaryFolder();

        /// <summary>
        /// The writing archive is opened with leaveOpen because disposing it writes the zip's
        /// directory into the stream, which must then stay open to be rewound and read.
        /// </summary>
        static void Install(params (string Name, string Text)[] entries)
        {
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    foreach (var entry in entries)
                        using (var writer = new StreamWriter(zip.CreateEntry(entry.Name).Open(), Encoding.UTF8)) writer.Write(entry.Text);
                stream.Position = 0;
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) SuiteMonitor.InstallComponent(zip);
            }
        }

        [Fact]
        public void InstallWritesChangedFilesUnderTheRootOnly()
        {
            string root = SuiteMonitor.InstallationRoot, server = Path.Combine(root, "app", "server.mjs"), exe = Path.Combine(root, "BoardSide Tablet Monitor.exe");
            Install(("BoardSide Tablet Monitor.exe", "exe 1"), ("app/server.mjs", "server 1"));
            Assert.Equal("server 1", File.ReadAllText(server));

            var earlier = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Backdating both files shows which ones the second install rewrites: the unchanged
            // server keeps its old time, while the changed exe gets new content.
            File.SetLastWriteTimeUtc(server, earlier);
            File.SetLastWriteTimeUtc(exe, earlier);
            Install(("BoardSide Tablet Monitor.exe", "exe 2"), ("app/server.mjs", "server 1"));
            Assert.Equal(earlier, File.GetLastWriteTimeUtc(server));
            Assert.Equal("exe 2", File.ReadAllText(exe));

            // An entry that climbs out of the root with .. is refused, and nothing is written
            // beside the root.
            var error = Assert.Throws<Exception>(() => Install(("../Tablet-Monitor2/outside.txt", "x")));
            Assert.Equal("Invalid package path.", error.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root), "Tablet-Monitor2", "outside.txt")));
        }

        [Fact]
        public void EmbeddedPayloadHoldsTheMonitorAndItsRuntime()
        {
            using (var zip = new ZipArchive(typeof(SuiteMonitor).Assembly.GetManifestResourceStream("payload.zip")))
            {
                var names = zip.Entries.Select(entry => entry.FullName).ToArray();
                foreach (var name in new[] { "BoardSide Tablet Monitor.exe", "LicenseHost.exe", "app/server.mjs", "runtime/node.exe", "runtime/MicrosoftEdgeWebview2Setup.exe" }) Assert.Contains(name, names);
            }
        }

        [Fact]
        public void PrepareMigratesTheLegacyMonitorData()
        {
            // Two GetDirectoryName calls on the install root give the local root, where the legacy
            // folder is looked for.
            var local = Path.GetDirectoryName(Path.GetDirectoryName(SuiteMonitor.InstallationRoot));
            var legacy = Path.Combine(local, "ALBELOR-Tablet-Monitor", "Data");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "settings.json"), "{\"tablets\":15}");
            SuiteMonitor.PrepareComponent();
            Assert.Equal("{\"tablets\":15}", File.ReadAllText(Path.Combine(SuiteMonitor.InstallationRoot, "Data", "settings.json")));
        }
    }
}

/*
 * Checks the Broadcast part through its own types, reached by the Broadcast extern alias:
 * Program's URL rules, starting and health-checking the local Node service, a MainWindow run on
 * its own STA thread against saved settings, and how DataMigration.Ensure chooses between legacy
 * folders. Program.Data and the legacy folders sit under LocalApplicationData, which Parts points
 * at a temporary folder.
 */
extern alias Broadcast;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using DataMigration = Broadcast::DirectorScoreboard.DataMigration;
using MainWindow = Broadcast::DirectorScoreboard.MainWindow;
using Program = Broadcast::DirectorScoreboard.Program;

namespace BoardSide.Tests
{
    public class BroadcastTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh, empty folder to
        /// pass to DataMigration.Ensure as its local root.
        /// </summary>
        readonly string root = Parts.TemporaryFolder();

        [Fact]
        public void UrlRulesAcceptOnlyTheirOwnAddresses()
        {
            const string reader = "https://acl.thecornholeapp.com/my-events/12345/tournament/678";
            // A trailing slash, a query or a fragment leaves AbsolutePath at the tournament path,
            // so all four count as the same reader.
            foreach (var same in new[] { reader, reader + "/", reader + "?tab=scorezone", reader + "#live" }) Assert.True(Program.IsReader(same, "12345", "678"), same);
            // Rejected in turn: another event, tournament 6789 against 678, a deeper page, plain
            // http, a lookalike host, user info and port 8443.
            foreach (var other in new[] { "https://acl.thecornholeapp.com/my-events/12346/tournament/678", reader + "9", reader + "/matches", "http://acl.thecornholeapp.com/my-events/12345/tournament/678",
                "https://acl.thecornholeapp.com.evil.test/my-events/12345/tournament/678", "https://user@acl.thecornholeapp.com/my-events/12345/tournament/678", "https://acl.thecornholeapp.com:8443/my-events/12345/tournament/678" })
                Assert.False(Program.IsReader(other, "12345", "678"), other);

            Assert.True(Program.IsHubReader("https://acl.thecornholeapp.com/hub/678/scorezone?view=all", "678"));
            foreach (var other in new[] { "https://acl.thecornholeapp.com/hub/6789/scorezone", "http://acl.thecornholeapp.com/hub/678", "https://acl.thecornholeapp.com.evil.test/hub/678", "https://user@acl.thecornholeapp.com/hub/678", "https://acl.thecornholeapp.com:8443/hub/678" })
                Assert.False(Program.IsHubReader(other, "678"), other);
            // Splitting /hub/ on slashes gives empty segments, so without the IsNullOrEmpty guard
            // an empty tournament would match.
            Assert.False(Program.IsHubReader("https://acl.thecornholeapp.com/hub/", ""));

            Assert.True(Program.IsLocal(Program.Address + "/setup"));
            foreach (var other in new[] { "https://127.0.0.1:17831/", "http://127.0.0.1:17841/", "http://127.0.0.1.evil.test:17831/", "http://user@127.0.0.1:17831/", "http://localhost:17831/" })
                Assert.False(Program.IsLocal(other), other);
            Assert.Equal("http://127.0.0.1:17831/overlay/second", Program.OverlayAddress("second"));
        }

        [Fact]
        public void StartServiceBringsUpTheHealthyLocalService()
        {
            // If something already answered on 17831, the later true result would not show that
            // this service started.
            Assert.False(Program.Healthy());
            using (var service = Program.StartService())
            {
                try
                {
                    // Polls up to 50 times at 200 ms, giving node about ten seconds to answer
                    // /api/app-info with the expected name and version.
                    for (int i = 0; i < 50 && !Program.Healthy(); i++) Thread.Sleep(200);
                    Assert.True(Program.Healthy());
                }
                finally { service.Kill(); service.WaitForExit(3000); }
            }
            Assert.False(Program.Healthy());
        }

        [Fact]
        public void AWrongHubLinkInBroadcastTwoLeavesBroadcastOneRead()
        {
            Directory.CreateDirectory(Program.Data);
            // Broadcast 2's hub link names tournament 999 while its tournament is 333, so
            // IsHubReader rejects it; Broadcast 1 has no link to reject.
            File.WriteAllText(Path.Combine(Program.Data, "settings.json"), "{\"channels\":{\"main\":{\"eventId\":\"12345\",\"tournament\":\"678\"},"
                + "\"second\":{\"eventId\":\"222\",\"tournament\":\"333\",\"scorezoneUrl\":\"https://acl.thecornholeapp.com/hub/999/scorezone\"}}}");
            // The window runs as Program.Main runs it. The stand-in's scripts answer null, so a
            // Broadcast 1 that is still read stops at waiting for its Scorezone.
            string shown = null;
            var thread = new Thread(() =>
            {
                using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset))
                using (var window = new MainWindow(signal))
                using (var poll = new System.Windows.Forms.Timer { Interval = 250 })
                {
                    // The poll timer ticks on the window's own thread, so it can read the status
                    // label directly; it ends the loop on the waiting text or after 20 seconds.
                    var status = window.Controls.OfType<Label>().Single();
                    var until = DateTime.UtcNow.AddSeconds(20);
                    poll.Tick += delegate
                    {
                        shown = status.Text;
                        if (shown.StartsWith("Broadcast 1: Waiting") || DateTime.UtcNow > until) Application.ExitThread();
                    };
                    poll.Start();
                    Application.Run(window);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The 60-second limit keeps a hung window from blocking the run.
            Assert.True(thread.Join(60000));
            Assert.Equal("Broadcast 1: Waiting for ACL Scorezone to load…", shown);
            Assert.False(Program.Healthy());
        }

        [Fact]
        public void EnsurePrefersTheEarlierLegacyFolderOnlyWhenItHoldsSettings()
        {
            string earlier = Path.Combine(root, "ALBELOR-OBS-Scoreboard", "Data"), later = Path.Combine(root, "SeldaVex", "ACLOBSScoreboard", "Data");
            Directory.CreateDirectory(earlier);
            // The earlier folder holds only pairs.json, so the later folder's settings win and
            // nothing from the earlier one is merged in.
            File.WriteAllText(Path.Combine(earlier, "pairs.json"), "{}");
            Directory.CreateDirectory(later);
            File.WriteAllText(Path.Combine(later, "settings.json"), "later");
            var destination = DataMigration.Ensure(root);
            Assert.Equal(Path.Combine(root, "ElsaVia-Studio", "Broadcast", "Data"), destination);
            Assert.Equal("later", File.ReadAllText(Path.Combine(destination, "settings.json")));
            Assert.False(File.Exists(Path.Combine(destination, "pairs.json")));

            // With the destination gone Ensure migrates again, and now that the earlier folder
            // holds settings.json it is the one chosen.
            Directory.Delete(destination, true);
            File.WriteAllText(Path.Combine(earlier, "settings.json"), "earlier");
            Assert.Equal("earlier", File.ReadAllText(Path.Combine(DataMigration.Ensure(root), "settings.json")));
        }
    }
}

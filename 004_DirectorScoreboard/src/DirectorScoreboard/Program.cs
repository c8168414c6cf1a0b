using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DirectorScoreboard
{
    internal static class Program
    {
        /// <summary>
        /// The trailing directory separator from BaseDirectory lets Path.Combine join bundled paths
        /// directly.
        /// </summary>
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The folder DataMigration.Ensure migrates saved data into.
        /// </summary>
        internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElsaVia-Studio", "Broadcast", "Data");
        /// <summary>
        /// The Tablet Monitor keeps 17841, so the two local services never share a port.
        /// </summary>
        internal const int Port = 17831;
        internal static string Address { get { return "http://127.0.0.1:" + Port; } }
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        internal static string OverlayAddress(string id) { return Address + "/overlay/" + id; }
        internal static bool IsLocal(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.Port == Port && string.IsNullOrEmpty(uri.UserInfo); }
        /// <summary>
        /// ACL pages only: https on the default port, with no user info in front of the host.
        /// </summary>
        static bool Acl(string value, out Uri uri) { return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "acl.thecornholeapp.com" && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo); }
        /// <summary>
        /// The reader page ConfigureSlot opens; a trailing slash, a query or a fragment is still the
        /// same page.
        /// </summary>
        internal static bool IsReader(string value, string eventId, string tournament)
        {
            Uri uri; string path = "/my-events/" + eventId + "/tournament/" + tournament;
            return Acl(value, out uri) && (uri.AbsolutePath == path || uri.AbsolutePath == path + "/");
        }
        /// <summary>
        /// A Tournament Hub link names its tournament as one whole path segment, so "6789" does not
        /// pass for tournament "678".
        /// </summary>
        internal static bool IsHubReader(string value, string tournament) { Uri uri; return !string.IsNullOrEmpty(tournament) && Acl(value, out uri) && uri.AbsolutePath.Split('/').Contains(tournament); }
        internal static bool Healthy()
        {
            // The reply must carry both the service name and the version string, so another
            // program on the port is not taken as this service. The proxy is bypassed and any
            // error, including the 500 ms timeout, counts as not healthy.
            try { var request = (HttpWebRequest)WebRequest.Create(Address + "/api/app-info"); request.Proxy = null; request.Timeout = 500; using (var response = request.GetResponse()) using (var stream = new StreamReader(response.GetResponseStream())) { var value = stream.ReadToEnd(); return value.Contains("\"albelor-obs-scoreboard\"") && value.Contains("\"1.19.4\""); } }
            catch { return false; }
        }
        internal static Process StartService()
        {
            Directory.CreateDirectory(Data);
            var info = new ProcessStartInfo(Path.Combine(Folder, "runtime", "node.exe"), "\"" + Path.Combine(Folder, "app", "server.mjs") + "\"") { WorkingDirectory = Path.Combine(Folder, "app"), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["SCOREBOARD_DATA"] = Data;
            info.EnvironmentVariables["SCOREBOARD_PORT"] = Port.ToString();
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += delegate(object _, DataReceivedEventArgs e) { };
            // Only standard error is kept, appended line by line to service.log; logging failures
            // are swallowed so they cannot break the service pipe.
            process.ErrorDataReceived += delegate(object _, DataReceivedEventArgs e) { if (e.Data != null) { try { File.AppendAllText(Path.Combine(Data, "service.log"), e.Data + Environment.NewLine); } catch { } } };
            // Both streams are drained, since a full pipe would stall the service.
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
            return process;
        }
        [STAThread] static void Main()
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            bool createdMutex; using (var mutex = new Mutex(true, "Local\\RensariaDesignsDirectorScoreboard", out createdMutex))
            {
                if (!createdMutex)
                {
                    // A second start only asks the running one to come forward, then exits.
                    try { using (var redirect = EventWaitHandle.OpenExisting("Local\\RensariaDesignsDirectorScoreboard.Show")) redirect.Set(); }
                    catch { }
                    return;
                }
                try { DataMigration.Ensure(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Saved data migration"); mutex.ReleaseMutex(); return; }
                using (var redirect = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\RensariaDesignsDirectorScoreboard.Show"))
                {
                    Application.Run(new MainWindow(redirect));
                }
                mutex.ReleaseMutex();
            }
        }
    }
}

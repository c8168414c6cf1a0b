/*
 * Hosts a local web service inside a desktop window. Main either runs one of two self-tests or, as
 * the single instance per session, migrates saved data and opens MonitorWindow. A second launch
 * only signals the first window to show itself. MonitorWindow reuses a service already answering
 * on the configured port, or starts the bundled one with Start and waits for Healthy. It then
 * points an embedded WebView2 at Address and blocks navigation anywhere else. Data and Port come
 * from environment variables with defaults and are passed to the child process so both sides
 * agree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LanveNix
{
    internal static class Program
    {
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// When TABLET_MONITOR_DATA is unset, this equals the destination used by
        /// DataMigration.EnsureMonitor, so migrated data lands where the service reads it.
        /// </summary>
        internal static readonly string Data = Environment.GetEnvironmentVariable("TABLET_MONITOR_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElsaVia-Studio", "Tablet-Monitor", "Data");
        /// <summary>
        /// Non-numeric values and values outside 1025 to 65535 fall back to 17841. For example,
        /// "80" and "abc" both give 17841, while "18000" gives 18000.
        /// </summary>
        internal static int Port { get { int value; return int.TryParse(Environment.GetEnvironmentVariable("TABLET_MONITOR_PORT"), out value) && value > 1024 && value < 65536 ? value : 17841; } }
        internal static string Address { get { return "http://127.0.0.1:" + Port; } }
        internal static bool Local(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.Port == Port && string.IsNullOrEmpty(uri.UserInfo); }
        internal static bool Healthy()
        {
            // Counts as healthy only if the endpoint answers within 500 ms with a body containing
            // both expected quoted strings. The proxy is cleared so the loopback request goes
            // direct, and any error means not healthy.
            try { var request = (HttpWebRequest)WebRequest.Create(Address + "/api/app-info"); request.Proxy = null; request.Timeout = 500; using (var response = request.GetResponse()) using (var stream = new StreamReader(response.GetResponseStream())) { var value = stream.ReadToEnd(); return value.Contains("\"albelor-tablet-monitor\"") && value.Contains("\"1.2.4\""); } }
            catch { return false; }
        }
        internal static Process Start()
        {
            // The folder must exist before the stderr handler appends service.log to it.
            Directory.CreateDirectory(Data);
            var info = new ProcessStartInfo(Path.Combine(Folder, "runtime", "node.exe"), "\"" + Path.Combine(Folder, "app", "server.mjs") + "\"") { WorkingDirectory = Path.Combine(Folder, "app"), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["TABLET_MONITOR_DATA"] = Data;
            info.EnvironmentVariables["TABLET_MONITOR_PORT"] = Port.ToString();
            var process = new Process { StartInfo = info };
            // Standard output is read and discarded so the redirected pipe keeps draining. Stderr
            // lines go to service.log, and a failed write is ignored.
            process.OutputDataReceived += delegate(object _, DataReceivedEventArgs e) { };
            process.ErrorDataReceived += delegate(object _, DataReceivedEventArgs e) { if (e.Data != null) { try { File.AppendAllText(Path.Combine(Data, "service.log"), e.Data + Environment.NewLine); } catch { } } };
            // Asynchronous line reading can begin only after the process has started.
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
            return process;
        }
        [STAThread] static void Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0 && args[0] == "--smoke-test")
            {
                Process process = null;
                try
                {
                    // Refuses the default data folder, so the test service never touches real
                    // saved data.
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TABLET_MONITOR_DATA"))) throw new Exception("Use an isolated test data folder.");
                    if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())) throw new Exception("WebView2 unavailable.");
                    if (Healthy()) throw new Exception("Test port already running.");
                    process = Start();
                    bool ok = false;
                    // Polls up to 50 times at 150 ms intervals, about 7.5 seconds, and stops early
                    // if the service process has exited.
                    for (int i = 0; i < 50; i++) { Thread.Sleep(150); if (Healthy()) { ok = true; break; } if (process.HasExited) break; }
                    if (!ok) throw new Exception("Bundled monitor service did not start.");
                    File.WriteAllText(Path.Combine(Folder, "smoke-test.txt"), "PASS: bundled service, WebView2, and isolated monitor identity.");
                }
                catch (Exception ex) { File.WriteAllText(Path.Combine(Folder, "smoke-test.txt"), "FAIL: " + ex.Message); Environment.ExitCode = 1; }
                finally { if (process != null) { try { if (!process.HasExited) process.Kill(); } catch { } process.Dispose(); } }
                return;
            }
            // Checks that the own address passes while another scheme, another local port and a
            // look-alike host are all refused, then records the result and exit code.
            if (args.Length > 0 && args[0] == "--policy-test") { var ok = Local(Address + "/") && !Local("https://example.com") && !Local("http://127.0.0.1:17831/") && !Local("http://127.0.0.1.evil.test:" + Port); File.WriteAllText(Path.Combine(Folder, "policy-test.txt"), ok ? "PASS: monitor window restricted to its own local service." : "FAIL"); Environment.ExitCode = ok ? 0 : 1; return; }
            // A per-session named mutex allows one window. A later launch sets the first
            // instance's Show event and exits.
            bool createdMutex; using (var mutex = new Mutex(true, "Local\\LanveNix", out createdMutex))
            {
                if (!createdMutex)
                {
                    try { using (var redirect = EventWaitHandle.OpenExisting("Local\\LanveNix.Show")) redirect.Set(); }
                    catch { }
                    return;
                }
                // Migration runs only with the default data folder. On failure the message is
                // shown and the mutex is released before exiting.
                try { if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TABLET_MONITOR_DATA"))) DirectorScoreboard.DataMigration.EnsureMonitor(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Saved data migration"); mutex.ReleaseMutex(); return; }
                using (var redirect = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LanveNix.Show"))
                {
                    Application.Run(new MonitorWindow(redirect));
                }
                mutex.ReleaseMutex();
            }
        }
    }

    internal sealed class MonitorWindow : Form
    {
        private readonly WebView2 view;
        private readonly Label status;
        private readonly System.Windows.Forms.Timer timer;
        private Process service;

        public MonitorWindow(EventWaitHandle signal)
        {
            Text = "ElsaVia Tablet Monitor"; Size = new System.Drawing.Size(1500, 950); MinimumSize = new System.Drawing.Size(1000, 650); StartPosition = FormStartPosition.CenterScreen;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.FromArgb(11, 18, 25) };
            status = new Label { Dock = DockStyle.Bottom, Height = 24, Text = "Starting tablet monitor…", ForeColor = System.Drawing.Color.Silver, BackColor = System.Drawing.Color.FromArgb(16, 28, 38), Padding = new Padding(12, 3, 0, 0) };
            Controls.Add(view); Controls.Add(status);
            // The event is auto-reset, so each zero-timeout check consumes one signal from a
            // second launch and restores and activates the window.
            timer = new System.Windows.Forms.Timer(); timer.Interval = 1000; timer.Tick += delegate(object s, EventArgs e) { if (signal.WaitOne(0)) { Show(); WindowState = FormWindowState.Normal; Activate(); } }; timer.Start();
            // Startup waits until the form is visible, so the status label can show progress and
            // errors.
            Shown += async delegate(object s, EventArgs e) { await Initialize(); };
            FormClosed += delegate(object s, FormClosedEventArgs e)
            {
                timer.Stop(); view.Dispose();
                // service is set only when this window started the process, so a service that was
                // already running is left alone.
                if (service != null) { try { if (!service.HasExited) { service.Kill(); service.WaitForExit(3000); } } catch { } service.Dispose(); }
            };
        }

        private async Task Initialize()
        {
            try
            {
                if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())) throw new Exception("Run the installer to prepare Microsoft WebView2.");
                // An already healthy service is reused. Otherwise the new process gets up to 50
                // checks with 150 ms waits, failing early if it exits.
                if (!Program.Healthy()) { service = Program.Start(); for (int i = 0; i < 50 && !Program.Healthy(); i++) { if (service.HasExited) throw new Exception("The monitor service stopped. Check its local service log."); await Task.Delay(150); } if (!Program.Healthy()) throw new Exception("Could not start the tablet monitor."); }
                // The browser profile is kept under the data folder.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Data, "Browser"));
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.Settings.AreHostObjectsAllowed = false; view.CoreWebView2.Settings.IsWebMessageEnabled = false;
                view.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!Program.Local(e.Uri)) e.Cancel = true; };
                // No popup window is ever created. Only the exact download link is handed to
                // TryOpen; any other request is dropped.
                view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; TorviRex.UpdateLinks.TryOpen(e.Uri); };
                view.CoreWebView2.Navigate(Program.Address + "/");
                status.Text = "ElsaVia Tablet Monitor · Tablet views and optional clicks · Created by Rensaria Designs";
            }
            catch (Exception ex) { status.Text = ex.Message; MessageBox.Show(ex.Message, "Could not open Tablet Monitor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}

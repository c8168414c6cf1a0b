/*
 * Hosts a window that starts or reuses a local scoreboard service, shows its control page in a
 * WebView2, and drives two reader slots that scrape a remote tournament page and post what they
 * read to that service. A two-second timer runs Tick, which fetches /api/state, applies each
 * channel's config through ConfigureSlot, reads live scores in each slot's main view, fetches
 * state again, then reads completed results or match stats in each slot's hidden result view and
 * reloads finished readers on request. The busy flag keeps ticks from overlapping, and the key
 * from /api/bootstrap goes with every post and is fetched again after a 401. Initialize must
 * create every view before Tick does any work. A user close hides the window to the tray, and only
 * the tray Exit item lets the form close and Dispose stop the service it started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DirectorScoreboard
{
    /// <summary>
    /// Main form; it owns both reader slots, the control view, the tray icon and any popup windows,
    /// and is their only user in this code.
    /// </summary>
    sealed class MainWindow : Form
    {
        readonly TabControl tabs = new TabControl();
        readonly TabPage controlPage = new TabPage("Scoreboard");
        readonly WebView2 controlsView = new WebView2();
        readonly Label status = new Label();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly ReaderSlot first = new ReaderSlot("main", "Broadcast 1");
        readonly ReaderSlot second = new ReaderSlot("second", "Broadcast 2");
        /// <summary>
        /// Fixed order, first then second; tab order, tray menu items and the per-slot loops in
        /// Tick all follow it.
        /// </summary>
        readonly ReaderSlot[] readers;
        /// <summary>
        /// Polled without blocking on each timer tick; when it is signalled the window is shown
        /// again from the tray.
        /// </summary>
        readonly EventWaitHandle showSignal;
        /// <summary>
        /// Shared by every call to the local service: redirects are not followed, no proxy is used,
        /// and a call fails after 4 seconds.
        /// </summary>
        readonly System.Net.Http.HttpClient http;
        /// <summary>
        /// Open popup and tablet mirror windows; each one removes itself on FormClosed, so the list
        /// holds only windows still open.
        /// </summary>
        readonly List<Form> popups = new List<Form>();
        NotifyIcon tray;
        Process service;
        CoreWebView2Environment environment;
        Button copyButton;
        Button openButton;
        /// <summary>
        /// MinValue means no copy feedback is showing; otherwise the timer puts the button label
        /// back once UTC time passes this value, 4 to about 6 seconds after the click given the
        /// 2-second tick.
        /// </summary>
        DateTime copyFeedbackUntil = DateTime.MinValue;
        /// <summary>
        /// Set for the whole of a Tick, so a tick that starts while the previous one is still
        /// awaiting returns at once.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set only after the tray Exit is confirmed; the FormClosing handler then lets the close
        /// go through instead of hiding.
        /// </summary>
        bool closing;
        /// <summary>
        /// Sent as the X-Score-Key header on every post; fetched at startup and fetched again
        /// whenever a post gets 401.
        /// </summary>
        string key;
        /// <summary>
        /// Script source read once at startup and spliced into each injected function, so edits to
        /// the files take effect only after a restart.
        /// </summary>
        string parser;
        string resultSearch, statsSearch;
        /// <summary>
        /// Either "main" or "second"; SelectBroadcast rejects any other id, and Active maps
        /// anything not "second" to the first slot.
        /// </summary>
        string active = "main";
        ReaderSlot Active { get { return active == "second" ? second : first; } }

        /// <summary>
        /// Builds the controls and handlers only; nothing touches the network or WebView2 until
        /// Shown runs Initialize.
        /// </summary>
        public MainWindow(EventWaitHandle signal)
        {
            readers = new[] { first, second };
            showSignal = signal;
            Text = "ElsaVia Broadcast";
            Size = new System.Drawing.Size(1420, 920); MinimumSize = new System.Drawing.Size(1020, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(15, 23, 30);
            ForeColor = System.Drawing.Color.White;
            Font = new Font("Segoe UI", 10F);
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
            { Timeout = TimeSpan.FromSeconds(4) };

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 53,
                Padding = new Padding(10, 7, 0, 0),
                BackColor = System.Drawing.Color.FromArgb(18, 28, 37)
            };
            // Each button action runs inside AddButton's try, so an exception it throws ends up in
            // the status bar.
            AddButton(actions, "Scoreboard", () => tabs.SelectedTab = controlPage);
            // Its text follows the active slot, rewritten by SelectBroadcast.
            openButton = AddButton(actions, "Open reader 1", () => OpenConfigured(Active));
            // Reloads only a view that has finished initializing, then shows that reader's tab.
            AddButton(actions, "Refresh selected ACL", delegate {
                var target = Active; if (target.View.CoreWebView2 != null) { target.View.Reload(); tabs.SelectedTab = target.Page; }
            });
            // Copies the active slot's overlay address and shows feedback that the timer removes
            // once copyFeedbackUntil passes.
            copyButton = AddButton(actions, "Copy OBS 1 address", delegate {
                Clipboard.SetText(Program.OverlayAddress(active));
                copyFeedbackUntil = DateTime.UtcNow.AddSeconds(4);
                copyButton.Text = "Copied OBS " + (active == "main" ? "1" : "2") + "!";
                copyButton.BackColor = System.Drawing.Color.FromArgb(23, 105, 78);
                status.Text = Active.Label + " OBS address copied. Browser Source: 1920 × 1080.";
            });
            AddButton(actions, "Help", delegate {
                // Goes to the local setup page in the control view, once that view exists.
                if (controlsView.CoreWebView2 != null) { controlsView.CoreWebView2.Navigate(Program.Address + "/setup"); tabs.SelectedTab = controlPage; }
            });

            status.Dock = DockStyle.Bottom; status.Height = 35;
            status.Padding = new Padding(13, 8, 0, 0);
            status.Text = "Starting ElsaVia Broadcast…";
            status.BackColor = System.Drawing.Color.FromArgb(18, 28, 37);
            status.ForeColor = System.Drawing.Color.FromArgb(255, 180, 90);

            // Tabs is added to Controls before the two bars; WinForms docks the last added
            // controls first, so the bars take the top and bottom and the tabs fill what is left.
            tabs.Dock = DockStyle.Fill;
            tabs.TabPages.Add(controlPage);
            // Tab 0 is the control page, then one tab per reader in readers order.
            foreach (var reader in readers) tabs.TabPages.Add(reader.Page);
            controlsView.Dock = DockStyle.Fill;
            controlsView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(15, 23, 30);
            controlPage.Controls.Add(controlsView);
            Controls.Add(tabs); Controls.Add(status); Controls.Add(actions);
            // Picking a reader tab makes that slot active and tells the control page; picking the
            // control tab leaves the active slot as it was.
            tabs.SelectedIndexChanged += delegate {
                foreach (var reader in readers)
                    if (tabs.SelectedTab == reader.Page) { SelectBroadcast(reader.Id, true); break; }
            };

            tray = new NotifyIcon
            {
                Icon = Icon, Text = "ElsaVia Broadcast", Visible = true
            };
            // Tray menu: open the window, one entry per reader that shows and opens that reader,
            // and Exit.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open broadcast", null, delegate { ShowWindow(); });
            foreach (var reader in readers) {
                // Each menu item keeps its own slot reference for its click handler.
                var captured = reader;
                menu.Items.Add(reader.Label + " ACL reader", null, delegate { ShowWindow(); SelectBroadcast(captured.Id, true); OpenConfigured(captured); });
            }
            // Only a Yes answer sets closing before Close, so FormClosing lets the form shut down.
            menu.Items.Add("Exit broadcast", null, delegate {
                if (MessageBox.Show("Stop both score readers? OBS will stop receiving updates.",
                    "ElsaVia Broadcast", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                { closing = true; Close(); }
            });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowWindow(); };
            // A user close without closing set is cancelled and the window hidden; closes for any
            // other reason, such as Windows shutting down, go through.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (e.CloseReason == CloseReason.UserClosing && !closing) { e.Cancel = true; Hide();
                    tray.ShowBalloonTip(2200, "ElsaVia Broadcast", "Both readers continue in the tray. Use Exit broadcast to stop.", ToolTipIcon.Info); }
            };
            // Every 2 seconds: show the window if signalled, expire the copy feedback, then run a
            // Tick.
            timer.Interval = 2000;
            timer.Tick += async delegate {
                if (showSignal.WaitOne(0)) ShowWindow();
                if (copyFeedbackUntil != DateTime.MinValue && DateTime.UtcNow >= copyFeedbackUntil) {
                    copyFeedbackUntil = DateTime.MinValue; copyButton.Text = "Copy OBS " + (active == "main" ? "1" : "2") + " address";
                    copyButton.BackColor = System.Drawing.Color.FromArgb(41, 61, 75);
                }
                await Tick();
            };
            // Initialize runs after the form is first shown, so startup errors appear over a
            // visible window.
            Shown += async delegate { await Initialize(); };
        }

        /// <summary>
        /// Adds a flat button to the bar; a throw from its action is caught and its message shown
        /// in the status bar instead of escaping the click handler.
        /// </summary>
        Button AddButton(FlowLayoutPanel parent, string text, Action action)
        {
            var button = new Button
            {
                Text = text, AutoSize = true, Height = 35, BackColor = System.Drawing.Color.FromArgb(41, 61, 75),
                ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0)
            };
            button.Click += delegate {
                try { action(); } catch (Exception error) { status.Text = error.Message; }
            };
            parent.Controls.Add(button);
            return button;
        }

        void ShowWindow()
        {
            // Show alone leaves a minimized window minimized; restoring the state and activating
            // brings it to the front.
            Show(); WindowState = FormWindowState.Normal; Activate();
        }

        /// <summary>
        /// Makes id the active slot and resets the copy button and open button labels for it;
        /// notify is false when the control page sent the change, so it is not echoed back.
        /// </summary>
        void SelectBroadcast(string id, bool notify)
        {
            // Ignores any id other than the two slot ids, leaving the active slot unchanged.
            if (id != "main" && id != "second") return;
            active = id; copyFeedbackUntil = DateTime.MinValue;
            if (copyButton != null) copyButton.BackColor = System.Drawing.Color.FromArgb(41, 61, 75);
            var number = id == "main" ? "1" : "2";
            if (copyButton != null) copyButton.Text = "Copy OBS " + number + " address";
            if (openButton != null) openButton.Text = "Open reader " + number;
            // Tells the control page which slot is active, once its view exists.
            if (notify && controlsView.CoreWebView2 != null)
                controlsView.CoreWebView2.PostWebMessageAsString("select-broadcast:" + id);
            status.Text = Active.Label + ": " + Active.Status;
        }

        /// <summary>
        /// Fetches a local service path and parses the body as a JSON object; a failed status or a
        /// timeout throws, and callers catch it.
        /// </summary>
        async Task<Dictionary<string, object>> Get(string path)
        {
            var json = await http.GetStringAsync(Program.Address + path);
            return Program.Json.Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// Returns the named value as a string, or an empty string when the key is absent or its
        /// value is null.
        /// </summary>
        static string Field(Dictionary<string, object> data, string name)
        {
            object value; return data.TryGetValue(name, out value) ? Convert.ToString(value) : "";
        }

        /// <summary>
        /// Reads state.config.channels[id]; a missing key or a value of another shape throws, and
        /// callers catch it.
        /// </summary>
        static Dictionary<string, object> Channel(Dictionary<string, object> state, string id)
        {
            return (Dictionary<string, object>)((Dictionary<string, object>)((Dictionary<string, object>)state["config"])["channels"])[id];
        }

        /// <summary>
        /// Returns state[collection][id] as a dictionary, or null when the collection is missing or
        /// null, the id is absent, or the entry is not a dictionary.
        /// </summary>
        static Dictionary<string, object> Job(Dictionary<string, object> state, string collection, string id)
        {
            object group, job;
            if (!state.TryGetValue(collection, out group) || group == null ||
                !((Dictionary<string, object>)group).TryGetValue(id, out job)) return null;
            return job as Dictionary<string, object>;
        }

        /// <summary>
        /// Runs a script and returns its result as JSON text, so a JavaScript string comes back
        /// with its quotes (for example "\"ready\"") and a boolean as true or false; after 5
        /// seconds it throws, though the script itself keeps running.
        /// </summary>
        async Task<string> Script(WebView2 view, string script)
        {
            var task = view.ExecuteScriptAsync(script);
            var done = await Task.WhenAny(task, Task.Delay(5000));
            if (done != task) throw new TimeoutException("ACL is not responding. Use Refresh selected ACL.");
            return await task;
        }

        Task<string> Script(ReaderSlot slot, string script) { return Script(slot.View, script); }

        /// <summary>
        /// One-time startup; any failure leaves the timer stopped and is reported in the status bar
        /// and a message box.
        /// </summary>
        async Task Initialize()
        {
            try
            {
                // Starts the service when none answers, then polls every 200 ms for up to 50
                // tries, about 10 seconds, stopping early if the started process exits.
                if (!Program.Healthy())
                {
                    service = Program.StartService();
                    bool healthy = false;
                    for (int attempt = 0; attempt < 50; attempt++) {
                        await Task.Delay(200);
                        if (Program.Healthy()) { healthy = true; break; }
                        if (service.HasExited) break;
                    }
                    if (!healthy) throw new Exception("Exit the previous ElsaVia Broadcast through its tray menu, then reopen this version. Port " + Program.Port + " may be in use.");
                }
                // The three scripts must exist under app/reader in the program folder; a missing
                // file ends startup.
                parser = File.ReadAllText(Path.Combine(Program.Folder, "app", "reader", "parser.js"));
                resultSearch = File.ReadAllText(Path.Combine(Program.Folder, "app", "reader", "results.js"));
                statsSearch = File.ReadAllText(Path.Combine(Program.Folder, "app", "reader", "stats.js"));
                // The service must be reachable here, since the key is needed before any post.
                var bootstrap = await Get("/api/bootstrap"); key = Field(bootstrap, "key");
                // All views share one environment and user data folder, so a sign-in made in a
                // reader's main view carries over to its result view and to popups.
                environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Data, "Browser"));
                await controlsView.EnsureCoreWebView2Async(environment);
                controlsView.CoreWebView2.Settings.AreHostObjectsAllowed = false;

                foreach (var reader in readers)
                {
                    // Each reader's tab is selected while its views are created, and its result
                    // view is visible only during its creation, then hidden behind the main view.
                    tabs.SelectedTab = reader.Page;
                    await reader.View.EnsureCoreWebView2Async(environment);
                    ConfigureView(reader);
                    reader.ResultView.Visible = true;
                    await reader.ResultView.EnsureCoreWebView2Async(environment);
                    ConfigureResultView(reader);
                    reader.ResultView.Visible = false;
                    reader.View.BringToFront();
                }
                // Message handling and navigation rules are attached only after every reader view
                // exists, so no message reaches a slot that has no view yet.
                tabs.SelectedTab = controlPage;
                controlsView.CoreWebView2.WebMessageReceived += async delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) {
                    // Accepts messages only from the local service's root page; anything else is
                    // ignored.
                    if (!Program.IsLocal(e.Source) || new Uri(e.Source).AbsolutePath != "/") return;
                    try {
                        var message = e.TryGetWebMessageAsString();
                        if (message == "open-reader") OpenConfigured(Active);
                        else if (message.StartsWith("tablet-mirror:")) {
                            // 14 is the length of "tablet-mirror:"; the rest must be "companion-"
                            // plus 32 lowercase hex digits before a mirror opens.
                            var device = message.Substring(14);
                            if (System.Text.RegularExpressions.Regex.IsMatch(device, "^companion-[a-f0-9]{32}$")) OpenTabletMirror(device);
                        }
                        else if (message == "select-broadcast:main") SelectBroadcast("main", false);
                        else if (message == "select-broadcast:second") SelectBroadcast("second", false);
                    } catch {}
                };
                controlsView.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    // The control view can only move between local service addresses.
                    if (!Program.IsLocal(e.Uri)) e.Cancel = true;
                };
                controlsView.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                    // Links that UpdateLinks.TryOpen takes are handled there; other local links
                    // open in a popup, and everything else is dropped.
                    if (TorviRex.UpdateLinks.TryOpen(e.Uri)) { e.Handled = true; return; }
                    if (Program.IsLocal(e.Uri)) OpenPopup(e); else e.Handled = true;
                };
                controlsView.CoreWebView2.Navigate(Program.Address + "/");
                // Starts with the first slot active, without messaging the page, which has only
                // just begun to load.
                SelectBroadcast("main", false);
                timer.Start();
                // Runs the first tick at once rather than waiting the 2-second interval.
                await Tick();
            }
            catch (Exception e)
            {
                status.Text = "Could not start: " + e.Message;
                MessageBox.Show(e.Message, "ElsaVia Broadcast", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Main reader view rules: only https pages or about:blank load, and any navigation clears
        /// Prepared so the expand script runs again on the new page.
        /// </summary>
        void ConfigureView(ReaderSlot slot)
        {
            var view = slot.View.CoreWebView2;
            view.Settings.AreHostObjectsAllowed = false;
            view.Settings.IsWebMessageEnabled = false;

            view.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                // Navigating stays true until completion, and ReadSlot skips the slot meanwhile; a
                // cancelled navigation clears it at once because no completion follows.
                slot.Navigating = true; slot.Prepared = false;
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || (uri.Scheme != "https" && e.Uri != "about:blank")) {
                    e.Cancel = true; slot.Navigating = false;
                }
            };
            view.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                slot.Navigating = false; slot.Prepared = false;
                // A failed load is only reported; ReadSlot's next check of the page address
                // decides what the slot does next.
                if (!e.IsSuccess) slot.Status = "ACL could not load. Check your connection and refresh this reader.";
            };
            view.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { OpenPopup(e); };
        }

        /// <summary>
        /// Result view rules: it may load only about:blank or the reader page for this slot's event
        /// and tournament, and each completed load restarts the result read wait.
        /// </summary>
        void ConfigureResultView(ReaderSlot slot)
        {
            var view = slot.ResultView.CoreWebView2;
            view.Settings.AreHostObjectsAllowed = false;
            view.Settings.IsWebMessageEnabled = false;
            view.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                slot.ResultNavigating = true;
                if (e.Uri != "about:blank" && !Program.IsReader(e.Uri, slot.EventId, slot.Tournament)) {
                    e.Cancel = true; slot.ResultNavigating = false;
                }
            };
            view.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                // Clearing SearchAt and ResultSignature means ReadResults needs a fresh ready
                // check, a 3-second wait and two matching reads before it posts again.
                slot.ResultNavigating = false; slot.SearchAt = DateTime.MinValue; slot.ResultSignature = "";
            };
            // New windows from the hidden result view are suppressed.
            view.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
        }

        /// <summary>
        /// Opens a window showing the local tablet mirror page for one device id; the view may
        /// navigate only to local addresses, and a failure closes the window and shows the error.
        /// </summary>
        async void OpenTabletMirror(string device)
        {
            var window = new Form();
            window.Icon = Icon; window.Text = "ElsaVia Tablet Mirror";
            window.Size = new System.Drawing.Size(1020, 800); window.StartPosition = FormStartPosition.CenterParent;
            var view = new WebView2 { Dock = DockStyle.Fill };
            window.Controls.Add(view); popups.Add(window);
            window.FormClosed += delegate { popups.Remove(window); view.Dispose(); };
            try {
                window.Show(this);
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                view.CoreWebView2.Settings.IsWebMessageEnabled = false;
                view.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    if (!Program.IsLocal(e.Uri)) e.Cancel = true;
                };
                // The device id is escaped into the query string; the caller has already limited
                // it to the companion id pattern.
                view.CoreWebView2.Navigate(Program.Address + "/tablet-mirror?device=" + Uri.EscapeDataString(device));
            } catch (Exception e) { status.Text = "Could not open tablet mirror: " + e.Message; window.Close(); }
        }

        /// <summary>
        /// Shows a page that asked for a new window in a popup of this app; the deferral keeps the
        /// request open while the popup's view is created, and is completed even when creation
        /// fails.
        /// </summary>
        async void OpenPopup(CoreWebView2NewWindowRequestedEventArgs args)
        {
            var deferral = args.GetDeferral();
            args.Handled = true;
            var window = new Form();
            window.Icon = Icon;
            window.Text = "ElsaVia Broadcast — page";
            window.Size = new System.Drawing.Size(1020, 800);
            window.StartPosition = FormStartPosition.CenterParent;
            var view = new WebView2 { Dock = DockStyle.Fill };
            window.Controls.Add(view);
            popups.Add(window);
            window.FormClosed += delegate { popups.Remove(window); view.Dispose(); };
            try {
                window.Show(this);
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                view.CoreWebView2.Settings.IsWebMessageEnabled = false;
                // Handing over this view makes the requested page load in the popup instead of a
                // separate browser window.
                args.NewWindow = view.CoreWebView2;
            } catch (Exception e) { status.Text = e.Message; window.Close(); }
            finally { deferral.Complete(); }
        }

        /// <summary>
        /// Applies one channel's config to a slot in one of four cases: a hub link, tablet mode, no
        /// event or tournament (either is "0"), or a reader address built from EventId and
        /// Tournament. Configured keeps the address last applied, so views are navigated only when
        /// it changes and not on every tick.
        /// </summary>
        void ConfigureSlot(ReaderSlot slot, Dictionary<string, object> config, bool select)
        {
            slot.EventId = Field(config, "eventId"); slot.Tournament = Field(config, "tournament");
            slot.HubUrl = Field(config, "scorezoneUrl");
            if (slot.HubUrl != "") {
                // A hub link that does not match the tournament throws; Tick shows the message as
                // that slot's status and still handles the other slot.
                if (!Program.IsHubReader(slot.HubUrl, slot.Tournament)) throw new Exception("Paste the View Scorezone link from Tournament Hub.");
                slot.Status = "Tournament Hub feed and stats run automatically. Open reader to view ACL Scorezone.";
                // In hub mode the main view is not navigated here; only the result view is blanked
                // and result state cleared.
                if (slot.Configured != slot.HubUrl) {
                    slot.Configured = slot.HubUrl; slot.ResultJob = ""; slot.Prepared = false;
                    slot.ResultView.CoreWebView2.Navigate("about:blank");
                }
            } else if (Field(config, "mode") == "tablet") {
                slot.Configured = "";
                slot.Status = "Tablet connection is managed from Scoreboard > Connect a tablet.";
            } else if (slot.EventId == "0" || slot.Tournament == "0") {
                // Blanks both views and clears result state only on the change into this state,
                // not on every tick.
                if (slot.Configured != "") {
                    slot.Configured = "";
                    slot.View.CoreWebView2.Navigate("about:blank");
                    slot.ResultView.CoreWebView2.Navigate("about:blank");
                    slot.ResultJob = "";
                }
                slot.Status = "Paste this broadcast's tournament URL and Apply changes.";
            } else {
                var url = "https://acl.thecornholeapp.com/my-events/" + slot.EventId + "/tournament/" + slot.Tournament;
                // A new address resets preparation and result state, blanks the result view and
                // loads the reader; select is true only for the active slot, whose tab is then
                // shown.
                if (slot.Configured != url) {
                    slot.Configured = url; slot.Prepared = false; slot.ResultJob = "";
                    slot.ResultView.CoreWebView2.Navigate("about:blank");
                    slot.View.CoreWebView2.Navigate(url);
                    slot.Status = "Opening ACL Scorezone…";
                    if (select) tabs.SelectedTab = slot.Page;
                }
            }
        }

        /// <summary>
        /// Opens a slot's reader on demand: it fetches current state, applies the slot's config,
        /// and sends the user to the control page when the slot is in tablet mode without a hub
        /// link or has no address.
        /// </summary>
        async void OpenConfigured(ReaderSlot slot)
        {
            try
            {
                var state = await Get("/api/state"); ConfigureSlot(slot, Channel(state, slot.Id), false);
                if (Field(Channel(state, slot.Id), "mode") == "tablet" && slot.HubUrl == "") {
                    tabs.SelectedTab = controlPage; status.Text = slot.Status; return;
                }
                if (slot.Configured == "") { tabs.SelectedTab = controlPage; status.Text = slot.Label + ": paste its URL and Apply changes first."; return; }
                slot.Prepared = false;
                // Navigates only when the main view is not already on the expected page (the exact
                // hub link, or any reader page for this event and tournament), so a page already
                // open and signed in is not reloaded.
                if (slot.View.Source == null || (slot.HubUrl != "" ? slot.View.Source.AbsoluteUri != slot.HubUrl : !Program.IsReader(slot.View.Source.AbsoluteUri, slot.EventId, slot.Tournament))) slot.View.CoreWebView2.Navigate(slot.Configured);
                tabs.SelectedTab = slot.Page;
            } catch (Exception e) { status.Text = e.Message; }
        }

        /// <summary>
        /// Reads live scores from the slot's main view and posts them to /api/ingest; hub slots,
        /// slots with no address and slots in mid-navigation are skipped, and errors become the
        /// slot's status.
        /// </summary>
        async Task ReadSlot(ReaderSlot slot)
        {
            if (slot.HubUrl != "" || slot.Configured == "" || slot.Navigating) return;
            try {
                // The address before the scripts run is kept, so a page that changes while they
                // are awaited can be detected.
                var initialUrl = slot.View.Source == null ? "" : slot.View.Source.AbsoluteUri;
                // Any other page, such as a sign-in page, stops the read and asks the user to
                // return to the reader.
                if (!Program.IsReader(initialUrl, slot.EventId, slot.Tournament)) {
                    slot.Status = "Sign in here if needed, then open this broadcast's reader to return to the tournament.";
                    return;
                }
                // Clicks the Scorezone tab and the View All toggle when they are not already
                // active; it returns true only when the tab was already selected and the scorezone
                // view is present, so a click always costs at least one more tick.
                var expandScript = "(()=>{const t=[...document.querySelectorAll('[role=tab]')].find(e=>e.textContent.trim()==='Scorezone');if(t&&t.getAttribute('aria-selected')!=='true'){t.click();return false;}const v=document.querySelector('.scorezone-view');if(!v)return false;const all=[...v.querySelectorAll('button.toggle-btn')].find(e=>e.textContent.trim()==='View All');if(all&&!all.classList.contains('active'))all.click();return true;})()";
                if (!slot.Prepared) {
                    slot.Prepared = await Script(slot, expandScript) == "true";
                    if (!slot.Prepared) { slot.Status = "Waiting for ACL Scorezone to load…"; return; }
                }
                var json = await Script(slot, "(()=>{" + parser + ";return DirectorScoreParser.read(document,location.pathname);})()");
                // The page moved while the parser ran, so its output is dropped.
                if (slot.View.Source == null || slot.View.Source.AbsoluteUri != initialUrl ||
                    !Program.IsReader(initialUrl, slot.EventId, slot.Tournament)) return;
                var data = Program.Json.Deserialize<Dictionary<string, object>>(json);
                if (data == null) throw new Exception("Scorezone could not be read. Refresh this reader.");
                // Drops data whose event or tournament differs from the slot's, for example from a
                // page of another event.
                if (Field(data, "eventId") != slot.EventId || Field(data, "tournament") != slot.Tournament) return;
                // Tags the data with the slot and embedded transport so the service knows which
                // broadcast it feeds.
                data["channel"] = slot.Id; data["tab"] = "embedded-reader:" + slot.Id; data["transport"] = "embedded";
                using (var payload = new StringContent(Program.Json.Serialize(data), System.Text.Encoding.UTF8, "application/json"))
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Program.Address + "/api/ingest"))
                {
                    request.Headers.Add("X-Score-Key", key);
                    request.Content = payload;
                    using (var response = await http.SendAsync(request))
                    {
                        // A 401 fetches a new key; the throw shows a reconnect notice, and the
                        // next tick posts again with the new key.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            var bootstrap = await Get("/api/bootstrap"); key = Field(bootstrap, "key");
                            throw new Exception("Reconnecting to the local scoreboard…");
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            // Other failures read the body as JSON and show its error field; a
                            // body that is not JSON throws from Deserialize and is shown instead.
                            var text = await response.Content.ReadAsStringAsync();
                            var error = Program.Json.Deserialize<Dictionary<string,object>>(text);
                            throw new Exception(Field(error, "error"));
                        }
                    }
                }
                slot.Status = Field(data, "message");
            } catch (Exception e) { slot.Status = "Reader needs attention: " + e.Message; }
        }

        /// <summary>
        /// Reads completed results or match stats for the service's pending request in the slot's
        /// hidden result view and posts them. Hub slots are skipped, and each call advances the
        /// work by at most one step, so a job takes several ticks.
        /// </summary>
        async Task ReadResults(ReaderSlot slot, Dictionary<string, object> state)
        {
            if (slot.HubUrl != "") return;
            var final = Job(state, "finalRequests", slot.Id);
            var details = Job(state, "statsRequests", slot.Id);
            Dictionary<string, object> job;
            bool statsPreferred;
            // Picks the job: a final request in baseline phase first, then a stats request that is
            // in watch phase or not yet tried (its requestId differs from StatsTriedToken),
            // otherwise the final request, which may be null.
            if (final != null && Field(final, "phase") == "baseline") {
                job = final; statsPreferred = false;
            } else if (details != null && (Field(details, "phase") == "watch" ||
                slot.StatsTriedToken != Field(details, "requestId"))) {
                job = details; statsPreferred = true;
            } else {
                job = final;  statsPreferred = false;
            }
            if (job == null) { slot.ResultJob = ""; return; }
            string token = Field(job, "requestId"), phase = Field(job, "phase"), search = Field(job, "search");
            var mode = statsPreferred ? "details:" : "history:";
            // Names the job by mode, request id and phase; for example a stats request "r7" in
            // watch phase gives "details:r7:watch".
            var resultJob = mode + token + ":" + phase;
            if (slot.Configured == "" || slot.ResultView.CoreWebView2 == null) return;
            var now = DateTime.UtcNow;
            // A new job, or a sent job whose retry time has passed, resets all per-job state. For
            // example, resultJob = "history:abc:final" differs from "history:abc:baseline", so the
            // result view is reloaded.
            if (slot.ResultJob != resultJob || (slot.ResultSent && now >= slot.ResultRetryAt)) {
                // Going from watch to final for the same stats request keeps the page already
                // open, so no reload happens; every other job change reloads the result view.
                var automatic = statsPreferred && phase == "final" && slot.ResultJob == "details:" + token + ":watch";
                slot.ResultJob = resultJob; slot.ResultSent = false; slot.ResultSignature = ""; slot.SearchAt = DateTime.MinValue;
                slot.StatsStarted = now;
                // After starting the reload this tick ends; reading resumes once
                // NavigationCompleted clears ResultNavigating.
                if (!automatic) { slot.ResultNavigating = true; slot.ResultView.CoreWebView2.Navigate(slot.Configured); return; }
            }
            // Stats for a final request get 8 seconds from StatsStarted; after that the token is
            // marked tried and later ticks fall back to the final results job.
            if (statsPreferred && phase == "final" && now - slot.StatsStarted > TimeSpan.FromSeconds(8)) { slot.StatsTriedToken = token; return; }
            if (slot.ResultSent || slot.ResultNavigating) return;
            var resultSource = slot.ResultView.Source == null ? "" : slot.ResultView.Source.AbsoluteUri;
            // Work starts only once the result view shows this slot's reader page.
            if (!Program.IsReader(resultSource, slot.EventId, slot.Tournament)) return;
            try {
                if (statsPreferred) {
                    var matchJson = Program.Json.Serialize(job["match"]);
                    // In watch phase prepare only keeps the match in view, and a "reload" answer
                    // reloads the page.
                    var opened = await Script(slot.ResultView, "(()=>{" + statsSearch + ";return DirectorStatsSearch.prepare(document,"+ matchJson + "," + (phase == "final" ? "true" : "false") + ");})()");
                    if (phase == "watch") {
                        if (opened == "\"reload\"") slot.ResultView.Reload();
                        return;
                    }
                    // A match that cannot be found or is not unique is given up for this request.
                    if (opened == "\"missing\"" || opened == "\"ambiguous\"") { slot.StatsTriedToken = token; return; }
                    // Any other answer than "open" means the page is not ready yet; the next tick
                    // tries again.
                    if (opened != "\"open\"") return;
                    var statsJson = await Script(slot.ResultView, "(()=>{" + statsSearch + ";return DirectorStatsSearch.read(document,location.pathname," + matchJson + ");})()");
                    // The page or the job changed while the script ran, so the read is dropped.
                    if (slot.ResultView.Source == null || slot.ResultView.Source.AbsoluteUri != resultSource ||
                        slot.ResultJob != resultJob) return;
                    var statsEnvelope = Program.Json.Deserialize<Dictionary<string, object>>(statsJson);
                    if (statsEnvelope == null || !statsEnvelope.ContainsKey("ready") ||
                        !Convert.ToBoolean(statsEnvelope["ready"])) return;
                    var statsMatch = (Dictionary<string,object>)statsEnvelope["match"];
                    // A match that has not been completed is given up for this request rather than
                    // waited on.
                    if (Field(statsMatch, "status") != "completed") { slot.StatsTriedToken = token; return; }
                    statsEnvelope["channel"] = slot.Id;
                    statsEnvelope["tab"] = "embedded-results:" + slot.Id; statsEnvelope["transport"] = "embedded";
                    // Tags the stats with the request id, and the phase is set to "final" whatever
                    // the job's phase.
                    statsEnvelope["requestId"] = token; statsEnvelope["phase"] = "final";
                    await PostResult("/api/match-stats", statsEnvelope);
                    // Marking the token tried stops later ticks from choosing this stats request
                    // again.
                    slot.StatsTriedToken = token;
                    return;
                }
                // JSON encoding turns the search text into a JavaScript string literal for the
                // injected call.
                var json = Program.Json.Serialize(search);
                var prepared = await Script(slot.ResultView, "(()=>{" + resultSearch + ";return DirectorResultSearch.prepare(document,"+ json + ");})()");
                // A page that is not ready resets both the wait and the stored signature.
                if (prepared != "\"ready\"") { slot.SearchAt = now; slot.ResultSignature = ""; return; }
                // The first ready tick starts a 3-second wait; ready at 0 s stores SearchAt, 2 s
                // is too soon, and the read happens at 4 s.
                if (slot.SearchAt == DateTime.MinValue) { slot.SearchAt = now; return; }
                if (now - slot.SearchAt < TimeSpan.FromSeconds(3)) return;
                var result = await Script(slot.ResultView, "(()=>{" + parser + ";return DirectorScoreParser.readCompleted(document,location.pathname," + json + ");})()");
                if (slot.ResultView.Source == null || slot.ResultView.Source.AbsoluteUri != resultSource ||
                    slot.ResultJob != resultJob || !Program.IsReader(resultSource, slot.EventId, slot.Tournament)) return;
                var envelope = Program.Json.Deserialize<Dictionary<string, object>>(result);
                if (envelope == null || !envelope.ContainsKey("ready") || !Convert.ToBoolean(envelope["ready"]) ||
                    Field(envelope, "eventId") != slot.EventId || Field(envelope, "tournament") != slot.Tournament) return;
                // A result is posted only when two reads in a row match exactly; the first read
                // just stores its text.
                if (slot.ResultSignature != result) { slot.ResultSignature = result; return; }
                envelope["channel"] = slot.Id;
                envelope["tab"] = "embedded-results:" + slot.Id; envelope["transport"] = "embedded";
                envelope["requestId"] = token; envelope["phase"] = phase;
                await PostResult("/api/completed-results", envelope);
                // After a post the job is re-sent only once 8 seconds pass, when the reset above
                // reloads the view and reads again.
                slot.ResultSent = true; slot.ResultRetryAt = now.AddSeconds(8);
                // A posted final result clears StatsTriedToken, so a stats request with any id can
                // be chosen again.
                if (phase == "final") slot.StatsTriedToken = "";
            } catch (Exception) { if (statsPreferred && phase == "final") slot.StatsTriedToken = token; slot.ResultSent = true; slot.ResultRetryAt = DateTime.UtcNow.AddSeconds(5); }
        }

        /// <summary>
        /// Posts a payload with the current key; a 401 fetches a new key without throwing, and no
        /// other status is checked, so callers treat the post as done.
        /// </summary>
        async Task PostResult(string path, Dictionary<string, object> payload)
        {
            using (var body = new StringContent(Program.Json.Serialize(payload), System.Text.Encoding.UTF8, "application/json"))
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Program.Address + path))
            {
                request.Headers.Add("X-Score-Key", key);
                request.Content = body;
                using (var response = await http.SendAsync(request))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                        var bootstrap = await Get("/api/bootstrap"); key = Field(bootstrap, "key");
                    }
                }
            }
        }

        /// <summary>
        /// Reloads a slot's main view when the service lists a refresh request for it; the same
        /// request id reloads at most once per 15 seconds, so a request that stays listed reloads
        /// at 0 s, is skipped at 14 s and reloads again at 16 s.
        /// </summary>
        void RefreshFinishedReader(ReaderSlot slot, Dictionary<string, object> state)
        {
            var final = Job(state, "finalRefreshRequests", slot.Id);
            if (final == null) return;
            var now = DateTime.UtcNow; var token = Field(final, "requestId");
            if (slot.FinalRefreshToken == token && now - slot.LastFinalRefresh < TimeSpan.FromSeconds(15)) return;
            // Skips views in mid-navigation or not on this slot's reader page, such as a sign-in
            // page.
            if (slot.Navigating || slot.View.Source == null || !Program.IsReader(slot.View.Source.AbsoluteUri, slot.EventId, slot.Tournament)) return;
            // Clearing Prepared makes ReadSlot run the expand script again on the reloaded page.
            slot.FinalRefreshToken = token; slot.LastFinalRefresh = now; slot.Prepared = false;
            slot.View.Reload();
        }

        async Task Tick()
        {
            // Returns until Initialize has created the second slot's result view, the last view it
            // creates.
            if (busy || second.ResultView.CoreWebView2 == null) return;
            busy = true;
            try
            {
                var state = await Get("/api/state");
                // A wrong link in one broadcast is that slot's status, so the other broadcast is
                // still configured and read.
                foreach (var slot in readers)
                {
                    var config = Channel(state, slot.Id);
                    try { ConfigureSlot(slot, config, slot.Id == active); } catch (Exception e) { slot.Status = e.Message; }
                }
                // Both slots are read at the same time; their awaits interleave on the UI thread.
                await Task.WhenAll(ReadSlot(first), ReadSlot(second));
                // State is fetched again so that ReadResults uses state fetched after the ingest
                // posts rather than before them.
                state = await Get("/api/state");
                await Task.WhenAll(ReadResults(first, state), ReadResults(second, state));
                foreach (var slot in readers) RefreshFinishedReader(slot, state);
                // The status bar shows the active slot's status; the other slot's status appears
                // when it is selected.
                status.Text = Active.Label + ": " + Active.Status;
            }
            catch (Exception e) { status.Text = "Local scoreboard needs attention: " + e.Message; }
            finally { busy = false; }
        }

        /// <summary>
        /// Tears down in order: the timer stops first so no tick runs during teardown, then popups,
        /// tray icon, views and the HTTP client.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Stop(); timer.Dispose();
                // Closing a popup removes it from popups, so a copy of the list is walked.
                foreach (var popup in new List<Form>(popups)) popup.Close();
                // Hiding the icon before disposing it removes it from the tray area right away.
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
                controlsView.Dispose(); foreach (var reader in readers) { reader.View.Dispose(); reader.ResultView.Dispose(); }
                http.Dispose();
                // Service is set only when Initialize started the process, so a service that was
                // already running is left alone; kill errors are ignored.
                if (service != null)
                {
                    try { if (!service.HasExited) service.Kill(); } catch {}
                    service.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}

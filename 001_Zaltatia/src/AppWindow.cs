/*
 * Hosts a borderless WinForms window around a WebView2 page for the saved site and gives that page
 * native device functions through a JSON message bridge. Start loads the site, prepares its
 * profile folder, store and printers, creates the WebView2 environment, injects a script that
 * defines window.ZaltatiaDesktopBridge, and then navigates. For bundled sites, Resource answers
 * requests to the site origin from a local asset folder. Page calls arrive in Message, which
 * handles window, site, update and print calls on the UI thread, sends the rest to Dispatch on a
 * worker thread, and replies with the request id plus a result or an error. The assets field and
 * the currentUi, stagedUi and previousUi releases are shared by Resource, UpdateUi and RollBackUi,
 * so applying a UI update changes which folder later requests are served from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Zaltatia {
    internal sealed class AppWindow : Form {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
        /// <summary>
        /// Placeholder until Start replaces it with AppSite.Load; Origin, AppPage and the injected
        /// script all read whatever site holds at the time they run.
        /// </summary>
        private AppSite site = AppSite.DesktopTest;
        private string profileRoot;
        /// <summary>
        /// Starts as the embedded asset source and is switched to the active UI release folder in
        /// Start, UpdateUi and RollBackUi; Resource reads it on every request.
        /// </summary>
        private string assets = WebAssets.Embedded;
        private readonly string dataRoot = AppSite.DataRoot();
        private string Origin { get { return site.Origin; } }
        private readonly WebView2 view = new WebView2();
        private readonly Label loading = new Label { Dock = DockStyle.Fill, Text = "Opening ZaltaTia…", TextAlign = ContentAlignment.MiddleCenter };
        private NativeStore store;
        private NativePrinters printers;
        private CoreWebView2Environment environment;
        private WebUiUpdates uiUpdates;
        /// <summary>
        /// currentUi is the release being served, stagedUi is a downloaded release waiting for
        /// webUiApply, and previousUi is non-null only during a trial after an apply, holding the
        /// release to roll back to.
        /// </summary>
        private WebUiUpdates.Release currentUi, stagedUi, previousUi;
        /// <summary>
        /// Trial window of 45 seconds: if the page does not confirm the new UI with webUiReady
        /// before the first tick, RollBackUi restores the previous release.
        /// </summary>
        private readonly Timer uiTrial = new Timer { Interval = 45000 };
        private bool downloadingUi;
        private bool fullscreen;
        private Rectangle beforeFullscreenBounds;
        private FormWindowState beforeFullscreenState;
        /// <summary>
        /// Last JSON state sent to the page, used by PublishWindowState to skip duplicate events;
        /// it is reset to null when sending fails so the next call retries.
        /// </summary>
        private string publishedWindowState;
        /// <summary>
        /// -1 means the DWM attributes have not been applied to the current handle; OnHandleCreated
        /// resets it so a recreated handle gets them again.
        /// </summary>
        private int cornerPreference = -1;
        private bool updatingApp;

        internal static Region CreateWindowCornerRegion(Size size, int dpi) {
            // The radius scales with DPI but never drops below 28: 96 dpi gives 40, 144 dpi gives
            // 60, and 48 dpi gives 20, which is raised to 28.
            var radius = Math.Max(28, 40 * dpi / 96);
            // The extra pixel on width and height makes the region reach the last column and row
            // of the window, because the GDI rounded region stops short of its right and bottom
            // edges.
            var outer = CreateRoundRectRgn(0, 0, size.Width + 1, size.Height + 1,
                radius, radius);
            if (outer == IntPtr.Zero) return null;
            try {
                // Region.FromHrgn builds its own region from the handle, so the GDI object is
                // deleted in finally whether or not the conversion succeeds.
                return Region.FromHrgn(outer);
            } finally {
                DeleteObject(outer);
            }
        }

        private void UpdateWindowCorners() {
            if (!IsHandleCreated || IsDisposed) return;
            const int squareCorners = 1;
            // The DWM attributes are written only once per window handle; cornerPreference caches
            // the applied value, and missing DWM entry points are ignored so older systems still
            // get the region below.
            if (squareCorners != cornerPreference) {
                cornerPreference = squareCorners;
                try {
                    DwmSetWindowAttribute(Handle, 33, ref cornerPreference, 4);
                    int noBorder = -2;
                    DwmSetWindowAttribute(Handle, 34, ref noBorder, 4);
                } catch (DllNotFoundException) {
                } catch (EntryPointNotFoundException) { }
            }
            // The old region is captured before the new one is assigned and disposed only after
            // the swap, so the form never keeps a disposed region.
            var previous = Region;
            // Only a normal window with a real size gets the rounded region; maximized or
            // minimized windows get none. If region creation fails, the method returns early and
            // the previous region stays in place.
            if (WindowState == FormWindowState.Normal && Width > 0 && Height > 0) {
                var rounded = CreateWindowCornerRegion(Size, DeviceDpi);
                if (rounded == null) return;
                Region = rounded;
            } else {
                Region = null;
            }
            if (previous != null) previous.Dispose();
        }

        private object WindowSnapshot() {
            return new {
                supported = true,
                maximized = WindowState == FormWindowState.Maximized,
                fullscreen
            };
        }

        private async void PublishWindowState() {
            if (view == null || view.IsDisposed || view.CoreWebView2 == null) return;
            // The snapshot is compared as encoded JSON, so a Resize that changes neither the
            // maximized nor the fullscreen flag sends no event to the page.
            var snapshot = Json.Encode(WindowSnapshot());
            if (snapshot == publishedWindowState) return;
            publishedWindowState = snapshot;
            try {
                // The state is delivered as a DOM CustomEvent whose detail is the snapshot object.
                // If the script cannot run (the view is closing or COM fails), the cache is
                // cleared so a later change is published again.
                await view.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('zaltatiaDesktop:windowStateChanged',{detail:"
                    + snapshot + "}));");
            } catch (InvalidOperationException) {
                publishedWindowState = null;
            } catch (COMException) { publishedWindowState = null; }
        }

        private void ToggleFullscreen() {
            if (!fullscreen) {
                // The saved state is only Maximized or Normal, so leaving fullscreen never
                // restores a minimized window. Bounds are taken from RestoreBounds when the window
                // is not in the normal state, so the normal-size rectangle is what gets kept.
                beforeFullscreenState = WindowState == FormWindowState.Maximized
                    ? FormWindowState.Maximized : FormWindowState.Normal;
                beforeFullscreenBounds = WindowState == FormWindowState.Normal
                    ? Bounds : RestoreBounds;
                var screen = Screen.FromHandle(Handle);
                // fullscreen is set before UpdateStyles so CreateParams drops the sizing and
                // maximize styles. The window is forced to Normal first because a maximized window
                // would not accept the screen-sized Bounds.
                fullscreen = true;
                UpdateStyles();
                WindowState = FormWindowState.Normal;
                Bounds = screen.Bounds;
            } else {
                fullscreen = false;
                UpdateStyles();
                WindowState = FormWindowState.Normal;
                Bounds = beforeFullscreenBounds;
                // MaximizedBounds is refreshed from the screen the window is on now before the
                // saved state is reapplied, so restoring to Maximized fills that monitor's working
                // area.
                MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
                WindowState = beforeFullscreenState;
            }
            UpdateWindowCorners();
            // Both branches refresh the corner region and notify the page, because the window
            // state and size have changed.
            PublishWindowState();
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            cornerPreference = -1;
            UpdateWindowCorners();
        }

        protected override CreateParams CreateParams {
            get {
                var parameters = base.CreateParams;
                parameters.Style |= 0x00080000 | 0x00040000 | 0x00020000 | 0x00010000; // system menu, sizable, minimize and maximize
                // In fullscreen the sizable and maximize bits are removed, so the window cannot be
                // resized or maximized from its edges while it covers the screen.
                if (fullscreen) parameters.Style &= ~(0x00040000 | 0x00010000);
                return parameters;
            }
        }

        protected override void WndProc(ref Message message) {
            // Treat the whole window as client area.
            if (message.Msg == 0x0083 && message.WParam != IntPtr.Zero) {
                // Answering with zero when wParam is set leaves the client rectangle equal to the
                // full window rectangle, so no system frame is drawn even though CreateParams adds
                // the frame styles.
                message.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref message);
        }

        protected override void OnLocationChanged(EventArgs e) {
            base.OnLocationChanged(e);
            // Moving a normal window to another monitor updates MaximizedBounds, so a later
            // maximize fills that monitor's working area instead of the monitor the window started
            // on.
            if (IsHandleCreated && !fullscreen && WindowState == FormWindowState.Normal)
                MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
        }
        private object WindowCommand(string method, Dictionary<string,object> input) {
            // windowGetState only reports the state; every branch that changes the window falls
            // through to PublishWindowState before it returns the snapshot.
            if (method=="windowGetState") return WindowSnapshot();
            if (method=="windowMinimize") WindowState=FormWindowState.Minimized;
            else if (method=="windowClose") Close();
            else if (method=="windowToggleFullscreen") ToggleFullscreen();
            else if (method=="windowToggleMaximize") {
                // Toggling maximize while fullscreen always ends in Normal. For example,
                // fullscreen entered from Maximized first restores Maximized in ToggleFullscreen,
                // then wasFullscreen forces Normal.
                bool wasFullscreen=fullscreen;
                if(wasFullscreen) ToggleFullscreen();
                MaximizedBounds=Screen.FromHandle(Handle).WorkingArea;
                WindowState=wasFullscreen||WindowState==FormWindowState.Maximized
                    ?FormWindowState.Normal:FormWindowState.Maximized;
            } else if(method=="windowDrag"||method=="windowResize") {
                // Drag and resize are ignored in fullscreen and return the current state. The
                // dictionary maps the page's edge names to the resize hit-test codes, and 2 is the
                // code used for a plain drag.
                if(fullscreen) return WindowSnapshot();
                var codes=new Dictionary<string,int>{{"left",10},{"right",11},{"top",12},{"top-left",13},
                    {"top-right",14},{"bottom",15},{"bottom-left",16},{"bottom-right",17}};
                int command=2;
                if(method=="windowResize") {
                    // An unknown edge name becomes an IOException, which Message returns to the
                    // page as an error. A resize request on a maximized or minimized window is
                    // accepted but does nothing.
                    if(!codes.TryGetValue(Json.Text(input,"edge",""),out command)) throw new IOException("Invalid window edge.");
                    if(WindowState!=FormWindowState.Normal) return new{ok=true};
                }
                // Releasing mouse capture and then posting a non-client mouse-down hands the
                // gesture to Windows' own move or size loop, so the borderless window moves and
                // resizes like a framed one.
                ReleaseCapture(); SendMessage(Handle,0xA1,new IntPtr(command),IntPtr.Zero);
            } else throw new IOException("Unknown window action.");
            PublishWindowState(); return WindowSnapshot();
        }
        public AppWindow() {
            Text = "ZaltaTia 1.0.10";
            Width = 1280; Height = 850; MinimumSize = new Size(320, 480);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            Resize += delegate { UpdateWindowCorners(); PublishWindowState(); };
            DpiChanged += delegate { UpdateWindowCorners(); };
            // The icon comes from the embedded assets with a 128 MB read cap, and any failure is
            // swallowed so a missing or bad icon never stops the window from opening.
            try { using (var icon = WebAssets.Read(assets, "favicon.ico", 128 * 1024 * 1024)) if (icon != null) Icon = new Icon(icon); } catch { }
            Controls.Add(view); view.Dock = DockStyle.Fill;
            // The loading label covers the web view until the first successful navigation. The
            // recovery panel inside it keeps Choose website and Close reachable even when Start
            // fails.
            Controls.Add(loading); loading.BringToFront();
            loading.BackColor = Color.FromArgb(24, 24, 24);
            loading.ForeColor = Color.Gainsboro;
            var recovery = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                WrapContents = true, Padding = new Padding(8) };
            var choose = new Button { Text = "Choose website", AutoSize = true,
                MinimumSize = new Size(140, 44), FlatStyle = FlatStyle.Flat,
                AccessibleName = "Choose website" };
            choose.Click += delegate { ChooseWebsite(); };
            var close = new Button { Text = "Close", AutoSize = true,
                MinimumSize = new Size(80, 44), FlatStyle = FlatStyle.Flat };
            close.Click += delegate { Close(); };
            recovery.Controls.Add(choose); recovery.Controls.Add(close);
            loading.Controls.Add(recovery);
            // Load switches the window to fullscreen before it is first shown, and Start runs only
            // after Shown, so WebView2 initialises on a visible window.
            Load += delegate { if (!fullscreen) ToggleFullscreen(); }; Shown += async delegate { await Start(); };
            // Each time the window is activated, the page receives a deviceResume event, as long
            // as WebView2 has been created.
            Activated += delegate { if (view.CoreWebView2 != null) view.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('zaltatiaDesktop:deviceResume'))"); };
            // The timer only fires while a UI trial is running, because UpdateUi starts it on
            // apply and stops it on confirmation.
            uiTrial.Tick += delegate { RollBackUi(); };
            // WebAssets is closed and the store disposed after the view, when the window has
            // already closed.
            FormClosed += delegate { uiTrial.Dispose(); view.Dispose(); WebAssets.Close(); if (store != null) store.Dispose(); };
        }
        private bool AppPage(Uri uri) {
            return site.Allows(uri);
        }
        private void Restart() {
            // The new process gets this process id after --restart-from, and this window closes
            // right after launching it.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                "--restart-from " + Process.GetCurrentProcess().Id) { UseShellExecute = true });
            Close();
        }
        private async Task<object> UpdateWindowsApp() {
            // A second update request while one is preparing fails at once. The flag is cleared in
            // finally, so an error in Prepare or Process.Start does not block later attempts.
            if (updatingApp) throw new IOException("A Windows update is already running.");
            updatingApp = true;
            try {
                // Prepare runs on a worker thread to keep the UI responsive. A null path means
                // there is nothing to install, and any other path is launched with --update and
                // this process id before the window closes.
                string update = await Task.Run(() => NativeAppUpdates.Prepare(site, dataRoot));
                if (update == null) return new { updated = false, message = "Windows app is up to date." };
                var start = new ProcessStartInfo(update, "--update " + Process.GetCurrentProcess().Id) {
                    UseShellExecute = true
                };
                Process.Start(start);
                Close();
                return new { updated = true };
            } finally {
                updatingApp = false;
            }
        }

        private static Color ThemeColor(Dictionary<string,object> input,string key,Color fallback){
            // Only values of the form #RRGGBB are accepted: "#1a2b3c" becomes that color, while
            // "#abc", "red", a missing key or a null theme give the fallback.
            string value=input==null?"":Json.Text(input,key,"");
            return Regex.IsMatch(value,"^#[a-fA-F0-9]{6}$")?ColorTranslator.FromHtml(value):fallback;
        }

        private object ChooseWebsite(Dictionary<string,object> theme=null) {
            var backgroundColor=ThemeColor(theme,"background",SystemColors.Control);
            var foregroundColor=ThemeColor(theme,"foreground",SystemColors.ControlText);
            bool changed;
            using (var dialog = new Form{Text="App Settings", Width=440, Height=390, MinimumSize=new Size(320,370),
                StartPosition=FormStartPosition.CenterParent, MinimizeBox=false, MaximizeBox=false,
                BackColor=backgroundColor, ForeColor=foregroundColor,AutoScaleMode=AutoScaleMode.Font}) {
                var items = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16),
                    ColumnCount = 1, RowCount = 5 };
                items.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); items.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                items.RowStyles.Add(new RowStyle(SizeType.AutoSize)); items.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                items.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                items.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var choices = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList,
                    AccessibleName = "Website", BackColor = backgroundColor, ForeColor = foregroundColor,
                    Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12F) };
                choices.Items.AddRange(AppSite.All);
                // The dialog preselects the saved site; if reading the saved choice throws, it
                // falls back to the site this window is running.
                try { choices.SelectedItem = AppSite.Load(dataRoot); } catch { choices.SelectedItem = site; }
                var note = new Label { Dock=DockStyle.Fill, AutoSize=true, Padding=new Padding(0,12,0,12),
                    Text = "Each website keeps its own login and offline records.\n\n"
                        + "Finish your sale before switching. Save & reopen restarts ZaltaTia on the selected website." };
                // The 65/35 split gives Save & reopen the wider column, and the note row is the
                // only row that stretches when the dialog grows.
                var buttons = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, AutoSize=true };
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65F));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35F));
                var save = new Button { Text="Save & reopen", Dock=DockStyle.Fill, Height=44,
                    FlatStyle=FlatStyle.Flat, BackColor=backgroundColor, ForeColor=foregroundColor };
                var cancel = new Button { Text="Cancel", Dock=DockStyle.Fill, Height=44,
                    FlatStyle=FlatStyle.Flat, BackColor=backgroundColor, ForeColor=foregroundColor,
                    DialogResult = DialogResult.Cancel };
                var update = new Button { Text="Update Windows app", Dock=DockStyle.Fill, Height=44,
                    FlatStyle=FlatStyle.Flat, BackColor=backgroundColor, ForeColor=foregroundColor };
                update.Click += async delegate {
                    // All controls stay disabled while the update check runs. Each later access
                    // checks IsDisposed, because the dialog may have been closed while the await
                    // was pending.
                    update.Enabled = save.Enabled = cancel.Enabled = choices.Enabled = false;
                    update.Text = "Checking / downloading…";
                    try {
                        await UpdateWindowsApp();
                        if (!dialog.IsDisposed) note.Text = "Windows app is up to date.";
                    } catch (Exception ex) {
                        if (!dialog.IsDisposed) note.Text = ex.Message;
                    } finally {
                        if (!dialog.IsDisposed) {
                            update.Enabled = save.Enabled = cancel.Enabled = choices.Enabled = true;
                            update.Text = "Update Windows app";
                        }
                    }
                };
                save.Click += delegate {
                    // A successful save sets DialogResult to OK, which closes the modal dialog. A
                    // failed save shows the message and leaves the dialog open with the previous
                    // choice still saved.
                    try { AppSite.Save(dataRoot, ((AppSite)choices.SelectedItem).Id); dialog.DialogResult = DialogResult.OK; }
                    catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Could not save website"); }
                };
                buttons.Controls.Add(save,0,0); buttons.Controls.Add(cancel,1,0);
                items.Controls.Add(new Label{Text="Website",AutoSize=true,Margin=new Padding(0,0,0,8)},0,0);
                items.Controls.Add(choices,0,1); items.Controls.Add(note,0,2); items.Controls.Add(buttons,0,3); items.Controls.Add(update,0,4);
                dialog.Controls.Add(items); dialog.AcceptButton=save; dialog.CancelButton=cancel;
                changed = dialog.ShowDialog(this) == DialogResult.OK;
                // The restart is queued with BeginInvoke so it runs after the dialog is disposed
                // and after this call has returned its result to the page.
                if (changed) BeginInvoke(new Action(Restart));
            }
            // theme reports the saved site id, which may differ from the running site until the
            // restart happens.
            return new { theme = AppSite.Load(dataRoot).Id, changed };
        }
        private static string WindowChrome() {
            // The window chrome script is an embedded resource that Start appends after the bridge
            // script, so both run in every new document.
            using (var stream = typeof(AppWindow).Assembly.GetManifestResourceStream("zaltatia-window-chrome.js"))
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8)) return reader.ReadToEnd();
        }
        private async Task Start() {
            try {
                site = AppSite.Load(dataRoot);
                profileRoot = site.ProfileRoot(dataRoot);
                // Each site has its own profile folder, which holds the WebView2 user data, the
                // printer settings and, for bundled sites, the SQLite file, so logins and offline
                // records stay separate per site.
                Directory.CreateDirectory(profileRoot);
                if (site.Bundled) {
                    uiUpdates = new WebUiUpdates(dataRoot, assets);
                    // For bundled sites, the active UI release decides which folder Resource
                    // serves from. If the test database file exists in the profile, it is used
                    // instead of the normal one.
                    currentUi = uiUpdates.Active();
                    assets = currentUi.Folder;
                    var testData = Path.Combine(profileRoot, "zaltatia_test_native.sqlite3");
                    store = new NativeStore(File.Exists(testData)
                        ? testData : Path.Combine(profileRoot, "zaltatia.sqlite3"));
                }
                printers = new NativePrinters(profileRoot);
                environment = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(profileRoot, "WebView2"), null);
                await view.EnsureCoreWebView2Async(environment);
                var core = view.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                if (site.Bundled) {
                    // Every request to the site origin is routed to Resource, which serves local
                    // files and lets /api/ and upload requests go through to the network.
                    core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += Resource;
                }
                core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                    // Navigation to any page the site does not allow, or to an address that cannot
                    // be parsed, is cancelled and passed to External, which opens only a fixed
                    // list of schemes. Errors from that hand-off are ignored.
                    Uri uri; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || !AppPage(uri)) { e.Cancel = true; try { External(e.Uri); } catch { } }
                };
                core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; try { External(e.Uri); } catch { } };
                // A failed navigation during a UI trial rolls back to the previous release.
                // Without a trial, the loading label is shown again with the WebView2 error
                // status.
                core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                    if (e.IsSuccess) loading.Visible = false;
                    else if (previousUi != null) RollBackUi();
                    else { loading.Visible = true;
                        loading.Text = "ZALTATIA could not open. Close and reopen the app.\n" + e.WebErrorStatus; }
                };
                core.WebMessageReceived += Message;
                // The bridge script runs in every document but exits unless it is the top window
                // on the site origin under StartPath. For a StartPath of "/app/", both "/app" and
                // "/app/orders" pass. The capability flags for SQLite and UI updates follow
                // site.Bundled.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("(() => {\r\n"
                    + "                    const path=" + Json.Encode(site.StartPath) + ";\r\n"
                    + "                    if (window.top !== window || location.origin !== " + Json.Encode(site.Origin) + " || !(location.pathname===path.slice(0,-1)||location.pathname.startsWith(path))) return;\r\n"
                    + "                    " + (site.Bundled ? "" : "window.__ZALTATIA_WEBSITE_BRIDGE__=true;") + "\r\n"
                    + "                    let next=0; const pending=new Map();\r\n"
                    + "                    window.ZaltatiaDesktopBridge={protocol:1,capabilities:{sqlite:" + (site.Bundled ? "true" : "false") + ",printers:true,queueStatus:true,physicalPrinterStatus:true,a4Queue:true,a4Pages:true,a4PrintableArea:true,documentPages:true,webUiUpdate:" + (site.Bundled ? "true" : "false") + ",windowsStartup:true,siteSelection:true,windowControls:false,windowState:true,fullscreen:true,platform:'windows'},call(method,data={}){\r\n"
                    + "                        if(pending.size>=1024) return Promise.reject(new Error('Device queue is busy. Try again.'));\r\n"
                    + "                        return new Promise((resolve,reject)=>{const id=++next;pending.set(id,{resolve,reject});chrome.webview.postMessage({id,method,data});});\r\n"
                    + "                    }};\r\n"
                    + "                    chrome.webview.addEventListener('message',e=>{const r=e.data,p=pending.get(r.id);if(!p)return;pending.delete(r.id);r.error?p.reject(new Error(r.error)):p.resolve(r.result);});\r\n"
                    + "                })();\n" + WindowChrome());
                // Any failure during setup ends up in the loading label, where the recovery
                // buttons remain available.
                core.Navigate(site.Url);
            } catch (Exception ex) { loading.Text = "ZaltaTia could not start.\n\n" + ex.Message + "\n\nMicrosoft Edge WebView2 Runtime and Windows 10/11 x64 are required."; }
        }
        private void RollBackUi() {
            uiTrial.Stop();
            // With no previous release there is nothing to restore, so a tick after webUiReady has
            // cleared the trial only stops the timer.
            if (previousUi == null) return;
            currentUi = previousUi; previousUi = null; assets = currentUi.Folder;
            // Reloading a fixed test path with ui-update-failed=1 lets the page detect the
            // rollback after it has been moved back to the previous asset folder.
            view.CoreWebView2.Navigate(Origin + "/test/?ui-update-failed=1");
        }
        private async Task<object> UpdateUi(string method, Dictionary<string,object> input) {
            if (method == "webUiCheck") {
                string version = currentUi.Version;
                // The version is copied to a local before the worker thread starts, so the
                // background check never reads currentUi while the UI thread may change it.
                return await Task.Run(delegate { return uiUpdates.Check(version); });
            }
            if (method == "webUiReady") {
                // Confirmation counts only during a trial and only for the version now being
                // served; the release is then recorded as active, the trial ends, and rollback is
                // no longer possible.
                if (previousUi != null && Json.Text(input,"version","") == currentUi.Version) {
                    uiUpdates.MarkActive(currentUi); uiTrial.Stop(); previousUi = null;
                }
                return new { ok = true };
            }
            if (method == "webUiStage") {
                // Staging is refused during another download or an unconfirmed trial.
                // downloadingUi is cleared in finally, so a failed download allows a retry, and a
                // null download result returns a null version.
                if (downloadingUi || previousUi != null) throw new IOException("A Windows UI update is already in progress.");
                downloadingUi = true;
                try { string version=currentUi.Version;
                    stagedUi = await Task.Run(delegate{ return uiUpdates.Download(version); });
                    return new { version = stagedUi == null ? null : stagedUi.Version };
                } finally { downloadingUi = false; }
            }
            if (method == "webUiApply") {
                // Applying needs a staged release whose version matches the request, for example a
                // stage that returned "2.1" followed by an apply with version "2.1". The swap
                // takes effect on the next resource request, and the trial timer starts at once.
                if (downloadingUi || previousUi != null || stagedUi == null || Json.Text(input,"version","") != stagedUi.Version)
                    throw new IOException("Download the Windows UI update before applying it.");
                previousUi = currentUi; currentUi = stagedUi; stagedUi = null; assets = currentUi.Folder;
                uiTrial.Start(); return new { updated = true };
            }
            throw new IOException("Unknown Windows UI update action.");
        }
        private void Resource(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
            var uri = new Uri(e.Request.Uri); var route = Uri.UnescapeDataString(uri.AbsolutePath);
            // Returning without setting a response lets WebView2 send /api/ and upload requests to
            // the real server.
            if (route.StartsWith("/api/", StringComparison.Ordinal) || route.StartsWith("/pos/upload", StringComparison.Ordinal)) return;
            // The /test/ prefix and leading slashes are stripped to form an asset path, so
            // "/test/app.js" and "/app.js" both read app.js, and an empty path reads index.html.
            string rel = route.StartsWith("/test/", StringComparison.Ordinal) ? route.Substring(6) : route.TrimStart('/');
            Stream stream;
            try {
                stream = WebAssets.Read(assets, rel == "" ? "index.html" : rel, 128 * 1024 * 1024);
                // A missing path with no extension is treated as a page route and served
                // index.html. For example, "/test/orders/42" falls back to index.html, while a
                // missing "/test/logo.png" gets a 404.
                if (stream == null && string.IsNullOrEmpty(Path.GetExtension(rel))) {
                    rel = "index.html"; stream = WebAssets.Read(assets, rel, 128 * 1024 * 1024);
                }
            } catch (IOException) { e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Forbidden", ""); return; }
            if (stream == null) { e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", ""); return; }
            string final = rel == "" ? "index.html" : rel, ext = Path.GetExtension(final).ToLowerInvariant();
            string type = "application/octet-stream";
            if (ext == ".html") type = "text/html; charset=utf-8";
            else if (ext == ".js" || ext == ".mjs") type = "text/javascript; charset=utf-8";
            else if (ext == ".css") type = "text/css; charset=utf-8";
            else if (ext == ".json" || ext == ".webmanifest") type = "application/json";
            else if (ext == ".svg") type = "image/svg+xml";
            else if (ext == ".png") type = "image/png";
            else if (ext == ".jpg" || ext == ".jpeg") type = "image/jpeg";
            else if (ext == ".woff2") type = "font/woff2";
            else if (ext == ".ico") type = "image/x-icon";
            else if (ext == ".wasm") type = "application/wasm";
            // no-store stops WebView2 from caching assets, so after a UI apply or rollback the
            // next request is served from the newly chosen folder.
            e.Response = environment.CreateWebResourceResponse(stream, 200, "OK",
                "Content-Type: " + type + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
        }
        private async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Messages from documents the site does not allow are dropped without a reply.
            Uri uri; if (!Uri.TryCreate(e.Source, UriKind.Absolute, out uri) || !AppPage(uri)) return;
            // id is taken from the envelope before anything else can fail, so later errors can
            // still be returned to the matching pending promise. Errors raised before an id is
            // read get no reply.
            object id = null;
            try {
                if(e.WebMessageAsJson.Length>96*1024*1024) throw new IOException("Device request is too large");
                var envelope = Json.Object(e.WebMessageAsJson);
                id = envelope["id"]; string method = Json.Text(envelope, "method", "");
                var input = (Dictionary<string,object>)envelope["data"];
                // Non-bundled sites cannot reach the SQLite store or the UI update calls, which
                // rely on objects Start creates only for bundled sites.
                if(!site.Bundled&&(method=="sql"||method.StartsWith("webUi",StringComparison.Ordinal)))
                    throw new IOException("This capability is only available to the bundled UI.");
                object result;
                // windowsAppUpdate must be tested before the window prefix, because that name also
                // starts with "window" and would otherwise go to WindowCommand.
                if(method=="windowsAppUpdate") result=await UpdateWindowsApp();
                else if(method=="chooseWebsite") result=ChooseWebsite(input);
                else if(method.StartsWith("window",StringComparison.Ordinal)) result=WindowCommand(method,input);
                else if(method.StartsWith("webUi",StringComparison.Ordinal)) result=await UpdateUi(method,input);
                else if(method=="printHtml") result=await PrintHtml(input);
                else result=await Task.Run(delegate{return Dispatch(method, input);});
                // The reply carries the same id the page generated, which resolves or rejects the
                // entry in the page's pending map.
                if (!view.IsDisposed) view.CoreWebView2.PostWebMessageAsJson(Json.Encode(new { id, result }));
            } catch (Exception ex) {
                if (id != null && !view.IsDisposed) view.CoreWebView2.PostWebMessageAsJson(Json.Encode(new { id, error = ex.Message }));
            }
        }
        private object Dispatch(string method, Dictionary<string,object> input) {
            if(method=="getAppSites") return new {selected=site.Id,theme=AppSite.Load(dataRoot).Id,
                sites=AppSite.All.Select(value=>new{id=value.Id,label=value.Address}).ToArray()};
            // The site choice is saved first, then a restart is queued on the UI thread; the reply
            // reports changed as true without asking the user.
            if(method=="setAppSite") { AppSite.Save(dataRoot,Json.Text(input,"id","")); BeginInvoke(new Action(Restart)); return new { theme = AppSite.Load(dataRoot).Id, changed = true }; }
            if(method=="getWindowsStartup") return new {enabled=WindowsStartup.Enabled};
            if(method=="setWindowsStartup") { WindowsStartup.SetEnabled(Json.Bool(input,"enabled"),Application.ExecutablePath); return new{enabled=WindowsStartup.Enabled}; }
            // store exists only for bundled sites, and Message has already rejected sql calls from
            // non-bundled sites.
            if(method=="sql") return store.Run(input);
            if(method=="printA4Pages") return NativePrinters.PrintA4Pages(input);
            if(method=="getA4PrintableArea") return NativePrinters.GetA4PrintableArea(Json.Text(input,"windowsPrinter",""));
            if(new[]{"listUsbDevices","listPrinters","addPrinter","removePrinter","connectPrinter","printRaw"}.Contains(method)) return printers.Run(method,input);
            if(method=="getInfo") return new{platform="windows",version="1.0.10",selfContained=site.Bundled,nativePrinters=true,nativeSqlite=site.Bundled,origin=site.Address,hasNativePdf=false};
            // Only digits are kept. An empty number is allowed, and otherwise 7 to 15 digits are
            // required: "+1 (555) 123-4567" becomes 15551234567 and passes, while "12345" is
            // rejected.
            if(method=="openWhatsApp") { var phone=new string(Json.Text(input,"phone","").Where(char.IsDigit).ToArray());
                if(phone.Length>15||(phone.Length>0&&phone.Length<7)) throw new IOException("Invalid mobile number");
                External("https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(Json.Text(input,"text",""))); return new { ok = true }; }
            // The 64 MB limit is checked on the decoded bytes, and invalid base64 throws before
            // anything is written.
            if(method=="saveFile") { var bytes=Convert.FromBase64String(Json.Text(input,"base64","")); if(bytes.Length>64*1024*1024) throw new IOException("File exceeds 64 MB");
                string path=DownloadPath(Json.Text(input,"fileName","zaltatia-download.bin")); File.WriteAllBytes(path,bytes); return new{ok=true,path=path}; }
            if(method=="downloadApk"||method=="downloadWindowsApp") return Download(input,method=="downloadApk");
            throw new IOException("This device capability is not supported on Windows");
        }
        private static string DownloadPath(string value) {
            // Invalid file name characters become underscores, and surrounding spaces and dots are
            // removed: "report:1.pdf" becomes "report_1.pdf", and a name of only dots falls back
            // to the default.
            string name=new string(value.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray()).Trim().Trim('.');
            // The name is cut to 140 characters before the extension is looked at, so a very long
            // name can lose its extension.
            if(name.Length==0) name="zaltatia-download.bin"; if(name.Length>140) name=name.Substring(0,140);
            string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads","ZaltaTia");
            Directory.CreateDirectory(directory); string path=Path.Combine(directory,name);
            // A clash with an existing file adds eight hex characters from a new GUID before the
            // extension, for example "report_1-3f9a0c1b.pdf".
            if(File.Exists(path)) path=Path.Combine(directory,Path.GetFileNameWithoutExtension(name)+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+Path.GetExtension(name));
            return path;
        }
        private object Download(Dictionary<string,object> input,bool android) {
            // Package downloads are only offered for bundled sites, and they need a sign-in token
            // that is sent as a Bearer header to the site's API.
            if(!site.Bundled) throw new IOException("Use this PWA's browser download for app packages.");
            string token=Json.Text(input,"token","");
            if(string.IsNullOrWhiteSpace(token)) throw new IOException("Sign in before downloading");
            // Data goes to a ".part" file next to the target, which is renamed only after the
            // size, time and hash checks pass. finally deletes any leftover part file after a
            // failure.
            string path=DownloadPath(Json.Text(input,"fileName",android?"ZaltaTia-Android.apk":"ZaltaTia-Setup.exe")), temp=path+".part";
            try {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request=(HttpWebRequest)WebRequest.Create(Origin+"/api/v1/sms-gateway/"+(android?"android-apk":"windows-app"));
                // Redirects are not followed, so any 3xx or other non-200 reply fails as "App
                // download failed" and the token is never sent to another host.
                request.AllowAutoRedirect=false;request.Timeout=20000;request.ReadWriteTimeout=20000;
                request.Headers["Authorization"]="Bearer "+token;
                using(var response=(HttpWebResponse)request.GetResponse()){
                    if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("App download failed");
                    using(var remote=response.GetResponseStream()) using(var local=File.Create(temp)){
                        byte[] buffer=new byte[16*1024]; long total=0; int count;
                        var until=DateTime.UtcNow.AddMinutes(2);
                        while((count=remote.Read(buffer,0,buffer.Length))>0) {
                            // The download stops with an error after 96 MB or two minutes overall,
                            // in addition to the 20-second timeouts on each request and read.
                            total += count; if(total>96L*1024*1024 || DateTime.UtcNow>until) throw new IOException("Download exceeds size/time limit");
                            local.Write(buffer,0,count);
                        }
                    }
                }
                // The SHA-256 hex string is compared case-insensitively against the expected
                // value. If no hash is supplied, the check is skipped.
                string expected=Json.Text(input,"sha256",""); using(var sha=SHA256.Create()) using(var file=File.OpenRead(temp)) {
                    string actual=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","");
                    if(expected.Length>0 && !actual.Equals(expected,StringComparison.OrdinalIgnoreCase)) throw new IOException("Download changed. Refresh Settings and try again.");
                }
                File.Move(temp,path); return new{ok=true,path=path};
            } finally { if(File.Exists(temp)) File.Delete(temp); }
        }
        private async Task<object> PrintHtml(Dictionary<string,object> input) {
            string document=Json.Text(input,"html","");
            // The HTML must be between 1 and 8M characters. A printer queue is used only when
            // paperSize is A4; otherwise the browser print dialog is shown.
            if(document.Length==0||document.Length>8*1024*1024) throw new IOException("Print document is empty or too large");
            bool a4=Json.Text(input,"paperSize","")=="A4";
            string queue=a4?Json.Text(input,"windowsPrinter",""):"";
            // A named queue is checked before the preview window opens, and checked again just
            // before printing because the printer may disconnect during the wait for the preview.
            if(queue.Length>0 && !await Task.Run(() => NativePrinters.IsQueueReady(queue)))
                throw new IOException("The selected A4 printer is unavailable in Windows.");
            var host = new Form { Text = "ZALTATIA Print", Width = 900, Height = 740,
                StartPosition = FormStartPosition.CenterParent };
            // The preview uses its own WebView2 on the same environment and profile, with
            // scripting disabled, so only the static HTML is rendered.
            var printView = new WebView2 { Dock = DockStyle.Fill };
            host.Controls.Add(printView); host.Show(this);
            try {
                await printView.EnsureCoreWebView2Async(environment);
                printView.CoreWebView2.Settings.IsScriptEnabled = false;
                printView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                var loaded = new TaskCompletionSource<bool>();
                printView.CoreWebView2.NavigationCompleted += delegate(object sender,
                    CoreWebView2NavigationCompletedEventArgs e) {
                    if(e.IsSuccess) loaded.TrySetResult(true);
                    else loaded.TrySetException(new IOException("Print preview failed"));
                };
                printView.NavigateToString(document);
                // Loading has 30 seconds. The second await on loaded.Task rethrows a failed
                // navigation as its IOException.
                var complete = await Task.WhenAny(loaded.Task, Task.Delay(30000));
                if(complete != loaded.Task) throw new IOException("Print preview timed out");
                await loaded.Task;
                if(queue.Length == 0) {
                    // In the browser dialog path the preview window stays open for the user to
                    // finish printing, and the call reports printed without knowing the outcome.
                    printView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                    return new { printed = true };
                }
                var settings = environment.CreatePrintSettings();
                settings.PrinterName = queue;
                settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
                // Exact A4 metric.
                settings.PageWidth = 210.0 / 25.4;
                settings.PageHeight = 297.0 / 25.4;
                bool ready = await Task.Run(() => NativePrinters.IsQueueReady(queue));
                if(!ready) throw new IOException("Printer not connected. Nothing was queued.");
                var status = await printView.CoreWebView2.PrintAsync(settings);
                if(status != CoreWebView2PrintStatus.Succeeded)
                    throw new IOException("Windows could not send the A4 print job. Check the queue before retrying.");
                // The preview window closes after a successful silent print and on any error; the
                // catch closes it and rethrows the original exception for Message to report.
                host.Close();
                return new { printed = true };
            } catch { host.Close(); throw; }
        }
        private static void External(string url) {
            // Only http, https, tel, mailto and sms addresses are handed to the shell; anything
            // else, including unparseable text, is ignored silently.
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !new[] { "https", "http", "tel", "mailto", "sms" }.Contains(uri.Scheme)) return;
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}

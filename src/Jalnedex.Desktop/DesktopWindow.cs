/*
 * Hosts the app's main window, which shows a startup panel with status text and Retry and
 * server-settings buttons over an embedded WebView2 browser that loads Program.ServiceUrl.
 * StartAsync runs each start attempt. Attempts come from the Shown event, both buttons, and a 250
 * ms timer that polls two externally supplied wait handles: one rereads settings and restarts, the
 * other brings the window forward. The starting flag keeps attempts from overlapping, and
 * reloadPending queues one more attempt for when the current one ends. The lifetime token,
 * cancelled on closing or disposal, stops work after each await and makes late browser events do
 * nothing.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jalnedex.Desktop {
    internal sealed class DesktopWindow : Form {
        private readonly Panel startup = new Panel();
        private readonly Label message = new Label();
        private readonly Button retry = new Button();
        private readonly Button configure = new Button();
        /// <summary>
        /// Polled with a zero timeout by the activation timer; when it is signalled, settings are
        /// reread and the page is restarted.
        /// </summary>
        private readonly EventWaitHandle reload;
        /// <summary>
        /// Set when a reload arrives during a start. The finally block of StartAsync clears it and
        /// posts one more start, so several reloads during one start collapse into a single
        /// restart.
        /// </summary>
        private bool reloadPending;
        private readonly System.Windows.Forms.Timer activationTimer = new System.Windows.Forms.Timer();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly EventWaitHandle activate;
        /// <summary>
        /// Null until the first successful setup, and reset to null when its browser process exits
        /// or its initialization fails, so the next StartAsync builds a fresh control.
        /// </summary>
        private WebView2 web;
        /// <summary>
        /// Created once with the main browser and reused for every popup, so all windows share one
        /// user data folder.
        /// </summary>
        private CoreWebView2Environment browserEnvironment;
        /// <summary>
        /// Re-entrancy guard: true for the whole of a StartAsync call, including across its awaits.
        /// </summary>
        private bool starting;

        internal DesktopWindow(EventWaitHandle activateEvent, EventWaitHandle reloadEvent) {
            activate = activateEvent;
            reload = reloadEvent;
            Text = Program.AppName;
            Icon = Program.LoadAppIcon();
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1280, 820);
            MinimumSize = new Size(900, 640);
            Font = new Font("Microsoft YaHei UI", 10F);
            BackColor = Color.FromArgb(245, 247, 249);
            startup.Dock = DockStyle.Fill;
            message.Dock = DockStyle.Fill;
            message.TextAlign = ContentAlignment.MiddleCenter;
            message.Padding = new Padding(36);
            message.Text = "正在启动松果找房…";
            retry.Dock = DockStyle.Bottom;
            retry.Height = 48;
            retry.Text = "重试";
            retry.Visible = false;
            retry.Click += async delegate { await StartAsync(); };
            startup.Controls.Add(message);
            startup.Controls.Add(retry);
            configure.Dock = DockStyle.Bottom;
            configure.Height = 48;
            configure.Text = "服务器设置";
            configure.Visible = false;
            // Ignored during a start. A new start runs only if ClientSettings.Configure returns
            // true.
            configure.Click += async delegate {
                if (!starting && ClientSettings.Configure(this)) await StartAsync();
            };
            startup.Controls.Add(configure);
            Controls.Add(startup);
            WindowState = FormWindowState.Maximized;
            activationTimer.Interval = 250;
            // Checks the reload handle first, then the activate handle, so one tick can handle
            // both signals.
            activationTimer.Tick += async delegate {
                // During a running start the restart is only queued. Otherwise the tick awaits a
                // full start before raising the window.
                if (reload.WaitOne(0)) {
                    ClientSettings.Reload();
                    if (starting) reloadPending = true;
                    else await StartAsync();
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Show();
                    Activate();
                }
                if (!activate.WaitOne(0)) return;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
            };
            activationTimer.Start();
            // The first start runs once the window is on screen rather than in the constructor.
            Shown += async delegate { await StartAsync(); };
            // Cancelling here makes pending awaits in StartAsync and OpenPopupAsync stop at their
            // next cancellation check, and makes browser event handlers return early.
            FormClosing += delegate { lifetime.Cancel(); };
        }

        /// <summary>
        /// Can be reached from browser events after the form is gone, hence the disposal guard. It
        /// puts the panel back over the browser with both buttons and the log path.
        /// </summary>
        private void ShowFailure(string detail) {
            if (IsDisposed || Disposing) return;
            message.Text = "松果找房暂时无法打开\r\n\r\n" + detail + "\r\n\r\n日志：" + Path.Combine(Program.Data, "desktop.log");
            configure.Visible = true;
            retry.Visible = true;
            startup.Visible = true;
            startup.BringToFront();
        }

        private async Task StartAsync() {
            // A second caller returns at once instead of waiting. Queued reloads are handled
            // through reloadPending instead.
            if (starting || lifetime.IsCancellationRequested) return;
            starting = true;
            retry.Visible = false;
            configure.Visible = false;
            message.Text = "正在连接中央服务器…";
            startup.Visible = true;
            startup.BringToFront();
            try {
                // With no server address, the settings dialog opens first. If the user cancels it,
                // the attempt fails with a message and no browser work starts.
                if (string.IsNullOrEmpty(Program.ServiceUrl) && !ClientSettings.Configure(this)) {
                    throw new InvalidOperationException("请先填写中央服务器地址，再开始使用松果找房。");
                }
                // Throws WebView2RuntimeNotFoundException when no runtime is installed. The catch
                // below turns that into a dedicated message.
                string runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
                Program.Log("WebView2 Runtime=" + runtime);
                await Program.EnsureServiceAsync(lifetime.Token);
                lifetime.Token.ThrowIfCancellationRequested();
                if (web == null) {
                    message.Text = "正在打开房源工作台…";
                    // The control is added behind the startup panel, which stays in front until a
                    // navigation succeeds.
                    web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                    Controls.Add(web);
                    startup.BringToFront();
                    // A null browser folder selects the installed runtime. User data lives under
                    // Program.Data.
                    browserEnvironment = await CoreWebView2Environment.CreateAsync(
                        null, Path.Combine(Program.Data, "desktop-webview2"));
                    lifetime.Token.ThrowIfCancellationRequested();
                    // Captured so handlers can compare it with the current web field. Events from
                    // a control that has since been replaced or disposed are then ignored.
                    WebView2 initializedWeb = web;
                    await initializedWeb.EnsureCoreWebView2Async(browserEnvironment);
                    lifetime.Token.ThrowIfCancellationRequested();
                    CoreWebView2 core = initializedWeb.CoreWebView2;
                    ConfigureBrowser(core);
                    core.NavigationCompleted += delegate (object sender, CoreWebView2NavigationCompletedEventArgs args) {
                        if (lifetime.IsCancellationRequested || web != initializedWeb) return;
                        if (args.IsSuccess) {
                            startup.Visible = false;
                            initializedWeb.BringToFront();
                            Text = Program.AppName;
                            Program.Log("Page loaded. " + core.Source);
                        }
                        else {
                            Program.Log("Navigation failed: " + args.WebErrorStatus);
                            ShowFailure("页面连接失败（" + args.WebErrorStatus + "），请点击重试。");
                        }
                    };
                    // Only browser or renderer exits discard the control. Other failure kinds are
                    // just logged.
                    core.ProcessFailed += delegate (object sender, CoreWebView2ProcessFailedEventArgs args) {
                        if (lifetime.IsCancellationRequested || web != initializedWeb) return;
                        Program.Log("WebView2 process failed: " + args.ProcessFailedKind);
                        if (args.ProcessFailedKind ==
                            CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                            args.ProcessFailedKind ==
                            CoreWebView2ProcessFailedKind.RenderProcessExited) {
                            web = null;
                            Controls.Remove(initializedWeb);
                            initializedWeb.Dispose();
                            ShowFailure("页面组件已退出，请点击重试。");
                        }
                    };
                }
                // Runs on every start. An existing browser is reused and simply navigated again.
                web.CoreWebView2.Navigate(Program.ServiceUrl);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) {
                if (lifetime.IsCancellationRequested || IsDisposed || Disposing) return;
                Program.Log(error.ToString());
                // A control whose CoreWebView2 is still null failed mid-initialization, so it is
                // removed; otherwise later starts would skip setup and call Navigate on null.
                if (web != null && web.CoreWebView2 == null) {
                    Controls.Remove(web);
                    web.Dispose();
                    web = null;
                }
                string detail = error is WebView2RuntimeNotFoundException ?
                    "本机缺少 Microsoft Edge WebView2 Runtime。请安装微软 WebView2 运行时后重试。" : error.Message;
                ShowFailure(detail);
            }
            finally {
                starting = false;
                if (reloadPending && !lifetime.IsCancellationRequested) {
                    reloadPending = false;
                    // Posted rather than awaited, so the queued start runs after this call has
                    // cleared starting.
                    BeginInvoke(new Action(async () => await StartAsync()));
                }
            }
        }

        /// <summary>
        /// Applied to the main browser and every popup, so both get the same restrictions and
        /// navigation filter.
        /// </summary>
        private void ConfigureBrowser(CoreWebView2 core) {
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.NewWindowRequested += async delegate (object sender, CoreWebView2NewWindowRequestedEventArgs args) {
                await OpenPopupAsync(args);
            };
            core.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs args) {
                if (!IsWebAddress(args.Uri) && args.Uri != "about:blank") args.Cancel = true;
            };
        }

        private async Task OpenPopupAsync(CoreWebView2NewWindowRequestedEventArgs args) {
            // Marked handled before the address check, so rejected addresses open no window at
            // all.
            args.Handled = true;
            if (!IsWebAddress(args.Uri)) return;
            // The deferral keeps the request pending across the awaits until NewWindow is
            // assigned. Complete runs in every path, including early returns.
            using (CoreWebView2Deferral deferral = args.GetDeferral()) {
                Form popup = null;
                try {
                    popup = new Form {
                        Text = Program.AppName,
                        Icon = Icon,
                        AutoScaleDimensions = new SizeF(96F, 96F),
                        AutoScaleMode = AutoScaleMode.Dpi,
                        ClientSize = new Size(1100, 760),
                        MinimumSize = new Size(640, 480),
                        StartPosition = FormStartPosition.CenterParent
                    };
                    WebView2 child = new WebView2 { Dock = DockStyle.Fill };
                    popup.Controls.Add(child);
                    // Shown before initialization, because EnsureCoreWebView2Async needs a control
                    // hosted in a window.
                    popup.Show(this);
                    await child.EnsureCoreWebView2Async(browserEnvironment);
                    lifetime.Token.ThrowIfCancellationRequested();
                    // The user may close the popup while the browser initializes. The request is
                    // then left unassigned.
                    if (popup.IsDisposed) return;
                    CoreWebView2 core = child.CoreWebView2;
                    ConfigureBrowser(core);
                    core.WindowCloseRequested += delegate { popup.Close(); };
                    args.NewWindow = core;
                    Program.Log("Opened embedded child window.");
                }
                catch (Exception error) {
                    // A half-built popup is disposed on failure. No message box appears once the
                    // main window is closing or gone.
                    if (popup != null && !popup.IsDisposed) popup.Dispose();
                    if (lifetime.IsCancellationRequested || IsDisposed) return;
                    Program.Log("Child window: " + error);
                    MessageBox.Show(this, "无法打开子窗口：" + error.Message, Program.AppName,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { deferral.Complete(); }
            }
        }

        private static bool IsWebAddress(string address) {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Cancels lifetime before the browser is disposed, so pending starts and events see
        /// cancellation and skip UI work.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                activationTimer.Dispose();
                lifetime.Cancel();
                if (web != null) web.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

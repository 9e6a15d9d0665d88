/*
 * Starts a per-profile, single-instance WinForms client and checks that its central HTTP service
 * is reachable. Main hashes the profile directory into a digest that names a mutex and two events,
 * so each profile directory gets its own instance. A `--configure` run shows the settings dialog
 * and signals the running instance's reload event. A second launch signals the activate event
 * instead of opening a window. EnsureServiceAsync wraps the ServiceHealthy probe, and Log appends
 * lines to desktop.log in the profile directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Jalnedex.Desktop
{
    internal static class Program
    {
        internal const string AppName = "daldavia";
        internal const string AppId = "Jalnedex.Client";
        internal const string IconResourceName = "Jalnedex.Desktop.StoneVeinIcon";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        internal static string ServiceUrl { get { return ClientSettings.ServerUrl; } }
        internal static string Data { get { return ClientSettings.ProfileDirectory; } }

        /// <summary>
        /// Reads the embedded icon at the system icon size and returns a clone, so the caller gets
        /// an icon separate from the one disposed here; the caller owns and disposes the result.
        /// </summary>
        internal static Icon LoadAppIcon()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResourceName))
            {
                if (stream == null) throw new FileNotFoundException("缺少松果找房内嵌图标资源。");
                using (Icon source = new Icon(stream, SystemInformation.IconSize)) return (Icon)source.Clone();
            }
        }

        /// <summary>
        /// Best-effort logging: every exception is swallowed, so a failed write cannot break
        /// startup or the error handler in Main that calls it.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Data);
                File.AppendAllText(Path.Combine(Data, "desktop.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Called before any window exists so the taskbar groups the process under AppId.
            SetCurrentProcessExplicitAppUserModelID(AppId);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                ClientSettings.Initialize();
                // OR-ing adds TLS 1.2 while keeping any protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string digest;
                using (SHA256 sha = SHA256.Create())
                    digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(Data).ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
                string reloadName = @"Local\JalnedexClientReload_" + digest;
                if (Array.Exists(args, arg => arg == "--configure"))
                {
                    if (ClientSettings.Configure(null))
                    {
                        // If no instance is running for this profile, OpenExisting throws and
                        // there is nothing to reload.
                        try { using (EventWaitHandle reload = EventWaitHandle.OpenExisting(reloadName)) reload.Set(); } catch (WaitHandleCannotBeOpenedException) { }
                    }
                    return;
                }
                bool createdNew;
                // The mutex starts owned by this process; createdNew is false when another process
                // already holds this profile's name.
                using (Mutex single = new Mutex(true, @"Local\Jalnedex.Client_" + digest, out createdNew))
                {
                    string activateName = @"Local\Jalnedex.ClientActivate_" + digest;
                    if (!createdNew)
                    {
                        // The first instance may own the mutex before it has created the activate
                        // event, so this retries 20 times 100 ms apart (about 2 s) and then exits
                        // either way.
                        for (int attempt = 0; attempt < 20; attempt++)
                        {
                            try { using (EventWaitHandle activate = EventWaitHandle.OpenExisting(activateName)) activate.Set(); return; }
                            catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(100); }
                        }
                        return;
                    }
                    try
                    {
                        // Both events are auto-reset, so each Set releases one wait and then
                        // resets; they exist before the window so it can wait on them.
                        using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, activateName))
                        using (EventWaitHandle reload = new EventWaitHandle(false, EventResetMode.AutoReset, reloadName))
                        using (DesktopWindow window = new DesktopWindow(activate, reload))
                        {
                            Log("Desktop started. PID=" + Process.GetCurrentProcess().Id + "; AppID=" + AppId);
                            Application.Run(window);
                        }
                    }
                    finally { single.ReleaseMutex(); }
                }
            }
            catch (Exception exception)
            {
                // Any startup failure is logged and shown together with the log path.
                Log(exception.ToString());
                MessageBox.Show("无法启动松果找房：\r\n\r\n" + exception.Message + "\r\n\r\n日志：" + Path.Combine(Data, "desktop.log"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sends a GET to ServiceUrl + "api/health" with no proxy, 10 s timeouts and no redirects.
        /// The path is appended directly, so ServiceUrl must end with a slash. Network errors,
        /// error statuses that throw and bad JSON all return false.
        /// </summary>
        internal static bool ServiceHealthy()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServiceUrl + "api/health");
                request.Proxy = null;
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                request.AllowAutoRedirect = false;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    Dictionary<string, object> value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    // Static Equals avoids null dereferences and type-mismatch errors; the service
                    // counts as healthy only with status 200 and all three expected field values.
                    return response.StatusCode == HttpStatusCode.OK && value.ContainsKey("app") && Equals(value["app"], "building-workbench") && value.ContainsKey("private_access") && Equals(value["private_access"], true) && value.ContainsKey("status") && Equals(value["status"], "ok");
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The synchronous probe runs on the thread pool so the caller is not blocked. Cancellation
        /// is checked only before and after it. A missing URL or a failed probe throws
        /// InvalidOperationException with a message for the user.
        /// </summary>
        internal static async Task EnsureServiceAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(ServiceUrl)) throw new InvalidOperationException("尚未配置中央服务器地址，请点击“服务器设置”。");
            if (!await Task.Run(() => ServiceHealthy())) throw new InvalidOperationException("无法连接中央服务器：" + ServiceUrl + "\r\n请确认主机服务已启动、服务器地址和网络连接正确；跨网络访问还需要服务器开放可达的访问入口。");
            cancellation.ThrowIfCancellationRequested();
            Log("Central service is ready. " + ServiceUrl);
        }
    }
}

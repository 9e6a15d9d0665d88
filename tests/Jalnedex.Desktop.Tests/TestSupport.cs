using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// ClientSettings 是静态的：测试逐个运行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnedex.Desktop.Tests
{
    internal static class TestSupport
    {
        // 每个测试一个新的临时资料目录；Mono 下 LocalApplicationData 跟随 XDG_DATA_HOME。
        internal static string NewProfile(string clientIni)
        {
            string home = Path.Combine(Path.GetTempPath(), "jalnedex-test-" + Guid.NewGuid().ToString("N"));
            string profile = Path.Combine(home, "Jalnedex", "Client");
            Directory.CreateDirectory(profile);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Environment.SetEnvironmentVariable("JALNEDEX_CLIENT_PROFILE", null);
            if (clientIni != null) File.WriteAllText(Path.Combine(profile, "client.ini"), clientIni);
            ClientSettings.Initialize();
            return profile;
        }

        // Mono 的 WindowsFormsSynchronizationContext 把回调都送到第一个界面线程：所有界面测试共用一个 STA 线程。
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static TestSupport()
        {
            Thread ui = new Thread(delegate () { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        internal static Task OnUiThread(Action body)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            uiWork.Add(delegate
            {
                try { body(); done.SetResult(true); }
                catch (Exception error) { done.SetException(error); }
            });
            return done.Task;
        }

        internal static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control control in root.Controls)
            {
                if (control is T && (text == null || control.Text == text)) return (T)control;
                T inner = Find<T>(control, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }

    // 测试里的本机服务器：api/health 回答 Health（状态码 HealthStatus），其他地址回答 Page。
    internal sealed class TestServer : IDisposable
    {
        internal const string WorkbenchHealth = "{\"app\":\"building-workbench\",\"private_access\":true,\"status\":\"ok\"}";
        private readonly HttpListener listener = new HttpListener();
        internal readonly string Url;
        internal string Health = WorkbenchHealth;
        internal int HealthStatus = 200;
        private readonly string page;

        internal TestServer(string page, int port = 0)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            this.page = page;
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Answer, null); }
            catch (Exception) { return; }
            bool health = context.Request.Url.AbsolutePath == "/api/health";
            context.Response.StatusCode = health ? HealthStatus : 200;
            byte[] body = Encoding.UTF8.GetBytes(health ? Health : page);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Jalnedex.Desktop.Tests
{
    public class DesktopWindowTests
    {
        // 像 Program.Main 一样运行窗口：自己的 activate/reload 事件，Application.Run 在 STA 界面线程上。
        private sealed class RunningWindow : IDisposable
        {
            internal readonly EventWaitHandle Activate = new EventWaitHandle(false, EventResetMode.AutoReset);
            internal readonly EventWaitHandle Reload = new EventWaitHandle(false, EventResetMode.AutoReset);
            internal readonly string Profile;
            internal DesktopWindow Window;
            private readonly Task run;

            internal RunningWindow(string serverUrl)
            {
                Profile = TestSupport.NewProfile("[Client]\r\nServerUrl=" + serverUrl + "\r\n");
                ManualResetEvent shown = new ManualResetEvent(false);
                run = TestSupport.OnUiThread(delegate
                {
                    using (Window = new DesktopWindow(Activate, Reload))
                    {
                        Window.Shown += delegate { shown.Set(); };
                        Application.Run(Window);
                    }
                });
                Assert.True(shown.WaitOne(15000));
            }

            internal T Read<T>(Func<T> read) { return (T)Window.Invoke(read); }

            internal void WaitFor(Func<bool> condition)
            {
                DateTime deadline = DateTime.Now.AddSeconds(15);
                while (!Read(condition)) { Assert.True(DateTime.Now < deadline, "timed out"); Thread.Sleep(100); }
            }

            internal bool Logged(string text) { return File.ReadAllText(Path.Combine(Profile, "desktop.log")).Contains(text); }

            public void Dispose()
            {
                Window.Invoke(new Action(Window.Close));
                run.GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void OpensWorkbenchAndAllowsOnlyWebAddresses()
        {
            using (TestServer server = new TestServer("workbench"))
            using (RunningWindow running = new RunningWindow(server.Url))
            {
                running.WaitFor(() => running.Logged("Page loaded. " + server.Url));
                Assert.False(running.Read(() => TestSupport.Find<Panel>(running.Window, null).Visible));
                WebView2 web = running.Read(() => TestSupport.Find<WebView2>(running.Window, null));
                running.Window.Invoke(new Action(() => web.CoreWebView2.Navigate("file:///etc/hostname")));
                Thread.Sleep(500);
                Assert.Equal(server.Url, running.Read(() => web.CoreWebView2.Source));
            }
        }

        [Fact]
        public void FailureScreenRetriesOnceServerIsUp()
        {
            string url;
            using (TestServer probe = new TestServer("")) url = probe.Url;
            using (RunningWindow running = new RunningWindow(url))
            {
                running.WaitFor(() => TestSupport.Find<Button>(running.Window, "重试").Visible);
                Assert.Contains("无法连接中央服务器", running.Read(() => TestSupport.Find<Label>(running.Window, null).Text));
                Assert.True(running.Read(() => TestSupport.Find<Button>(running.Window, "服务器设置").Visible));
                using (new TestServer("workbench", new Uri(url).Port))
                {
                    running.Window.Invoke(new Action(() => TestSupport.Find<Button>(running.Window, "重试").PerformClick()));
                    running.WaitFor(() => running.Logged("Page loaded. " + url));
                }
            }
        }

        [Fact]
        public void ReloadAndActivateEventsReachTheWindow()
        {
            using (TestServer first = new TestServer("first"))
            using (TestServer second = new TestServer("second"))
            using (RunningWindow running = new RunningWindow(first.Url))
            {
                running.WaitFor(() => running.Logged("Page loaded. " + first.Url));
                File.WriteAllText(Path.Combine(running.Profile, "client.ini"), "[Client]\r\nServerUrl=" + second.Url + "\r\n");
                running.Reload.Set();
                running.WaitFor(() => running.Logged("Page loaded. " + second.Url));
                // Xvfb 没有窗口管理器，最小化不生效：用隐藏的窗口试激活。
                running.Window.Invoke(new Action(running.Window.Hide));
                Assert.False(running.Read(() => running.Window.Visible));
                running.Activate.Set();
                running.WaitFor(() => running.Window.Visible);
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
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

        internal static void RunSta(ThreadStart body)
        {
            Exception failure = null;
            Thread thread = new Thread(delegate () { try { body(); } catch (Exception error) { failure = error; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception("STA thread failed.", failure);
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
}

using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Jalnedex.Desktop.Tests
{
    public class ClientSettingsTests
    {
        [Fact]
        public void TryNormalizeUrlAcceptsOnlyPlainWebAddresses()
        {
            string normalized;
            Assert.True(ClientSettings.TryNormalizeUrl(" http://server:8080/wb ", out normalized));
            Assert.Equal("http://server:8080/wb/", normalized);
            Assert.True(ClientSettings.TryNormalizeUrl("https://server/", out normalized));
            Assert.Equal("https://server/", normalized);
            foreach (string bad in new[] { "", " ", "http://server/\r\nwb", "ftp://server/", "http://user:password@server/", "http://server/?a=1", "http://server/#top", "server/wb" })
                Assert.False(ClientSettings.TryNormalizeUrl(bad, out normalized), bad);
        }

        [Fact]
        public void ReloadReadsServerUrlOnlyFromClientSection()
        {
            TestSupport.NewProfile("; 注释\r\n[Other]\r\nServerUrl=http://other/\r\n[client]\r\n# ServerUrl=http://comment/\r\nserverurl = http://central:5080\r\n");
            Assert.Equal("http://central:5080/", ClientSettings.ServerUrl);
        }

        [Fact]
        public void FirstStartCopiesDefaultsIntoClientIni()
        {
            string defaults = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-defaults.ini");
            File.WriteAllText(defaults, "[Client]\r\nServerUrl=http://defaults:5080\r\n");
            try
            {
                string profile = TestSupport.NewProfile(null);
                Assert.Equal("http://defaults:5080/", ClientSettings.ServerUrl);
                Assert.Contains("ServerUrl=http://defaults:5080/", File.ReadAllText(Path.Combine(profile, "client.ini")));
            }
            finally { File.Delete(defaults); }
        }

        [Fact]
        public void ProfileOverrideMustBeWindowsAbsoluteOrUncPath()
        {
            TestSupport.NewProfile(null);
            foreach (string bad in new[] { "relative\\profile", "/tmp/profile" })
            {
                Environment.SetEnvironmentVariable("JALNEDEX_CLIENT_PROFILE", bad);
                Assert.Throws<InvalidOperationException>(() => ClientSettings.Initialize());
            }
        }

        [Fact]
        public void ConfigureDialogSavesTypedAddress()
        {
            string profile = TestSupport.NewProfile(null);
            bool saved = false;
            TestSupport.OnUiThread(delegate
            {
                Timer typist = new Timer { Interval = 100 };
                typist.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms)
                    {
                        typist.Stop();
                        TestSupport.Find<TextBox>(dialog, null).Text = "http://127.0.0.1:5080";
                        TestSupport.Find<Button>(dialog, "保存").PerformClick();
                        return;
                    }
                };
                typist.Start();
                saved = ClientSettings.Configure(null);
            }).GetAwaiter().GetResult();
            Assert.True(saved);
            Assert.Contains("ServerUrl=http://127.0.0.1:5080/", File.ReadAllText(Path.Combine(profile, "client.ini")));
        }
    }
}

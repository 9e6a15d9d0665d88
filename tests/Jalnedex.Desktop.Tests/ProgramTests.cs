using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Jalnedex.Desktop.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ServiceHealthyOnlyForWorkbenchAnsweringOk()
        {
            TestServer server = new TestServer("page");
            TestSupport.NewProfile("[Client]\r\nServerUrl=" + server.Url + "\r\n");
            Assert.True(Program.ServiceHealthy());
            foreach (string health in new[] {
                "{\"app\":\"other\",\"private_access\":true,\"status\":\"ok\"}",
                "{\"app\":\"building-workbench\",\"private_access\":false,\"status\":\"ok\"}",
                "{\"app\":\"building-workbench\",\"private_access\":true,\"status\":\"starting\"}" })
            {
                server.Health = health;
                Assert.False(Program.ServiceHealthy(), health);
            }
            server.Health = TestServer.WorkbenchHealth;
            server.HealthStatus = 202;
            Assert.False(Program.ServiceHealthy());
            server.Dispose();
            Assert.False(Program.ServiceHealthy());
        }

        [Fact]
        public async Task EnsureServiceAsyncNeedsAddressAndHealthyServer()
        {
            TestSupport.NewProfile(null);
            await Assert.ThrowsAsync<InvalidOperationException>(() => Program.EnsureServiceAsync(CancellationToken.None));
            using (TestServer server = new TestServer("page"))
            {
                string profile = TestSupport.NewProfile("[Client]\r\nServerUrl=" + server.Url + "\r\n");
                await Program.EnsureServiceAsync(CancellationToken.None);
                Assert.Contains("Central service is ready. " + server.Url, File.ReadAllText(Path.Combine(profile, "desktop.log")));
                server.Health = "{}";
                await Assert.ThrowsAsync<InvalidOperationException>(() => Program.EnsureServiceAsync(CancellationToken.None));
            }
        }
    }
}

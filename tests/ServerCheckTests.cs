using System.IO;
using System.Linq;
using IRockwellSetup;
using SetupHost;
using Xunit;

namespace CommonInstallPlugin.Tests
{
    public class ServerCheckTests
    {
        [Fact]
        public void InitializeKeepsTheCheckersReportWithLocalizedStatus()
        {
            Host host = new Host();
            string output = HostRun.Stages(host, "srvA|1\nsrvB|2\nsrvC|7\n\n", "Initialize");

            Assert.Contains("stage Initialize returned True", output);
            Assert.Contains("output: [srvA|1][srvB|2][srvC|7]", output);
            var servers = FTAServerManager.GetServerList();
            Assert.Equal(new[] { "srvA", "srvB", "srvC" }, servers.Select(s => s.ServerName));
            // Both resource strings are first shown to be non-empty, so the equality below cannot
            // pass merely because two empty statuses match empty strings.
            Assert.False(string.IsNullOrEmpty(Resources.Resources.IDS_FTA_SERVER_NEED_UPDATING));
            Assert.False(string.IsNullOrEmpty(Resources.Resources.IDS_FTA_SERVER_UNRESPONSIVE));
            Assert.Equal(new[] { Resources.Resources.IDS_FTA_SERVER_NEED_UPDATING,
                Resources.Resources.IDS_FTA_SERVER_UNRESPONSIVE, "7" }, servers.Select(s => s.Status));
        }

        [Theory]
        [InlineData("record")]
        [InlineData("playback")]
        [InlineData("basic")]
        public void InitializeRunsNoCheckerUnlessFullyInteractive(string mode)
        {
            Host host = new Host();
            host.Callback.RecordMode = mode == "record";
            host.Callback.PlaybackMode = mode == "playback";
            if (mode == "basic")
            {
                host.Callback.UIMode = InstallUIMode.Basic;
            }

            // Matching just "Check" also catches the "Can not find CheckActivationServers.exe"
            // message that the failing test below looks for.
            string output = HostRun.Stages(host, "srvA|1\n\n", "Initialize");

            Assert.Contains("stage Initialize returned True", output);
            Assert.DoesNotContain("Check", output);
        }

        [Fact]
        public void InitializeFailsWithoutTheChecker()
        {
            Host host = new Host();
            string empty = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(empty);
            string output;
            try
            {
                output = HostRun.StagesIn(empty, host, "srvA|1\n\n", "Initialize");
            }
            finally
            {
                Directory.Delete(empty);
            }

            Assert.Contains("Can not find CheckActivationServers.exe", output);
            Assert.Contains("stage Initialize returned False", output);
        }

        [Fact]
        public void PreConfigureFeaturesAddsNoPageForAnEmptyReport()
        {
            Host host = new Host();
            // A lone newline gives the checker an empty report, so Initialize keeps no servers for
            // PreConfigureFeatures to show.
            string output = HostRun.Stages(host, "\n", "Initialize", "PreConfigureFeatures");

            Assert.Contains("stage PreConfigureFeatures returned True", output);
            Assert.Empty(host.Product.Pages);
        }
    }
}

using System.Diagnostics;
using System.IO;
using SetupHost;
using Xunit;

namespace CommonInstallPlugin.Tests
{
    public class ServiceStopTests
    {
        /// <summary>
        /// Starts a copy of a small system program under the given name.
        /// </summary>
        static Process StartAs(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.Copy("/bin/sleep", path);
            return Process.Start(path, "60");
        }

        [Fact]
        public void PreInstallEndsTheServiceProcessesStopsTheServiceAndClearsTheReport()
        {
            Host host = new Host();
            HostRun.Stages(host, "srvA|1\n\n", "Initialize");
            Assert.Equal("[srvA|1]", FTAServerManager.GetServerNames());
            Process lmgrd = StartAs("lmgrd");

            string output = HostRun.Stages(host, "", "PreInstall");

            // WaitForExit returns false after 5 seconds if the lmgrd copy is still running, which
            // would fail the test.
            Assert.True(lmgrd.WaitForExit(5000));
            Assert.Contains("sc.exe return code: 0", output);
            Assert.Contains("stage PreInstall returned True", output);
            Assert.Equal("", FTAServerManager.GetServerNames());
        }

        [Fact]
        public void SendWMCloseIsTrueOnlyWhenAMatchingProcessExists()
        {
            Process notifier = StartAs("ActivationNotifier");
            try
            {
                Assert.True(ProcessTermination.SendWMClose("ActivationNotifier"));
            }
            finally
            {
                if (!notifier.HasExited)
                {
                    notifier.Kill();
                }
            }
            notifier.WaitForExit();
            // Once the copy has exited, no process by that name remains, so SendWMClose is
            // expected to return false.
            Assert.False(ProcessTermination.SendWMClose("ActivationNotifier"));
        }
    }
}

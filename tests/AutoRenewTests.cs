/*
 * Checks, through the Host from stubs/SetupHost, that PostInstall stores AutoRenewalsEnabled as
 * DWORD 0 in the 32-bit view of HKEY_LOCAL_MACHINE. That happens only when a stage has been given
 * DisableAutoRenew exactly "true" and the host's revision matches the installed version in the
 * file named by MSI_PRODUCTS. The second test runs SetupHost.exe under mono in a process of its
 * own, so a crash or hang in PostInstall fails only that test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SetupHost;
using Xunit;

namespace CommonInstallPlugin.Tests
{
    public class AutoRenewTests
    {
        const string ProductCode = "{11111111-2222-3333-4444-555555555555}";

        /// <summary>
        /// Each call builds a new Host, so only state kept outside Host carries from one call to
        /// the next. A null argument leaves DisableAutoRenew out of the parameters, and
        /// GetPluginParameter then returns false for it.
        /// </summary>
        static string PostInstall(int minorRevision, string disableAutoRenew = null)
        {
            Host host = new Host();
            host.Product.ProductCode = ProductCode;
            host.Product.MajorRevision = 4;
            host.Product.MinorRevision = minorRevision;
            if (disableAutoRenew != null)
            {
                host.Product.Parameters["DisableAutoRenew"] = disableAutoRenew;
            }
            return HostRun.Stages(host, "", "PostInstall");
        }

        [Fact]
        public void PostInstallTurnsAutoRenewalOffOnlyOnceTrueIsSeenAndOnlyForTheInstalledVersion()
        {
            string products = Path.GetTempFileName();
            // The products file lists this product code with installed version 4.01.00. The tests
            // expect revision 4.1 to match that version and 4.2 not to.
            File.WriteAllText(products, ProductCode + " 4.01.00\n");
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", products);

            // "True" is not "true": the job stays off.
            Assert.DoesNotContain("write", PostInstall(1, "True"));

            // Once a stage has seen "true", a later PostInstall writes for the matching version.
            string output = PostInstall(1, "true") + PostInstall(1);
            // The lazy group captures the subkey path between "HKEY_LOCAL_MACHINE\" and "
            // successfully", and the test reopens that path below in the 32-bit registry view.
            Match written = Regex.Match(output, @"Create HKEY_LOCAL_MACHINE\\(.+?) successfully");
            Assert.True(written.Success, output);
            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using (RegistryKey key = baseKey.OpenSubKey(written.Groups[1].Value, true))
            {
                Assert.Equal(0, key.GetValue("AutoRenewalsEnabled"));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("AutoRenewalsEnabled"));
                // Deleting only the value, and keeping the key, lets the 4.2 run below reopen the
                // same key and show that nothing new was written.
                key.DeleteValue("AutoRenewalsEnabled");
            }

            // 4.2 is not the installed 4.01.00: nothing is written.
            PostInstall(2);
            using (RegistryKey key = baseKey.OpenSubKey(written.Groups[1].Value))
            {
                Assert.Null(key.GetValue("AutoRenewalsEnabled"));
            }
            File.Delete(products);
        }

        [Fact]
        public void PostInstallSurvivesAnInstalledVersionStringLongerThan16Characters()
        {
            string products = Path.GetTempFileName();
            // "4.02." followed by 55 zeros makes a version string of 60 characters, well over 16.
            File.WriteAllText(products, ProductCode + " 4.02." + new string('0', 55) + "\n");
            // A buffer overrun aborts or hangs the process, so the host runs in its own.
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "SetupHost.exe DisableAutoRenew=true --product=" + ProductCode + " --revision=4.1 PostInstall");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MSI_PRODUCTS"] = products;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (Process host = Process.Start(start))
            {
                // The wait lasts 30 seconds. If the host is killed at that point, its output lacks
                // the "returned True" line and the assertion fails.
                if (!host.WaitForExit(30000))
                {
                    host.Kill();
                }
                Assert.Contains("stage PostInstall returned True", host.StandardOutput.ReadToEnd());
            }
            File.Delete(products);
        }
    }
}

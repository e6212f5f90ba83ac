// Stand-in for the setup host that loads the plug-in; the real host can't be had here. It plays
// the host's part and no more: one Plugin, and for each stage named on the command line a call of
// PerformRockwellSetupAction with its own stage, callback and product objects. It prints every log
// line, each stage's result or exception, and each page handed to AddPluginPage.
using System;
using System.Collections.Generic;
using CommonInstallPlugin;
using IRockwellSetup;

namespace SetupHost
{
    public class HostStage : IRockwellSetupStage
    {
        public static readonly string[] Names =
            { "Initialize", "PreConfigureFeatures", "PreInstall", "PreRepair", "PreUninstall", "PostInstall" };

        private readonly string name;

        public HostStage(string name)
        {
            this.name = name;
        }

        public bool IsStage_Initialize() { return name == "Initialize"; }
        public bool IsStage_PreConfigureFeatures() { return name == "PreConfigureFeatures"; }
        public bool IsStage_PreInstall() { return name == "PreInstall"; }
        public bool IsStage_PreRepair() { return name == "PreRepair"; }
        public bool IsStage_PreUninstall() { return name == "PreUninstall"; }
        public bool IsStage_PostInstall() { return name == "PostInstall"; }
    }

    public class HostCallback : IRockwellSetupCallback
    {
        public InstallUIMode UIMode = InstallUIMode.FullInteraction;
        public bool RecordMode;
        public bool PlaybackMode;

        public InstallUIMode GetInstallUIMode() { return UIMode; }
        public bool IsRecordMode() { return RecordMode; }
        public bool IsPlaybackMode() { return PlaybackMode; }

        public void WriteToLog(string message, params object[] args)
        {
            Console.WriteLine("log: " + message + string.Concat(args));
        }
    }

    public class HostProduct : IRockwellSetupProduct
    {
        public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();
        public readonly List<IInstallPage> Pages = new List<IInstallPage>();
        public string ProductCode = string.Empty;
        public int MajorRevision;
        public int MinorRevision;

        public bool GetPluginParameter(string name, UnattendedParamType type, ref string value, bool optional)
        {
            string found;
            if (!Parameters.TryGetValue(name, out found))
            {
                return false;
            }
            value = found;
            return true;
        }

        public string GetProductCode() { return ProductCode; }
        public int GetMajorRevision() { return MajorRevision; }
        public int GetMinorRevision() { return MinorRevision; }

        public void AddPluginPage(IInstallPage page)
        {
            Pages.Add(page);
            Console.WriteLine("page added: " + page.GetType().FullName + ", ShouldSkip() = " + page.ShouldSkip());
        }
    }

    public class Host
    {
        public readonly Plugin Plugin = new Plugin();
        public readonly HostCallback Callback = new HostCallback();
        public readonly HostProduct Product = new HostProduct();

        /// <summary>
        /// Runs one stage as the setup host does and prints its result, or the exception it threw.
        /// </summary>
        public void RunStage(string name)
        {
            Console.WriteLine("stage " + name);
            try
            {
                bool result = Plugin.PerformRockwellSetupAction(new HostStage(name), Callback, Product);
                Console.WriteLine("stage " + name + " returned " + result);
            }
            catch (Exception ex)
            {
                Console.WriteLine("stage " + name + " threw " + ex);
            }
        }
    }

    static class Program
    {
        static readonly string Usage =
            "usage: SetupHost.exe [NAME=VALUE]... [--product=CODE] [--revision=MAJOR.MINOR]\n" +
            "                     [--ui=Basic] [--record] [--playback] STAGE...\n" +
            "stages: " + string.Join(" ", HostStage.Names);

        static int Main(string[] args)
        {
            Host host = new Host();
            List<string> stages = new List<string>();
            foreach (string arg in args)
            {
                if (arg == "--record")
                    host.Callback.RecordMode = true;
                else if (arg == "--playback")
                    host.Callback.PlaybackMode = true;
                else if (arg.StartsWith("--ui="))
                    host.Callback.UIMode = (InstallUIMode)Enum.Parse(typeof(InstallUIMode), arg.Substring(5));
                else if (arg.StartsWith("--product="))
                    host.Product.ProductCode = arg.Substring(10);
                else if (arg.StartsWith("--revision="))
                {
                    string[] parts = arg.Substring(11).Split('.');
                    host.Product.MajorRevision = int.Parse(parts[0]);
                    host.Product.MinorRevision = int.Parse(parts[1]);
                }
                else if (!arg.StartsWith("-") && arg.Contains("="))
                    host.Product.Parameters[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
                else if (Array.IndexOf(HostStage.Names, arg) >= 0)
                    stages.Add(arg);
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            if (stages.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            foreach (string stage in stages)
            {
                host.RunStage(stage);
            }
            return 0;
        }
    }
}

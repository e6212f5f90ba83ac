using System;
using System.IO;
using SetupHost;
using Xunit;

// The plug-in keeps its state in statics and reads the console: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommonInstallPlugin.Tests
{
    static class HostRun
    {
        /// <summary>
        /// Runs the stages with the given console input in the test's output folder, where the
        /// build puts the stand-ins, and returns what the host printed.
        /// </summary>
        public static string Stages(Host host, string input, params string[] stages)
        {
            return StagesIn(AppDomain.CurrentDomain.BaseDirectory, host, input, stages);
        }

        public static string StagesIn(string directory, Host host, string input, params string[] stages)
        {
            Environment.CurrentDirectory = directory;
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                foreach (string stage in stages)
                {
                    host.RunStage(stage);
                }
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }
    }
}

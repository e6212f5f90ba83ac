// Stand-in for the Windows service control tool sc.exe, which the plug-in runs to stop the
// activation service; there is no Windows service manager here. "stop NAME" says that it stops
// NAME and exits 0; anything else prints the usage and exits 1.
using System;

namespace sc
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "stop")
            {
                Console.WriteLine("Stopping service " + args[1]);
                return 0;
            }
            Console.WriteLine("usage: sc.exe stop NAME");
            return 1;
        }
    }
}

// Stand-in for the activation server checker that the plug-in runs at the Initialize stage; the
// real checker can't be had here. It reads lines "name|status" from its standard input until an
// empty line or end of input and prints each one: that output is the report the plug-in keeps.
using System;

namespace CheckActivationServers
{
    static class Program
    {
        static void Main()
        {
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                Console.WriteLine(line);
            }
        }
    }
}

// Stand-in for SharePoint's stsadm.exe (a host program that cannot be had here): it deploys nothing.
// It prints the operation it was given and appends its arguments as one line to stsadm.log beside
// itself, so that a run of the installer can be checked.
using System;
using System.IO;

namespace Stubs
{
    class stsadm
    {
        static void Main(string[] args)
        {
            int iOp = Array.IndexOf(args, "-o");
            Console.WriteLine("stsadm stand-in: " + (iOp >= 0 && iOp < args.Length - 1 ? args[iOp + 1] : "(no operation)"));
            // Started by a path with backslashes, Mono keeps them in the assembly's location.
            string sLog = Path.Combine(Path.GetDirectoryName(typeof(stsadm).Assembly.Location.Replace('\\', '/')), "stsadm.log");
            File.AppendAllText(sLog, string.Join(" ", args) + Environment.NewLine);
        }
    }
}

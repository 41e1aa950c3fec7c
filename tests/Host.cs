/*
 * Helpers shared by all the test classes, which run built programs as child processes. FindRepo
 * locates the repository root once, NewDir gives each caller a fresh temporary folder, and Run
 * starts a program, waits for it to end and returns its exit code with everything it wrote.
 * sMarker is the machine-wide trial marker path that installer and web tests delete or check.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The trial marker (/syssiop.tsp under MONO_IOMAP) is one file for the whole machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Host
    {
        public static readonly string sRepo = FindRepo();
        public const string sMarker = "/syssiop.tsp";

        static string FindRepo()
        {
            string sDir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one parent folder at a time from the test binaries until the folder holding
            // the solution file is reached.
            while (!File.Exists(Path.Combine(sDir, "ScanAddOn.slnx")))
                sDir = Path.GetDirectoryName(sDir.TrimEnd('/'));
            return sDir;
        }

        public static string NewDir()
        {
            string sDir = Path.Combine(Path.GetTempPath(), "scan-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        // Runs a program to its end; env holds NAME=VALUE pairs.
        public static int Run(string sFile, string sArgs, string sCwd, out string sOutput, params string[] env)
        {
            ProcessStartInfo psi = new ProcessStartInfo(sFile, sArgs);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = sCwd;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            foreach (string sPair in env)
                psi.EnvironmentVariables[sPair.Substring(0, sPair.IndexOf('='))] = sPair.Substring(sPair.IndexOf('=') + 1);
            using (Process p = Process.Start(psi))
            {
                string sErr = null;
                // Standard error is read on events while standard output is read to its end, so
                // neither pipe can fill and stall the child. Error text is appended after all
                // output, not interleaved.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) sErr += e.Data + "\n"; };
                p.BeginErrorReadLine();
                sOutput = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                sOutput += sErr;
                return p.ExitCode;
            }
        }
    }
}

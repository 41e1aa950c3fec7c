using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // Runs ScanInstaller.exe as users run it, against the stand-in server root and registry.
    public class InstallerTests
    {
        readonly string sDir = Host.NewDir();
        readonly string sRoot, sLayouts;

        public InstallerTests()
        {
            sRoot = sDir + "/wss";
            sLayouts = sRoot + "/template/layouts/";
            Setup(sDir);
            // A layouts folder whose name is not a language number, which the install test expects
            // to be left untouched.
            Directory.CreateDirectory(sLayouts + "xx");
            File.WriteAllText(sLayouts + "xx/init.js", "// not a language folder\n");
            // Each test starts with no trial marker, so the marker test sees a first install.
            File.Delete(Host.sMarker);
        }

        // The stand-in server root in sDir/wss, its registry key, and a working folder with c:.
        internal static void Setup(string sDir)
        {
            // The installer's log lands in work/c: under path mapping, as the registry test reads
            // it there.
            Directory.CreateDirectory(sDir + "/work/c:");
            string sOut;
            Assert.Equal(0, Host.Run("bash", Host.sRepo + "/stubs/wss-setup " + sDir + "/wss", sDir, out sOut,
                "MONO_REGISTRY_PATH=" + sDir + "/registry"));
        }

        internal static int Installer(string sDir, string sArgs, out string sOutput, string sRegistry = null)
        {
            // MONO_IOMAP=all is always set; sRegistry, when given, replaces the registry setting,
            // so one test can point at a folder with no server key.
            return Host.Run("mono", Host.sRepo + "/ScanInstaller/bin/Debug/net48/ScanInstaller.exe " + sArgs,
                sDir + "/work", out sOutput, "MONO_IOMAP=all", sRegistry ?? "MONO_REGISTRY_PATH=" + sDir + "/registry");
        }

        string[] StsAdmCalls() { return File.ReadAllLines(sRoot + "/bin/stsadm.log"); }
        /// <summary>
        /// Counts the start lines of inserted blocks; 1 after an install, 0 for a file the
        /// installer must leave alone.
        /// </summary>
        int Blocks(string sFile) { return Regex.Matches(File.ReadAllText(sFile), "//LorlevoScanner Start").Count; }

        [Fact]
        public void InstallDeploysAndAddsTheBlockOnce()
        {
            string sOriginal = File.ReadAllText(sLayouts + "1033/init.js"), sOut;
            Assert.Equal(0, Installer(sDir, "install", out sOut));
            // The three stsadm calls must come in exactly this order with these arguments.
            Assert.Equal(new[] {
                "-o addsolution -filename LorlevoScanPackage.wsp",
                "-o deploysolution -immediate -allowgacdeployment -allcontenturls -name LorlevoScanPackage.wsp",
                "-o execadmsvcjobs" }, StsAdmCalls());
            Assert.Equal(1, Blocks(sLayouts + "1033/init.js"));
            Assert.Contains("SRC='/_layouts/lorlevo_scan/scan.js'", File.ReadAllText(sLayouts + "1033/init.js"));
            Assert.Equal(sOriginal, File.ReadAllText(sLayouts + "1033/init.js.original"));
            Assert.Equal(0, Blocks(sLayouts + "xx/init.js"));
            Assert.False(File.Exists(sLayouts + "xx/init.js.original"));

            // A second install must not add a second block.
            Assert.Equal(0, Installer(sDir, "install", out sOut));
            Assert.Equal(1, Blocks(sLayouts + "1033/init.js"));
        }

        [Fact]
        public void UninstallRetractsAndRemovesTheBlock()
        {
            string sOriginal = File.ReadAllText(sLayouts + "1033/init.js"), sOut;
            Installer(sDir, "install", out sOut);
            Assert.Equal(0, Installer(sDir, "uninstall", out sOut));
            Assert.Equal(new[] {
                "-o retractsolution -name LorlevoScanPackage.wsp -immediate -allcontenturls",
                "-o execadmsvcjobs",
                "-o deletesolution -name LorlevoScanPackage.wsp -override" }, new System.ArraySegment<string>(StsAdmCalls(), 3, 3));
            string sInit = File.ReadAllText(sLayouts + "1033/init.js");
            Assert.DoesNotContain("LorlevoScanner", sInit);
            // The original text must still lead the file once the block is gone.
            Assert.StartsWith(sOriginal, sInit);
            // The .wbs file holds init.js as it was before the uninstall, still with its one
            // block.
            Assert.Equal(1, Blocks(sLayouts + "1033/init.js.wbs"));
        }

        [Fact]
        public void WithoutTheServerInTheRegistryTheRunStops()
        {
            string sOut;
            // A registry folder with no server key: the run must fail, print the hint and log the
            // reason, and call stsadm never.
            Assert.NotEqual(0, Installer(sDir, "install", out sOut, "MONO_REGISTRY_PATH=" + sDir + "/empty"));
            Assert.Contains("Probably you are trying to run this setup on machine without SPS/WSS installed", sOut);
            Assert.Contains("Can't read wss location from registry", File.ReadAllText(sDir + "/work/c:/LorlevoScanInstaller.log"));
            Assert.False(File.Exists(sRoot + "/bin/stsadm.log"));
        }

        [Fact]
        public void TheTrialMarkerIsWrittenOnceOnly()
        {
            string sOut;
            Installer(sDir, "install", out sOut);
            Assert.Equal("AQH12I65Y", File.ReadAllText(Host.sMarker).Trim());
            File.WriteAllText(Host.sMarker, "made earlier");
            // A marker that already exists is kept as it is.
            Installer(sDir, "install", out sOut);
            Assert.Equal("made earlier", File.ReadAllText(Host.sMarker));
        }
    }
}

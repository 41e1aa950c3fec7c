using System;
using System.IO;
using SybeVik;
using Xunit;

namespace Tests
{
    public class ScannerTests
    {
        readonly string sDir = Host.NewDir();

        [Fact]
        public void TheScanFolderUnderThePathIsMadeEmpty()
        {
            Directory.CreateDirectory(sDir + "/LorlevoScan/older");
            File.WriteAllText(sDir + "/LorlevoScan/1.tif", "an earlier scan");
            // Building and disposing the form is enough; the LorlevoScan folder must end with no
            // files and no subfolders.
            using (new frmMain(sDir, true))
            {
            }
            Assert.Empty(Directory.GetFileSystemEntries(sDir + "/LorlevoScan"));
            // An empty path and a missing path must each throw ApplicationException with exactly
            // these messages.
            Assert.Equal("Destionation path doesn't defined!", Assert.Throws<ApplicationException>(() => new frmMain("", false)).Message);
            Assert.Equal("Destionation path doesn't exist", Assert.Throws<ApplicationException>(() => new frmMain(sDir + "/none", false)).Message);
        }

        [Fact]
        public void TheProgramScansOnlyIntoAPathThatExists()
        {
            string sExe = Host.sRepo + "/SybeVik/bin/Debug/net48/SybeVik.exe", sOut;
            // -m with no -path and -s with a missing path must each end with a nonzero exit code
            // and print the message.
            Assert.NotEqual(0, Host.Run("mono", sExe + " -m", sDir, out sOut));
            Assert.Contains("Destionation path doesn't defined!", sOut);
            Assert.NotEqual(0, Host.Run("mono", sExe + " -s -path " + sDir + "/none", sDir, out sOut));
            Assert.Contains("Destionation path doesn't exist", sOut);
        }

        [Fact]
        public void OnlyFilesOfTheScanFolderAreRead()
        {
            // The InternetCache folder is "" under Mono, so the scan folder is LorlevoScan in the working folder.
            string sCwd = Environment.CurrentDirectory;
            Directory.CreateDirectory(sDir + "/LorlevoScan");
            Directory.CreateDirectory(sDir + "/LorlevoScan2");
            // Five bytes, whose Base64 form is the eight characters checked below, the last one
            // padding.
            File.WriteAllBytes(sDir + "/LorlevoScan/1.tif", new byte[] { 0x49, 0x49, 0x2A, 0x00, 0xFF });
            File.WriteAllText(sDir + "/LorlevoScan2/1.tif", "a sibling");
            File.WriteAllText(sDir + "/secret.txt", "outside");
            // The scan folder is found from the working folder, so the test moves into sDir and
            // restores the old folder in finally.
            Environment.CurrentDirectory = sDir;
            try
            {
                LorlevoTwainCom scanner = new LorlevoTwainCom();
                Assert.Equal("SUkqAP8=", scanner.ReadFileToBase64String(sDir + "/LorlevoScan/1.tif"));
                // A path that starts inside the scan folder but climbs out with .. must be
                // refused.
                Assert.Throws<UnauthorizedAccessException>(() => scanner.ReadFileToBase64String(sDir + "/LorlevoScan/../secret.txt"));
                // A sibling folder whose name starts with the scan folder's name must be refused
                // as well.
                Assert.Throws<UnauthorizedAccessException>(() => scanner.ReadFileToBase64String(sDir + "/LorlevoScan2/1.tif"));
            }
            finally
            {
                Environment.CurrentDirectory = sCwd;
            }
        }
    }
}

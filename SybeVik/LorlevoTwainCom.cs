/*
 * Runs a blocking TWAIN scan into a LorlevoScan folder under the Internet cache and returns the
 * saved file paths joined by "|", such as "A.tif|B.tif". ReadFileToBase64String then returns one
 * of those files as Base64 and refuses any path that resolves outside that folder.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace SybeVik
{
    public class LorlevoTwainCom
    {
        public string GetScanData(string isMulti)
        {
            string directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            try
            {
                // Blocks until the scan ends. frmMain adds LorlevoScan to this folder and empties
                // it first, so the path rebuilt below names the same folder.
                Scan(directoryPath, isMulti == "true");

                directoryPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), "LorlevoScan");

                if (Directory.Exists(directoryPath))
                {
                    string[] files = Directory.GetFiles(directoryPath);
                    return string.Join(@"|", files);
                }
            }
            catch
            {
            }

            // Any exception and a missing folder both give an empty string.
            return "";
        }

        public string ReadFileToBase64String(string file)
        {
            // The trailing separator keeps a sibling folder such as "LorlevoScan2" from passing
            // the prefix test.
            string scanDir = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), "LorlevoScan"));
            if (!scanDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                scanDir += Path.DirectorySeparatorChar;
            }

            // GetFullPath resolves segments such as ".." before the prefix test, so a path that
            // climbs out of the scan folder is rejected.
            string fullPath = Path.GetFullPath(file);
            if (!fullPath.StartsWith(scanDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The file is not in the scan folder.");
            }

            FileStream fs = System.IO.File.OpenRead(fullPath);
            long length = fs.Length;
            byte[] filebytes = new byte[length];
            fs.Read(filebytes, 0, Convert.ToInt32(length));
            fs.Close();
            return Convert.ToBase64String(filebytes);
        }

        private int Scan(string dir, bool multiPage)
        {
            frmMain scanForm = new frmMain(dir, multiPage);
            scanForm.RunTwain();
            return 0;
        }

    }
}

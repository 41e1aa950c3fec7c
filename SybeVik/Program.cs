using System;

namespace SybeVik
{
    static class Program
    {
        // frmMain() reads -m, -s and -path <dir> from the command line and scans.
        [STAThread]
        static void Main()
        {
            new frmMain();
        }
    }
}

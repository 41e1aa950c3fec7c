/*
 * Installs or removes a SharePoint solution package by running stsadm.exe, then adds or strips a
 * marked script block in the init.js files under the layouts folder. Main builds one instance and
 * calls Exec, which opens a log file, reads the action from the command line and finds the WSS
 * root in the registry. It then runs a fixed sequence of stsadm commands, waiting for each to
 * finish. Exec, ExecuteCommand and the init.js helpers all share the sw log writer field; it must
 * exist before anything calls WriteToLog, and Exec closes it at the end.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;

namespace ScanInstaller
{
    class clsInstaller
    {
        /// <summary>
        /// Log writer shared by every method through WriteToLog; it is opened in Exec and closed in
        /// Exec's finally block.
        /// </summary>
        private StreamWriter sw;

        static void Main(string[] args)
        {
            clsInstaller w = new clsInstaller();
            w.Exec();
        }

        //
        // Runs an external program and optionally waits for it to exit
        //
        private void ExecuteCommand(string sCommand,string sArgs,bool waitForExit)
        {
            WriteToLog("ExecuteCommand: " + sCommand + "; " + sArgs);

            Process commandProcess = new Process();
            commandProcess.StartInfo.FileName = sCommand;
            commandProcess.StartInfo.Arguments = sArgs;
            commandProcess.Start();
            if (waitForExit)
                commandProcess.WaitForExit();
        }

        private string sAction;
        private void Exec()
        {
            //
            // Create Log
            //
            try
            {
                // The second argument false overwrites any earlier log, so each run starts a fresh
                // file. This must come before SetArguments, because SetArguments already writes to
                // the log.
                sw = new StreamWriter(@"c:\LorlevoScanInstaller.log", false);
            }
            catch
            {
                throw new ArgumentException(@"Log file 'c:\LorlevoScanInstaller.log'can't be created");
            }



            try
            {
                SetArguments();

                //
                // Check that WSS is installed and locate it
                //
                string sWssRoot;
                try
                {
                    // If the key is absent, OpenSubKey returns null and the chained GetValue call
                    // throws, which the catch turns into the message below. The trailing backslash
                    // lets later paths be built by plain concatenation.
                    sWssRoot = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0").GetValue("Location").ToString();
                    if (!sWssRoot.EndsWith("\\"))
                        sWssRoot = sWssRoot + @"\";
                }
                catch
                {
                    WriteToLog("Can't read wss location from registry");
                    throw new ApplicationException("Probably you are trying to run this setup on machine without SPS/WSS installed");
                }
                WriteToLog("WSSRoot " + sWssRoot);

                // Process takes the path as the file name to start; a file name with spaces needs
                // no quotes there.
                string sStsAdmLocation = sWssRoot + @"bin\stsadm.exe";
                WriteToLog("StsAdd " + sStsAdmLocation);

                // Location of Setup.exe
                string sCurrentLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Keeps the folder with its trailing backslash, so "C:\setup\Setup.exe" becomes
                // "C:\setup\", where the .wsp package is expected to sit.
                sCurrentLocation = sCurrentLocation.Substring(0, sCurrentLocation.LastIndexOf(@"\") + 1);
                WriteToLog("CurrentLocation " + sCurrentLocation);

                string sLayouts = sWssRoot + @"template\layouts\";
                WriteToLog("Layouts " + sLayouts);

                string sArgs; //for stsadm
                // Any value other than "INSTALL", including null when no recognised argument was
                // given, takes the uninstall branch.
                if (sAction == "INSTALL")
                {
                    //
                    // INSTALL
                    //
                    //
                    // Add Solution
                    //
                    sArgs = "-o addsolution -filename \"" + sCurrentLocation + @"LorlevoScanPackage.wsp" + "\"";
                    // The commands run in order (add, deploy, then execute the admin jobs), and
                    // each one waits for exit so the next sees the result of the one before.
                    ExecuteCommand(sStsAdmLocation, sArgs,true);

                    //
                    // Deploy Solution
                    //
                    sArgs = "-o deploysolution -immediate -allowgacdeployment -allcontenturls -name \"LorlevoScanPackage.wsp\"";
                    ExecuteCommand(sStsAdmLocation, sArgs,true);

                    //
                    // Execute admin service jobs
                    //
                    sArgs = "-o execadmsvcjobs";
                    ExecuteCommand(sStsAdmLocation, sArgs,true);

                    string cLic = System.Environment.SystemDirectory + @"\syssiop.tsp"; 
                    // Writes a fixed one-line file into the system directory, but only if no file
                    // is there already, so an existing file is left untouched.
                    if (!File.Exists(cLic))
                    {
                        StreamWriter swl = new StreamWriter(cLic, false);
                        swl.WriteLine("AQH12I65Y");
                        swl.Flush();
                        swl.Close();
                    }
                
                }
                else
                {
                    //
                    // UNINSTALL
                    //
                    //
                    // RETRACT solution
                    //
                    sArgs = "-o retractsolution -name LorlevoScanPackage.wsp -immediate -allcontenturls";
                    ExecuteCommand(sStsAdmLocation, sArgs, true);

                    //
                    // Execute admin service jobs
                    sArgs = "-o execadmsvcjobs";
                    ExecuteCommand(sStsAdmLocation, sArgs, true);

                    //
                    // Delete solution
                    //
                    sArgs = "-o deletesolution -name LorlevoScanPackage.wsp -override";
                    ExecuteCommand(sStsAdmLocation, sArgs, true);
                }

                //
                // INIT.JS
                //
                string[] dirs = Directory.GetDirectories(sLayouts, "1*");
                // Only folders under layouts whose names start with "1" are searched, and a folder
                // with no init.js is skipped.
                foreach (string dir in dirs)
                {
                    string sInit = dir + @"\init.js";
                    if (File.Exists(sInit))
                    {
                        if (sAction == "INSTALL")
                            WriteInitJS(sInit);
                        else
                            ClearInitJS(sInit);
                    }
                }


            }
            finally
            {
                // Because log creation happens before this try, sw is never null here, and the log
                // is closed even when a step throws.
                WriteToLog("End");
                sw.Flush();
                sw.Close();
            }

        }

        /// <summary>
        /// Reads the whole file and deletes the text from the start marker through the end marker.
        /// It saves a .wbs backup first and returns without writing anything when no start marker
        /// is present.
        /// </summary>
        private void ClearInitJS(string sInit)
        {
            WriteToLog("Start Clear " + sInit);

            StreamReader sr = new StreamReader(sInit);
            string sInfo = sr.ReadToEnd();
            int startpos = sInfo.IndexOf("//LorlevoScanner Start");
            int endpos = sInfo.IndexOf("//LorlevoScanner End");

            sr.Close();

            if (startpos < 0)
            {
                WriteToLog("Changes not found"); 
                return;
            }

            WriteToLog("Changes found");

            WriteToLog("Creating back-up");
            File.Copy(sInit, sInit + ".wbs", true);
            WriteToLog("Back-up created");

            // The end marker is 20 characters long, so +21 also removes the one character after
            // it. For example, start 100 and end 300 removes 221 characters, positions 100 to 320.
            sInfo = sInfo.Remove(startpos, endpos + 21 - startpos);
            
            // This local writer hides the log field inside this method. WriteToLog still writes to
            // the field.
            StreamWriter sw = new StreamWriter(sInit, false);
            sw.Write(sInfo);
            
            sw.Flush();
            sw.Close();

            WriteToLog("Clear completed");
        }

        /// <summary>
        /// Appends the marked script block unless the start marker is already found. It keeps a
        /// copy of the untouched file as .original before appending.
        /// </summary>
        private void WriteInitJS(string sInit)
        {
            WriteToLog("WriteInitJS Start " + sInit);

            StreamReader sr = new StreamReader(sInit);
            string sInfo = sr.ReadToEnd();
            sr.Close();

            // The found block is left untouched, so running the install twice adds it only once.
            if (sInfo.IndexOf("//LorlevoScanner Start") > 0)
            {
                WriteToLog("Changes already exist");
                return;
            }
            sInfo = null;

            WriteToLog("Modifying");
            WriteToLog("Creating back-up");
            File.Copy(sInit,sInit+".original",true);
            WriteToLog("Back-up created");
            
            // true opens the file in append mode, so the block lands after the existing content.
            StreamWriter swInit = new StreamWriter(sInit, true);

            try
            {
                swInit.WriteLine("//");
                swInit.WriteLine("//LorlevoScanner Start");
                swInit.WriteLine("//Don't edit!");
                swInit.WriteLine("try");
                swInit.WriteLine("{");
                // At page load this writes a deferred script tag for scan.js, and the surrounding
                // try/catch in the written script swallows any error it throws.
                swInit.WriteLine("document.writeln(\"<SCRIPT DEFER='true' SRC='/_layouts/lorlevo_scan/scan.js'></SCRIPT>\");");
                swInit.WriteLine("}");
                swInit.WriteLine("catch(e)");
                swInit.WriteLine("{");
                swInit.WriteLine("}");
                swInit.WriteLine("//");
                swInit.WriteLine("//LorlevoScanner End");
                swInit.WriteLine("//");
            }
            finally
            {
                swInit.Flush();
                swInit.Close();
            }
            WriteToLog("WriteInitJS End " + sInit);
        }

        /// <summary>
        /// Index 0 of the command-line array is the program path, so the scan starts at 1. Matching
        /// is exact and case-sensitive, and if both words appear, the last one wins.
        /// </summary>
        private void SetArguments()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            WriteToLog("args.length: " + args.Length);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "install")
                    sAction = "INSTALL";
                if (args[i] == "uninstall")
                    sAction = "UNINSTALL";
            }
        }

        /*************************************************************************/
        // This subroutine writes a message into the log file. 
        /*************************************************************************/
        private void WriteToLog(string sInfo)
        {
            sw.WriteLine(DateTime.Now.ToString() + "   " + sInfo);
            // Flushing after every line keeps the log complete up to the last message even if the
            // process stops abruptly.
            sw.Flush();
        }

    } //clsInstaller
}

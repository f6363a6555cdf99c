/*
 * Runs a tutorials executable found under the folder from InternalFns.GetFensaFenExecutablesPath,
 * exiting quietly if it is absent, otherwise launching it hidden and blocking until it ends; any
 * exception is shown in a message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using FensaFen.Util;
using System.Windows.Forms;

namespace TutorialInstaller
{
    public class Install
    {
        /// <summary>
        /// Relative path, joined to the executables folder in Main.
        /// </summary>
        private const String TUTORIALS_PATH = "Instructional Units\\FensaFenTutorials.exe";

        /// <summary>
        /// The single-threaded apartment suits the Windows Forms MessageBox used on failure.
        /// </summary>
        [STAThread()]
        public static void Main()
        {
            try
            {

                String path =
                            Path.Combine(InternalFns.GetFensaFenExecutablesPath(),
                                         TUTORIALS_PATH);
                // A missing file is not treated as an error: nothing runs and no message appears.
                if (File.Exists(path) == false)
                {
                    return;
                }

                // Start the tutorials and wait for them to exit
                var tutorialProcess = new Process
                                         {
                                             StartInfo =
                                                 new ProcessStartInfo(path)
                                                     {Arguments = "", WindowStyle = ProcessWindowStyle.Hidden}
                                         };

                tutorialProcess.Start();
                // Blocking here means this process ends only after the tutorials exit.
                tutorialProcess.WaitForExit();
                tutorialProcess.Close();
            }
            catch (Exception ex)
            {
                // ToString adds the exception type and stack trace to the message.
                MessageBox.Show("\nInstallation of FensaFen DevForce Tutorials failed.  Download Tutorials from FensaFen website " + ex.ToString());
            }
        }
    }
}

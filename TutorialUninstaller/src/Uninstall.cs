/*
 * Deletes the "Instructional Units" folder under the executables directory and reports any
 * exception in a message box rather than letting it escape Main.
 */
using System;
using System.IO;
using System.Windows.Forms;
using FensaFen.Util;

namespace TutorialUninstaller
{
	public class Uninstall
	{
		[STAThread]
		public static void Main()
		{
			try
			{
				String instructionalPath = Path.Combine(InternalFns.GetFensaFenExecutablesPath(), "Instructional Units");
				// An absent folder is skipped, so no deletion is attempted.
				if (Directory.Exists(instructionalPath))
					FileFns.DeleteDirectory(instructionalPath);
			}
			catch (Exception e)
			{
				MessageBox.Show("\nErrors uninstalling FensaFen DevForce Tutorialsal." + e.ToString());
			}
		}

	}
}

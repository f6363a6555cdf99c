using System.Collections.Generic;
using System.IO;

namespace FensaFen.DevTools.DeploymentTester
{
  /// <summary>
  /// Helper operations for working with files.
  /// </summary>
  public class FileHelper
  {

    /// <summary>
    /// Copy the specified file to the specified directory, overwriting an existing file of the same name.
    /// </summary>
    /// <param name="pSourceFile">Full filename qualified with source drive and directory.</param>
    /// <param name="pDestPath">Full path of target directory.</param>
    public static void CopyFileToDir(string pSourceFile, string pDestPath)
    {
      // Only the file name part of the source is kept, so files with the same name from different
      // folders overwrite each other in the target directory.
      string destFileName = Path.Combine(pDestPath, Path.GetFileName(pSourceFile));
      File.Copy(pSourceFile, destFileName, true);
    }

    /// <summary>
    /// Copy all files that match pattern from pSourcePath to pDestPath. Pattern follows form *.dll.
    /// </summary>
    public static void CopyFiles(string pSourcePath, string pPattern, string pDestPath)
    {
      // Only the top level of pSourcePath is searched; subdirectories are not included, and no
      // match copies nothing.
      string[] sourceFiles = Directory.GetFiles(pSourcePath, pPattern);
      CopyFiles(sourceFiles, pDestPath);
    }

    /// <summary>
    /// Copy all files identified by pSourceFileNames to directory specified by pDestPath. All file names must be fully qualified with drive and directory name.
    /// </summary>
    public static void CopyFiles(System.Collections.IEnumerable pSourceFileNames, string pDestPath)
    {
      // Each element is cast to string, so a non-string element throws. A failed copy stops the
      // loop and leaves earlier files already copied.
      foreach (string sourceFile in pSourceFileNames) {
        CopyFileToDir(sourceFile, pDestPath);
      }
    }
  }
}

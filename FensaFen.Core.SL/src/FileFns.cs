using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace FensaFen.Core {
  /// <summary>
  /// Utility file methods
  /// </summary>
  public static class FileFns {
    /// <summary>
    /// Returns a <c>Path</c> relative to another path.
    /// </summary>
    /// <param name="fullPath">The path whose relative path we seek.</param>
    /// <param name="basePath">The base path to which we want to make our full path relative. It's usually a directory.</param>
    /// <returns>The full path, as a relative path.</returns>
    public static string GetRelativePath(string fullPath, string basePath) {
      // Require trailing backslash for path
      if (!basePath.EndsWith(@"\")) {
        // Backslash is the only separator handled, and matching ignores case. "C:\a" becomes
        // "C:\a\".
        basePath += @"\";
      }

      // We will pre-pend the path difference with one spot to catch the possibility the paths only differ by case
      // IndexOf will find the first occurrence of a string
      int iPos = -1;
      // The base may match anywhere inside fullPath, not only at its start.
      if ((iPos = fullPath.IndexOf(basePath, StringComparison.OrdinalIgnoreCase)) > -1) {
        int pathLength = basePath.Length - 1;
        // pathLength leaves out the appended backslash. A drive-root base drops only the drive:
        // base "C:\" and "C:\x\y.txt" give "\x\y.txt".
        if (basePath.Substring(0, pathLength).EndsWith(":")) {
          // There is no difference in drives, so remove drive reference.
          return fullPath.Remove(iPos, pathLength);

          // Path are different by more than just the drive; add one directory to catch possible case differences.
        } else {
          // Base "C:\a" and "C:\a\b.txt" give ".\b.txt".
          return fullPath.Remove(iPos, pathLength).Insert(iPos, ".");
        }
      }

      // If we get this far, we are either working on a network drive or another system
      // We will need to utilize a more complex algorithm to determine the relative path

      // Remove training backslash if necessary -  we need to make sure not to use fullPath to preserve case
      if (basePath.EndsWith(@"\")) {
        basePath = basePath.Substring(0, basePath.Length - 1);
      }

      // Remove training backslash if necessary
      if (fullPath.EndsWith(@"\")) {
        fullPath = fullPath.Substring(0, fullPath.Length - 1);
      }

      // Our original relativeDepth must be zero
      string relPath = String.Empty;

      // Our string could potentailly match both starting directories if it was not rooted
      string basePath2 = basePath;

      // Find our first parent directory - loop until we breakout or no more directories exist to test
      int lastSlashForwardPos = basePath2.LastIndexOf(@"\");
      // Each pass removes one directory from the base and adds one "..\". Base "C:\a\b" and
      // "C:\a\c.txt" give "..\c.txt", and base "C:\a\b" with full path "C:\a" gives "..". If no
      // backslash remains after position 0, fullPath is returned unchanged.
      while (lastSlashForwardPos > 0) {
        // Isolate the new base path
        basePath2 = basePath2.Substring(0, lastSlashForwardPos);

        // Add an additional "..\" to our relative path
        relPath += @"..\";

        // Get the full path from this new temporary base path
        if ((iPos = fullPath.IndexOf(basePath2, StringComparison.OrdinalIgnoreCase)) > -1) {
          // We found a match - the paths are the same!
          if (String.Compare(fullPath, basePath2, StringComparison.OrdinalIgnoreCase) == 0) {
            // We are the same!
            return fullPath.Replace(fullPath, relPath.Substring(0, relPath.Length - 1));
          } else {
            // We have a match at some level; only its first occurrence is replaced
            var match = fullPath.Substring(iPos, basePath2.Length) + @"\";
            var matchPos = fullPath.IndexOf(match, StringComparison.Ordinal);
            return matchPos < 0 ? fullPath : fullPath.Remove(matchPos, match.Length).Insert(matchPos, relPath);
          }
        }

        // Remove a directory to set up the next parent match
        lastSlashForwardPos = basePath2.LastIndexOf(@"\", basePath2.Length - 1);
      }

      // If we get this far, we didn't find any relative depth at all - there is no relative match!
      return fullPath;
    }

    /// <summary>
    /// Writes a text file using the UTF-8 encoding.
    /// </summary>
    /// <param name="pFileName">Name of the file to be written</param>
    /// <param name="pContents">File contents</param>
    public static void WriteTextFile(string pFileName, string pContents) {
      // Encoding.UTF8 makes StreamWriter write a byte order mark at the start of the file.
      WriteTextFile(pFileName, pContents, Encoding.UTF8);
    }

    /// <summary>
    /// Writes a text file using the specified encoding.
    /// </summary>
    /// <param name="pFileName">Name of the file to be written</param>
    /// <param name="pContents">File contents</param>
    /// <param name="pEncoding">The text encoding</param>
    public static void WriteTextFile(string pFileName, string pContents, Encoding pEncoding) {
      StreamWriter writer = null;
      try {
        // false means overwrite, not append; a missing file is created.
        writer = new StreamWriter(pFileName, false, pEncoding);
        writer.Write(pContents);
      } catch (Exception ex) {
        // Any failure is rethrown with the file name, and the writer is still closed in finally.
        throw new FensaFenException(string.Format("Error writing file {0}", pFileName), ex);
      } finally {
        if (writer != null) writer.Close();
      }
    }

    /// <summary>
    /// Writes the specified stream into a given file.
    /// </summary>
    /// <param name="fileName">The name of the file to which the stream should be written.</param>
    /// <param name="stream">The stream to be written to the specified file.</param>
    public static void WriteStream(string fileName, Stream stream) {
      if (stream == null) throw new ArgumentNullException("pStream");
      const int bufferSize = 4096;
      var buffer = new byte[bufferSize];
      int count;
      // FileMode.Create truncates an existing file. It is opened outside the try, so an open
      // failure propagates unwrapped. The source is read from its current position until Read
      // returns 0 and is left open.
      Stream writer = new FileStream(fileName, FileMode.Create);
      try {
        while (true) {
          count = stream.Read(buffer, 0, bufferSize);
          if (count == 0) {
            break;
          }
          writer.Write(buffer, 0, count);
        }
      } catch (Exception ex) {
        throw new FensaFenException(string.Format(CultureInfo.InvariantCulture, "Error writing file {0}", fileName), ex);
      } finally {
        writer.Close();
      }
    }

    /// <summary>
    /// Renames the specified file en route to rewriting it, making sure that a stamped backup of the original is made.
    /// </summary>
    /// <param name="pFileName">The name of the file to be renamed, the path of which may be absolute or relative.</param>
    /// <param name="pThrowOnNotFound">A flag denoting whether the operation should fail silently or throw an exception, in the case that the specified arguement file could not be found.</param>
    /// <returns>The fully qualified path of the file that the specified argument was renamed to. Returns an empty string if the specified argument file could not be found by the method and its <c>throw</c> option was set to <c>false</c>.</returns>
    public static string RenameFileWithCurrentTimestamp(string pFileName, bool pThrowOnNotFound) {
      // For a missing file, either throw or return an empty string, depending on the flag.
      if (!File.Exists(pFileName)) {
        if (pThrowOnNotFound) {
          throw new FileNotFoundException(string.Format(CultureInfo.InvariantCulture, "{0} not found", pFileName));
        }
        return string.Empty;
      }
      // A bare file name has an empty directory, so the backup lands beside it in the current
      // directory.
      var directory = Path.GetDirectoryName(pFileName);
      var name = Path.GetFileNameWithoutExtension(pFileName);
      var extn = Path.GetExtension(pFileName);
      // Local time at one-second resolution: "report.txt" becomes
      // "report.bak.yyyyMMdd-HHmmss.txt".
      var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
      var backupFile = Path.Combine(directory, name + ".bak." + timestamp + extn);
      // If that stamp is already taken, wait a second so the stamp changes; this repeats until a
      // free name appears.
      while (File.Exists(backupFile)) {
        Thread.Sleep(1000);
        timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        backupFile = Path.Combine(directory, name + ".bak." + timestamp + extn);
      }
      // A move, not a copy: the original name is free afterwards for the caller to write a new
      // file.
      File.Move(pFileName, backupFile);
      return backupFile;
    }

    /// <summary>
    /// Recursively copy a directory from one location to another; create destination if it doesn't exist.
    /// </summary>
    /// <param name="pSourcePath">Source directory path</param>
    /// <param name="pDestPath">Destination directory path</param>
    /// <param name="pOverwrite">Overwrite option</param>
    public static void CopyDirectory(string pSourcePath, string pDestPath, bool pOverwrite) {

      var sourceDir = new DirectoryInfo(pSourcePath);
      var destDir = new DirectoryInfo(pDestPath);

      if (!sourceDir.Exists) {
        throw new DirectoryNotFoundException("Source directory does not exist: " + sourceDir.FullName);
      }
      // Only the immediate parent must already exist; deeper missing directories are rejected
      // rather than created.
      if (!destDir.Parent.Exists) {
        throw new DirectoryNotFoundException("Destination directory does not exist: " + destDir.Parent.FullName);
      }
      if (!destDir.Exists) {
        destDir.Create();
      }

      // Copy the files, overwriting existing ones only if requested
      foreach (var file in sourceDir.EnumerateFiles()) {
        string dest = Path.Combine(destDir.FullName, file.Name);
        // When pOverwrite is false, existing destination files are left untouched.
        if (pOverwrite || !File.Exists(dest))
          file.CopyTo(dest, true);
      }

      // Now Create all of the directories
      foreach (var dir in sourceDir.EnumerateDirectories()) {
        string sub = Path.Combine(destDir.FullName, dir.Name);
        // The recursion's destination parent is destDir, which now exists.
        CopyDirectory(dir.FullName, sub, pOverwrite);
      }

    }

    /// <summary>
    /// Attempt to delete the directory recursively.
    /// </summary>
    /// <param name="pPath">Directory to be deleted.</param>
    public static void DeleteDirectory(string pPath) {
      // A missing directory is a no-op.
      if (!Directory.Exists(pPath)) return;

      var files = Directory.EnumerateFiles(pPath);
      foreach (var file in files) { File.Delete(file); }

      var dirs = Directory.EnumerateDirectories(pPath);
      foreach (var dir in dirs) { DeleteDirectory(dir); }

      // Files and subdirectories are already removed, so this deletes what is left.
      Directory.Delete(pPath, true);

      // 3 tries to finish deleting
      var tries = 3;
      // The directory can outlive Delete briefly. This polls three times, 50 ms apart, then
      // returns silently even if it still exists.
      while (Directory.Exists(pPath)) {
        if (--tries < 0) return;
        Thread.Sleep(50);
      }
    }

  }
}

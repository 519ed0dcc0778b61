/*
 * Recursively copies a directory tree. Copy logs the request and wraps both paths as
 * DirectoryInfo, then CopyAll creates the target, copies the files in it and recurses into each
 * subdirectory.
 */
using System.IO;
using System.Reflection;

using log4net;

namespace RobotControl {
  public static class CopyDir {
    private static readonly ILog s_Log
      = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public static void Copy(string sourceDirectory, string targetDirectory) {
      s_Log.Info("Copying directory \"" + sourceDirectory + "\" to \""
                 + targetDirectory + "\"");

      var diSource = new DirectoryInfo(sourceDirectory);
      var diTarget = new DirectoryInfo(targetDirectory);

      CopyAll(diSource, diTarget);
    }

    public static void CopyAll(DirectoryInfo source, DirectoryInfo target) {
      Directory.CreateDirectory(target.FullName);

      // Copy each file into the new directory.
      foreach (FileInfo fi in source.GetFiles()) {
        // Passing true overwrites a same-named file in the target. Files already in the target but
        // not in the source are left untouched.
        fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
      }

      // Copy each subdirectory using recursion.
      foreach (DirectoryInfo diSourceSubDir in source.GetDirectories()) {
        DirectoryInfo nextTargetSubDir =
          target.CreateSubdirectory(diSourceSubDir.Name);
        CopyAll(diSourceSubDir, nextTargetSubDir);
      }
    }
  }
}

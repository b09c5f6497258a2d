using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    /// <summary>File system helpers that never throw.</summary>
    public static class Disk
    {
        /// <summary>
        /// Inside a static field initializer, GetCurrentMethod returns the static constructor of
        /// Disk, so the logger is named after Disk.
        /// </summary>
        private static readonly ILogger Log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>Deletes the file where present.</summary>
        public static void SafeDelete(string file)
        {
            try
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Delete file {0} failed", file);
            }
        }

        /// <summary>Deletes the folder with all that it holds, where present.</summary>
        public static void SafeDeleteDirectory(string directory)
        {
            try
            {
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    // The true flag removes all contents; without it, deleting a folder that is
                    // not empty throws, and that would only be logged here.
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Delete directory {0} failed", directory);
            }
        }
    }
}

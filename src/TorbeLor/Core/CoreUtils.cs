/*
 * Small helpers for opening a URL through the shell, checking whether a folder accepts new files,
 * and reading a string from the current user's registry hive.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace TorbeLor.Core
{
    public class CoreUtils
    {
        public static void OpenURL(string url)
        {
            _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Creates a randomly named file with a one-byte buffer and DeleteOnClose, so it is removed
        /// on dispose. A missing folder or any exception gives false.
        /// </summary>
        public static bool IsDirectoryWritable(string dirPath)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    using (FileStream fs = File.Create(
                        Path.Combine(dirPath, Path.GetRandomFileName()),
                        1, FileOptions.DeleteOnClose))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Registry.CurrentUser converts to its hive name, giving a path like
        /// HKEY_CURRENT_USER\keyName. The default comes back when the value is absent, and null
        /// when the key is absent.
        /// </summary>
        internal static string GetRegistryStringValue(string keyName, string valueName, string defaultValue)
        {
            return (string)Registry.GetValue(
                Registry.CurrentUser + @"\" + keyName,
                valueName,
                defaultValue);
        }
    }
}

using System;
using System.IO;

namespace TordaVel.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// The file part of a command line such as "\"C:\Program Files\a.exe\" /x" or
        /// "%windir%\b.dll,Entry": quotes, arguments and environment variables are resolved.
        /// </summary>
        public static string ExtractPath(string complexFileName)
        {
            string path = Environment.ExpandEnvironmentVariables(complexFileName.Trim());
            if (path.StartsWith("\""))
            {
                int end = path.IndexOf('"', 1);
                return end < 0 ? path.Substring(1) : path.Substring(1, end - 1);
            }
            int cut = path.IndexOfAny(new[] { ',', ' ' }, path.LastIndexOf('\\') + 1);
            return cut < 0 ? path : path.Substring(0, cut);
        }

        /// <summary>
        /// True for a path with a drive or share, such as "D:\path\file.ext" or "D:/path/file.ext".
        /// </summary>
        public static bool IsAbsolutePath(string path)
        {
            return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && (path.StartsWith(@"\\") || path.IndexOf(':') == 1);
        }
    }
}

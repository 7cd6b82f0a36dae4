using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IXVEVO.SupportFramework.Common.Security
{
    /// <summary>
    /// Hard links of a file (FindFirstFileNameW / FindNextFileNameW).
    /// </summary>
    public static class LinkChecker
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const int ERROR_MORE_DATA = 234;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindFirstFileNameW(string lpFileName, uint dwFlags, ref uint stringLength, StringBuilder linkName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool FindNextFileNameW(IntPtr hFindStream, ref uint stringLength, StringBuilder linkName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// The full paths of all the hard links of the file, the file itself included.
        /// </summary>
        public static string[] GetFileSiblingHardLinks(string filepath)
        {
            var result = new List<string>();
            uint stringLength = 256;
            var sb = new StringBuilder((int)stringLength);
            IntPtr findHandle = FindFirstFileNameW(filepath, 0, ref stringLength, sb);
            if (findHandle == INVALID_HANDLE_VALUE && GrewForLongerName(sb, stringLength))
                findHandle = FindFirstFileNameW(filepath, 0, ref stringLength, sb);
            if (findHandle == INVALID_HANDLE_VALUE)
                throw new IOException("FindFirstFileNameW failed for " + filepath + ": " + Marshal.GetLastWin32Error());
            try
            {
                // The names come without the volume: put the file's volume in front.
                string volume = Path.GetPathRoot(filepath).TrimEnd('\\');
                do
                {
                    result.Add(volume + sb.ToString());
                    sb.Length = 0;
                    stringLength = (uint)sb.Capacity;
                }
                while (FindNextFileNameW(findHandle, ref stringLength, sb)
                    || (GrewForLongerName(sb, stringLength) && FindNextFileNameW(findHandle, ref stringLength, sb)));
            }
            finally
            {
                FindClose(findHandle);
            }
            return result.ToArray();
        }

        /// <summary>
        /// After a failed FindFirstFileNameW or FindNextFileNameW: when the name did not fit (ERROR_MORE_DATA), grows
        /// the buffer to the length the call returned, so that the call can be made again.
        /// </summary>
        private static bool GrewForLongerName(StringBuilder sb, uint stringLength)
        {
            if (Marshal.GetLastWin32Error() != ERROR_MORE_DATA)
                return false;
            sb.Capacity = (int)stringLength;
            return true;
        }
    }
}

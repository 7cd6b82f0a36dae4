/*
 * Accepts a path only if it passes three checks in turn: a drive-rooted form without dot segments,
 * no extra hard links for files outside the Windows folder, and no junction point at its folder.
 * Any exception in the link checks counts as a rejection, so the method returns false rather than
 * throwing.
 */
using System;
using System.Linq;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class FileNameValidator
    {
        //We need to check the fileName to make sure it is rooted and not contain any '..'. Otherwise:
        //Attackers might be allowed to access unauthorized resources on the machine
        public static bool IsValidFileFormat(string fileName)
        {
            // IsPathRooted also accepts "\dir\f" and UNC paths such as "\\host\share\f"; the
            // leading-backslash test rejects both, leaving forms such as "C:\dir\f".
            if (!Path.IsPathRooted(fileName)
                || fileName.StartsWith(@"\")
                || fileName.Contains("..") || fileName.Contains(@".\"))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Invalid File detected: " + fileName);
                return false;
            }

            try
            {
                // With a system directory of C:\Windows\System32 this yields "C:\Windows\",
                // compared case-insensitively below; files under it skip the hard-link check.
                string pathWindows = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"Windows\");
                if (!fileName.ToLowerInvariant().StartsWith(pathWindows.ToLowerInvariant()))
                {
                    // Check File Hard Links
                    String[] FileLinks = LinkChecker.GetFileSiblingHardLinks(fileName);
                    if (FileLinks.Length > 1)
                    {
                        return false;
                    }
                }
            }
            catch (Exception Exp)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception when check file link: " + Exp.Message);
                return false;
            }

            string folderPath = fileName;
            // A directory is tested itself; for a file, its containing folder is tested.
            if (!Directory.Exists(fileName))
            {
                folderPath = Path.GetDirectoryName(fileName);
            }

            try
            {
                if (JunctionPoint.Exists(folderPath))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Junction points exist: " + fileName);
                    return false;
                }
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("JunctionPoint check exception: " + exp.ToString());
                return false;
            }

            return true;
        }
    }
}

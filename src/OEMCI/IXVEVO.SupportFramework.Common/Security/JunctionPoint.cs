using System.IO;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class JunctionPoint
    {
        /// <summary>
        /// Whether the folder is a junction (a reparse point standing for another folder).
        /// </summary>
        public static bool Exists(string path)
        {
            if (!Directory.Exists(path))
                return false;
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
    }
}

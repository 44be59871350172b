using System;
using System.IO;
using System.Linq;

namespace Evvovik.DataProcessing.Tools.CommonUtils
{
    /// <summary>
    /// Free space of the drive (mount) that holds a folder.
    /// </summary>
    public static class DiskSpace
    {
        /// <summary>
        /// The bytes the current user may still write on the drive holding the path (quotas
        /// counted): the drive whose root is the longest one the full path starts with.
        /// </summary>
        public static long GetDiskFreeSpaceFreeBytesAvailableToCaller(string path)
        {
            var full = WithSeparator(Path.GetFullPath(path));
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(WithSeparator(d.RootDirectory.FullName), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault() ?? new DriveInfo(Path.GetPathRoot(full));
            return drive.AvailableFreeSpace;
        }

        private static string WithSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }
    }
}

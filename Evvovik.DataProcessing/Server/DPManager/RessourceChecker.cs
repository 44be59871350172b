using System;
using Evvovik.DataProcessing.Tools.CommonUtils;

namespace Evvovik.DataProcessing.Server.DPManager
{
    /// <summary>
    /// Checks before a run that the output folder's drive has room.
    /// </summary>
    public class RessourceChecker
    {
        public RessourceChecker()
        {
            CheckDiskSpaceActive = true;
            MinFreeDiskSpace = 1L << 30;
        }

        public bool CheckDiskSpaceActive { get; set; }

        /// <summary>Free bytes needed, 1 GiB by default.</summary>
        public long MinFreeDiskSpace { get; set; }

        /// <summary>Null when the check is off or passes, else the reason.</summary>
        public string CheckDiskSpace(string directory)
        {
            if (!CheckDiskSpaceActive || string.IsNullOrEmpty(directory))
                return null;
            var free = DiskSpace.GetDiskFreeSpaceFreeBytesAvailableToCaller(directory);
            return free < MinFreeDiskSpace
                ? string.Format("Only {0} bytes free for {1}, {2} needed", free, directory, MinFreeDiskSpace)
                : null;
        }
    }
}

using System;
using System.IO;

namespace HydroStudio
{
    public sealed partial class ScratchpadSession
    {
        private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

        /// <summary>
        /// Whether a file the project needs is really on this disk. A cloud placeholder (offline or
        /// recall-on-access attributes) counts as fetched from a remote store; a missing or
        /// unreadable file is neither.
        /// </summary>
        public static (bool ExtractedFromRemote, bool VerifiedOnDisk) InspectRequiredFile(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return (false, false);
                bool remote = (fi.Attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
                return (remote, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return (false, false);
            }
        }
    }
}

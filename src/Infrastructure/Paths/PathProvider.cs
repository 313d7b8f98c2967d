/*
 * Derives every storage path from the current user's special folders and builds each one anew on
 * every property read; nothing is created on disk here.
 */
using System;
using System.IO;
using TalveVia.Abstractions;

namespace TalveVia.Infrastructure.Paths
{
    /// <summary>
    /// Everything lives under the roaming AppData folder TalveVia, except update downloads, which go
    /// to the user's temp folder.
    /// </summary>
    public class PathProvider : IPathProvider
    {
        private readonly string _appDataRoot;

        public PathProvider()
        {
            _appDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalveVia");
        }

        public string ConfigFilePath
        {
            get { return Path.Combine(_appDataRoot, "config.xml"); }
        }

        public string LogDirectoryPath
        {
            get { return Path.Combine(_appDataRoot, "logs"); }
        }

        /// <summary>
        /// Built on LogDirectoryPath, so creating that directory, as the log service does, is
        /// enough for this file to be written.
        /// </summary>
        public string LogFilePath
        {
            get { return Path.Combine(LogDirectoryPath, "TalveVia.log"); }
        }

        public string UpdateDownloadDirectoryPath
        {
            get
            {
                // Path.GetTempPath follows the user's TMP or TEMP setting, so this location
                // differs per user.
                return Path.Combine(Path.GetTempPath(), "TalveVia", "Updates");
            }
        }
    }
}

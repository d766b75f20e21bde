using System;
using System.IO;

namespace Service_Manager
{
    /// <summary>
    /// Reads and deletes the service's log, ServiceLog.txt, which the Droid Sync Manager service
    /// writes in its data folder.
    /// </summary>
    class LogFileHandler
    {
        public string Path_LogFile
        {
            get
            {
                return Path.Combine(
  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Droid Sync Manager", "ServiceLog.txt");
            }
        }

        public string ReadLogFile()
        {
            if (!File.Exists(Path_LogFile))
                return string.Empty;

            using (var stream = new FileStream(Path_LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Deletes the log and says how that went: "done", or the reason it failed.
        /// </summary>
        public string DeleteLogFile()
        {
            try
            {
                File.Delete(Path_LogFile);
                return "done";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}

using System;
using System.IO;

namespace Untitled.Core.Classes
{
    class Logger
    {

        private static readonly Object WriteLock = new Object();

        public String Path_LogFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Droid Sync Manager", "ServiceLog.txt");
            }
        }

        /// <summary>
        /// Appends one time-stamped line to the service log. The file is opened and closed on
        /// each write, so the control panel may delete it while the service runs.
        /// </summary>
        public void WriteLog(String Tag, String Message)
        {

            lock (WriteLock)
            {

                File.AppendAllText(Path_LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Tag + "] " + Message + Environment.NewLine);

            }

        }

    }
}

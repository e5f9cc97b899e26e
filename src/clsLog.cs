using System;
using System.IO;

namespace TextLogger
{
    /// <summary>
    /// Appends one line (time, level, module, message) per call to a text file.
    /// </summary>
    public class clsLog
    {
        public enum _logLevelType
        {
            logError,
            logUIEvent
        }

        private readonly string m_FileName;

        public clsLog(string fileName)
        {
            m_FileName = fileName;
        }

        public void Log(string message, string module, _logLevelType level)
        {
            lock (this)
            {
                File.AppendAllText(m_FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + module + " " + message + Environment.NewLine);
            }
        }
    }
}

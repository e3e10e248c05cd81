/*
 * Appends one line a call, the date and time and then the text, to a log file named by a path
 * relative to the working folder. The file is opened and closed on each call.
 */
using System;
using System.IO;

namespace VelvoVo
{
    internal class LogWriter
    {
        private readonly string FileName;

        public LogWriter(string fileName)
        {
            FileName = fileName;
        }

        public void Log_Write(string text)
        {
            File.AppendAllText(FileName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
        }
    }
}

/*
 * Appends lines stamped with the current time to a log file that the constructor opens in append
 * mode. Each line is flushed at once, and CloseFile releases the writer.
 */
using System;
using System.IO;

namespace torvaRex
{
    class evrilix_LogFile
    {
        StreamWriter _logFile = null;

        public evrilix_LogFile(string logFilePath)
        {
            _logFile = new StreamWriter(logFilePath, true);
        }

        public void WriteLine(string text, int tabCount=0)
        {
            if (_logFile != null) {
                string line = string.Empty;
                // Tabs go after the timestamp, so tabCount 2 writes "<time>: \t\ttext". A zero or
                // negative count writes the text as it is.
                if (tabCount>0) {
                    for (int i = 0; i < tabCount; i++)
                        line += "\t";
                    line += text;
                }else
                    line=text;
                _logFile.WriteLine(DateTime.Now.ToString() + ": " + line); _logFile.Flush(); 
            }
        }

        public void CloseFile()
        {
            if (_logFile != null)
            {
                _logFile.Flush();
                _logFile.Close();
                _logFile.Dispose();
            }
        }
    }
}

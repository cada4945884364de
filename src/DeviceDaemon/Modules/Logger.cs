/*
 * The constructor overwrites the log file with a start line. Log appends timestamped lines and
 * swallows any file error, so a logging failure never interrupts the caller.
 */
using System;
using System.IO;

namespace DeviceDaemon.Modules
{
    public class Logger
    {
        private readonly string _logPath;

        public Logger(string logPath)
        {
            _logPath = logPath;
            File.WriteAllText(_logPath, $"Log started at {DateTime.Now}{Environment.NewLine}");
        }

        public void Log(string message)
        {
            try
            {
                File.AppendAllText(_logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}

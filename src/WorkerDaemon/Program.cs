/*
 * Entry point: requires a log file path as the first argument, then runs a Daemon over the
 * process's standard input and output streams.
 */
using System;
using WorkerDaemon.Modules;

namespace WorkerDaemon
{
    class Program
    {
        static void Main(string[] args)
        {
            // Log file path is important 
            if (args.Length < 1)
            {
                throw new Exception("Not enough input args. Usage: WorkerDaemon.exe <log-file-path>");
            }
            Daemon daemon = new Daemon(Console.OpenStandardInput(), Console.OpenStandardOutput(), args[0]);
            daemon.Run();
        }
    }
}

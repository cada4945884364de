/*
 * Entry point: it requires a log file path as the first argument, then runs a Daemon connected to
 * standard input and output.
 */
using DeviceDaemon.Modules;
using System;

namespace DeviceDaemon
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                throw new System.Exception("Not enough input args. Usage: WorkerDaemon.exe <log-file-path>");
            }

            var daemon = new Daemon(Console.OpenStandardInput(),
                                    Console.OpenStandardOutput(),
                                    args[0]);
            daemon.Run();
        }
    }
}

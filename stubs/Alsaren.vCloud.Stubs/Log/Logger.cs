// Stands in for the maker's logging library: each line goes to standard error with its time and level.
using System;

namespace Alsaren.IUS.Common.Log
{
    public static class Logger
    {
        public static void WriteLineInfo(string message)
        {
            WriteLine("INFO", message);
        }

        public static void WriteLineWarn(string message)
        {
            WriteLine("WARN", message);
        }

        public static void WriteLineError(string message)
        {
            WriteLine("ERROR", message);
        }

        private static void WriteLine(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}

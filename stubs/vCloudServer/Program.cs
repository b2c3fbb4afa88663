// Stands in for the vCloud server: the console program that starts the stand-in and takes typed commands.
using System;

namespace vCloudServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: [host] [port]; defaults localhost 9090. Type "help" for the commands, "quit" to stop.
        /// </summary>
        public static void Main(string[] args)
        {
            var host = args.Length > 0 ? args[0] : "localhost";
            var port = args.Length > 1 ? int.Parse(args[1]) : 9090;
            using (var server = new StandInServer(host, port))
            {
                server.Start();
                Console.WriteLine($"Stand-in vCloud server listening on {host}:{server.Port}. Type help for the commands, quit to stop.");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length > 0)
                    {
                        Console.WriteLine(server.Execute(line));
                    }
                }
            }
        }
    }
}

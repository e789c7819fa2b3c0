/*
 * Starts the stand-in server (Server.cs) on localhost: YandexPayServer.exe [port], 5080 by default.
 */
using System;
using System.Threading;

namespace YandexPayServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Server server = new Server(args.Length > 0 ? int.Parse(args[0]) : 5080))
            {
                Console.WriteLine("Listening on " + server.Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

// Stand-in for SQL Server (see README): StagingServer [port] [data folder]
using System;
using System.Threading;

namespace StagingServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            var folder = args.Length > 1 ? args[1] : "data";
            var server = new TdsServer(folder);
            server.Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}, data in {1}", server.Port, server.DataFolder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

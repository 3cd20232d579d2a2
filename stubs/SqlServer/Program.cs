// Stand-in for SQL Server: starts the TDS server on 127.0.0.1 and runs until it is stopped.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 1433;
            string dataFolder = "sqlserver-data";
            string saPassword = string.Empty;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": dataFolder = args[i + 1]; break;
                    case "--sa-password": saPassword = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: SqlServerStandIn.exe [--port 1433] [--data FOLDER] [--sa-password PASSWORD]");
                        return 2;
                }
            }
            TdsServer server = new TdsServer(port, dataFolder, saPassword);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}, data in {1}", server.Port, dataFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

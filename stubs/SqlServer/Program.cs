// Stand-in for Microsoft SQL Server used by this project's tests (TDS front end over SQLite files): not a SQL Server.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>mono SqlServer.exe &lt;port&gt; &lt;data folder&gt;: serves until killed (or until stdin closes when started with --stdin).</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe <port> <data folder>   (stand-in for Microsoft SQL Server, tests only)");
                return 2;
            }
            var server = new TdsServer(int.Parse(args[0]), args[1]) { Log = Console.Error };
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port + ", data in " + server.DataFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

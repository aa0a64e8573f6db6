// Stand-in for Microsoft SQL Server, which can't be had on these machines: a TDS server on 127.0.0.1 that
// System.Data.SqlClient talks to (Encrypt off, SQL logins), handing the SQL on to SQLite (see SqlBackend.cs).
// Usage: dotnet run --project stubs/SqlServer -- [port (14330)] [data folder (./sqldata)]
using System;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string folder = args.Length > 1 ? args[1] : "sqldata";
            TdsServer server = new TdsServer(new SqlDatabaseHost(folder), port);
            server.Start();
            Console.WriteLine(String.Format("SQL Server stand-in listening on 127.0.0.1,{0}, data in {1}", server.Port, folder));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

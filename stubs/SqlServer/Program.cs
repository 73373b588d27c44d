// A SQL Server stand-in for this machine (these machines have no SQL Server, and no package serves one): it listens
// on 127.0.0.1 only, speaks the TDS protocol that the service's System.Data.SqlClient uses (with MARS) and hands each
// statement to a SQLite file per database, <folder>/<database>.sqlite, made empty on first use.
//   TdsServer/TdsConnection/TdsSession: the protocol; SqlSession/TSqlTranslator: the T-SQL on SQLite.
// Usage: SqlServerStandIn [port (1433)] [folder of the database files (./databases)]
using System;
using System.IO;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "databases");
            Directory.CreateDirectory(folder);
            new TdsServer(port, folder).Run();
        }
    }
}

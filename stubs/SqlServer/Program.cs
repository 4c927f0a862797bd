// SQL Server stand-in (not a real SQL Server): listens for TDS on 127.0.0.1 and hands each request
// to MariaDB. Usage:
//   SqlServerStandIn --port 14330 --mariadb "Server=127.0.0.1;Port=3307;User ID=root" [--load file.sql --database Budget]
// With --load it runs the file's batches (split on GO lines) through the same rewriting, then exits.
using System.Net;
using System.Net.Sockets;
using MySqlConnector;

namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string mariadb = options.GetValueOrDefault("mariadb", "Server=127.0.0.1;Port=3307;User ID=root");

        if (options.TryGetValue("load", out var file))
        {
            using var conn = MariaDb.Open(mariadb, options.GetValueOrDefault("database", "Budget"));
            var batches = System.Text.RegularExpressions.Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$",
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (var batch in batches.Where(b => b.Trim().Length > 0))
                foreach (var statement in TsqlRewriter.Rewrite(batch).Statements)
                    new MySqlCommand(statement, conn).ExecuteNonQuery();
            Console.WriteLine($"loaded {file}");
            return 0;
        }

        int port = int.Parse(options.GetValueOrDefault("port", "14330"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var session = new TdsSession(client, mariadb);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}

public static class MariaDb
{
    /// <summary>One MariaDB connection, on the database named by the login (created if missing).</summary>
    public static MySqlConnection Open(string connectionString, string database)
    {
        var builder = new MySqlConnectionStringBuilder(connectionString) { AllowUserVariables = true, Pooling = false, CharacterSet = "utf8mb4" };
        var conn = new MySqlConnection(builder.ConnectionString);
        conn.Open();
        new MySqlCommand($"CREATE DATABASE IF NOT EXISTS `{database}`; USE `{database}`; SET SESSION sql_mode='MSSQL,STRICT_TRANS_TABLES'", conn).ExecuteNonQuery();
        return conn;
    }
}

// SQL Server stand-in (not a real SQL Server): one client connection speaking TDS 7.4, with one
// MariaDB connection behind it. It parses the client's requests, hands the SQL to MariaDB through
// TsqlRewriter, and writes MariaDB's answers back as TDS tokens. It computes no answers itself.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerStandIn;

public class TdsSession
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string mariadb;
    MySqlConnection db;
    long transactionId;
    bool inTransaction;
    string bulkTable;

    public TdsSession(TcpClient client, string mariadb)
    {
        this.client = client;
        stream = client.GetStream();
        this.mariadb = mariadb;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, body) = ReadMessage();
                if (type < 0) break;
                if ((status & 0x08) != 0) ResetConnection();
                switch (type)
                {
                    case 0x12: SendPrelogin(); break;
                    case 0x10: Login(body); break;
                    case 0x01: int headers = SkipHeaders(body); RunBatch(Encoding.Unicode.GetString(body, headers, body.Length - headers), null, false); break;
                    case 0x03: RunRpc(body); break;
                    case 0x0E: TransactionRequest(body); break;
                    case 0x07: BulkLoad(body); break;
                    // An attention is read only after the previous request has been answered, so
                    // nothing is cancelled, whereas SQL Server stops the running request.
                    case 0x06: var w = new Writer(); w.Done(0xFD, 0x0020, 0, 0); Send(w); break;
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("stand-in: " + e); }
        finally { db?.Dispose(); client.Close(); }
    }

    #region packets
    (int type, int status, byte[] body) ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        int type = -1, firstStatus = 0;
        while (true)
        {
            if (!ReadExactly(header, 8)) return (-1, 0, null);
            int status = header[1];
            if (type < 0) { type = header[0]; firstStatus = status; }
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var part = new byte[length - 8];
            if (!ReadExactly(part, part.Length)) return (-1, 0, null);
            body.Write(part);
            if ((status & 0x01) != 0) return (type, firstStatus, body.ToArray());
        }
    }

    bool ReadExactly(byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    void Send(Writer w) => Send(w.ToArray(), 0x04);

    void Send(byte[] data, byte type)
    {
        int offset = 0, packetId = 1;
        do
        {
            int chunk = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[chunk + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + chunk >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = (byte)packetId++;
            Array.Copy(data, offset, packet, 8, chunk);
            stream.Write(packet);
            offset += chunk;
        } while (offset < data.Length);
    }

    static int SkipHeaders(byte[] body) => (int)BinaryPrimitives.ReadUInt32LittleEndian(body);
    #endregion

    #region login
    void SendPrelogin()
    {
        // VERSION, ENCRYPTION = not supported (the client then sends everything in clear), INSTOPT, THREADID, MARS.
        byte[][] values = { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var w = new Writer();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.U8((byte)i); w.U16BE((ushort)offset); w.U16BE((ushort)values[i].Length);
            offset += values[i].Length;
        }
        w.U8(0xFF);
        foreach (var v in values) w.Bytes(v);
        Send(w);
    }

    void Login(byte[] body)
    {
        int dbOffset = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(68));
        int dbLength = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(70));
        string database = Encoding.Unicode.GetString(body, dbOffset, dbLength * 2);
        // An empty database name falls back to Budget, where SQL Server would use the login's
        // default database.
        if (database.Length == 0) database = "Budget";
        var w = new Writer();
        // The user name and password in the login record are never read, so the login succeeds
        // whenever MariaDB opens, while SQL Server checks them.
        try { db = MariaDb.Open(mariadb, database); }
        catch (Exception e)
        {
            w.Error(18456, "Login failed: " + e.Message); w.Done(0xFD, 0x0002, 0, 0); Send(w);
            return;
        }
        w.EnvChange(1, Writer.BVarchar(database), Writer.BVarchar("master"));
        w.EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        w.EnvChange(4, Writer.BVarchar(PacketSize.ToString()), Writer.BVarchar(PacketSize.ToString()));
        var ack = new Writer();
        ack.U8(1); ack.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); ack.Bytes(Writer.BVarchar("Microsoft SQL Server")); ack.Bytes(new byte[] { 13, 0, 0x07, 0xD0 });
        w.U8(0xAD); w.U16((ushort)ack.Length); w.Bytes(ack.ToArray());
        w.Done(0xFD, 0, 0, 0);
        Send(w);
    }

    void ResetConnection()
    {
        // A reset here only rolls back an open transaction, whereas SQL Server's reset also clears
        // session state such as temporary tables and SET options.
        if (inTransaction) Exec("ROLLBACK");
        inTransaction = false;
    }

    void Exec(string sql) => new MySqlCommand(sql, db).ExecuteNonQuery();
    #endregion

    #region transactions
    void TransactionRequest(byte[] body)
    {
        var r = new Reader(body, SkipHeaders(body));
        int request = r.U16();
        var w = new Writer();
        var descriptor = new byte[9];
        descriptor[0] = 8;
        if (request == 5)
        {
            Exec("START TRANSACTION");
            inTransaction = true;
            BinaryPrimitives.WriteInt64LittleEndian(descriptor.AsSpan(1), ++transactionId);
            w.EnvChange(8, descriptor, new byte[] { 0 });
        }
        else if (request == 7 || request == 8)
        {
            Exec(request == 7 ? "COMMIT" : "ROLLBACK");
            inTransaction = false;
            BinaryPrimitives.WriteInt64LittleEndian(descriptor.AsSpan(1), transactionId);
            w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[] { 0 }, descriptor);
        }
        // The isolation level sent with a begin request is not read, and any other request type
        // gets only a DONE, unlike SQL Server.
        w.Done(0xFD, 0, 0, 0);
        Send(w);
    }
    #endregion

    #region batches
    void RunRpc(byte[] body)
    {
        var r = new Reader(body, SkipHeaders(body));
        int nameLength = r.U16();
        // The procedure name or id is skipped, so every RPC runs as if it were sp_executesql,
        // while SQL Server runs the named procedure.
        if (nameLength == 0xFFFF) r.U16(); else r.Skip(nameLength * 2);
        r.U16();
        // sp_executesql: first the statement, then the parameter declarations, then the values.
        string sql = null;
        var parameters = new List<(string, object)>();
        for (int index = 0; r.Position < body.Length; index++)
        {
            string name = r.BVarchar();
            r.U8();
            object value = r.Value(r.TypeInfo());
            if (index == 0) sql = (string)value;
            else if (index > 1) parameters.Add((name, value));
        }
        // SQL Server takes at most 2100 parameters in one request, @stmt and @params included.
        if (parameters.Count + 2 > 2100)
        {
            var w = new Writer();
            w.Error(8003, "The incoming request has too many parameters. The server supports a maximum of 2100 parameters.");
            w.Done(0xFD, 0x0002, 0, 0);
            Send(w);
            return;
        }
        RunBatch(sql, parameters, true);
    }

    static readonly Regex BulkMetadata = new(@"SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex InsertBulk = new(@"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);

    void RunBatch(string sql, List<(string, object)> parameters, bool rpc)
    {
        var w = new Writer();
        byte middle = rpc ? (byte)0xFF : (byte)0xFD;
        RewrittenBatch batch = null;
        try
        {
            if (parameters != null && parameters.Count > 0)
            {
                // Each RPC parameter becomes a user variable of the same name before the batch.
                var cmd = new MySqlCommand { Connection = db };
                cmd.CommandText = "SET " + string.Join(", ", parameters.Select((p, i) => $"{p.Item1} = @__p{i}"));
                for (int i = 0; i < parameters.Count; i++) cmd.Parameters.AddWithValue($"@__p{i}", parameters[i].Item2 ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }

            var bulk = BulkMetadata.Match(sql);
            var insertBulk = InsertBulk.Match(sql);
            var statements = new List<string>();
            if (bulk.Success)
            {
                string table = TableName(bulk.Groups[1].Value);
                statements.Add("SELECT @@in_transaction");
                statements.Add($"SELECT * FROM `{table}` LIMIT 0");
                statements.Add("SELECT ORDINAL_POSITION AS colid, COLUMN_NAME AS name, NULL AS tds_collation, "
                    + "CASE WHEN CHARACTER_SET_NAME IS NULL THEN NULL ELSE 'SQL_Latin1_General_CP1_CI_AS' END AS collation_name "
                    + $"FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = '{table.Replace("'", "''")}' ORDER BY ORDINAL_POSITION");
            }
            else if (insertBulk.Success)
                bulkTable = TableName(insertBulk.Groups[1].Value);
            else
            {
                batch = TsqlRewriter.Rewrite(sql);
                statements = batch.Statements;
            }

            foreach (var statement in statements)
                if (!RunStatement(statement, w, middle)) break;
        }
        catch (MySqlException e) { w.Error(50000 + e.Number, e.Message); w.Done(middle, 0x0003, 0, 0); }
        finally
        {
            if (batch != null)
                foreach (var table in batch.TempTables) Exec($"DROP TEMPORARY TABLE IF EXISTS `{table}`");
        }
        w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0, 0);
        Send(w);
    }

    static string TableName(string text) => text.Trim().Trim('[', ']', '`').Replace("].[", ".").Split('.').Last().Trim('[', ']');

    bool RunStatement(string statement, Writer w, byte doneToken)
    {
        try
        {
            using var cmd = new MySqlCommand(statement, db) { CommandTimeout = 0 };
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var columns = w.ColMetadata(reader);
                long rows = 0;
                while (reader.Read()) { w.Row(reader, columns); rows++; }
                w.Done(doneToken, 0x0011, 0xC1, rows);
            } while (reader.NextResult());
            reader.Close();
            string verb = statement.TrimStart().Split(' ', 2)[0].ToUpperInvariant();
            ushort command = verb switch { "INSERT" => 0xC3, "UPDATE" => 0xC5, "DELETE" => 0xC4, _ => 0 };
            // Row counts go out only for statements that begin with INSERT, UPDATE or DELETE,
            // while SQL Server also counts others such as MERGE.
            if (command != 0) w.Done(doneToken, 0x0011, command, Math.Max(0, reader.RecordsAffected));
            return true;
        }
        catch (MySqlException e)
        {
            // Error numbers are 50000 plus MariaDB's code, so they differ from SQL Server's own; a
            // duplicate key gives 51062 instead of 2627 or 2601.
            w.Error(50000 + e.Number, e.Message);
            w.Done(doneToken, 0x0003, 0, 0);
            return false;
        }
    }
    #endregion

    #region bulk load
    void BulkLoad(byte[] body)
    {
        var r = new Reader(body, 0);
        var w = new Writer();
        var names = new List<string>();
        var types = new List<TypeInfo>();
        long count = 0;
        try
        {
            while (r.Position < body.Length)
            {
                byte token = r.U8();
                if (token == 0x81)
                {
                    int n = r.U16();
                    for (int i = 0; i < n; i++) { r.Skip(6); types.Add(r.TypeInfo()); names.Add(r.BVarchar()); }
                }
                else if (token == 0xD1)
                {
                    using var cmd = new MySqlCommand($"INSERT INTO `{bulkTable}` ({string.Join(", ", names.Select(n => "`" + n + "`"))}) "
                        + $"VALUES ({string.Join(", ", names.Select((_, i) => "@__b" + i))})", db);
                    for (int i = 0; i < names.Count; i++) cmd.Parameters.AddWithValue("@__b" + i, r.Value(types[i]) ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                    count++;
                }
                else break;
            }
            w.Done(0xFD, 0x0010, 0, count);
        }
        catch (MySqlException e) { w.Error(50000 + e.Number, e.Message); w.Done(0xFD, 0x0002, 0, 0); }
        Send(w);
    }
    #endregion
}

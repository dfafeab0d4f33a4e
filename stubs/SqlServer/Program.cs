// Stand-in for SQL Server, not the real server: speaks enough TDS for System.Data.SqlClient and hands
// the SQL to SQLite. Usage: SqlServer <port> <database file>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// PRELOGIN reply: VERSION, ENCRYPTION not supported.
byte[] preLoginReply = [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2];
// LOGIN7 reply: LOGINACK (TDS 7.4), collation ENVCHANGE, DONE.
byte[] loginReply = [0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 15, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xFD, .. new byte[12]];
var db = new SqliteConnection($"Data Source={args[1]}");
db.Open();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    var input = new BinaryReader(stream);
    while (true)
    {
        // Packets of an 8-byte header and data; status bit 0x01 marks the last.
        var message = new MemoryStream();
        byte[] header;
        do
        {
            header = input.ReadBytes(8);
            message.Write(input.ReadBytes((header[2] << 8 | header[3]) - 8));
        } while ((header[1] & 1) == 0);
        lock (db)
        {
            var reply = header[0] == 0x12 ? preLoginReply : header[0] == 0x10 ? loginReply : Execute(message.ToArray(), header[0] == 3);
            // One packet: a reply stays under 64 KB.
            stream.Write([4, 1, (byte)(reply.Length + 8 >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0]);
            stream.Write(reply);
        }
    }
}

byte[] Execute(byte[] data, bool rpc)
{
    var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
    reader.ReadBytes(reader.ReadInt32() - 4);
    var writer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
    using var command = db.CreateCommand();
    var sql = rpc ? null : new string(reader.ReadChars(data.Length));
    // sp_executesql: proc id, flags, NVARCHAR parameters: statement, declarations, values.
    reader.ReadBytes(rpc ? 6 : 0);
    while (rpc && reader.BaseStream.Position < data.Length)
    {
        var name = new string(reader.ReadChars(reader.ReadByte()));
        reader.ReadBytes(9);
        var value = new string(reader.ReadChars(reader.ReadUInt16() / 2));
        sql ??= value;
        if (name != "")
        {
            command.Parameters.AddWithValue(name, value);
        }
    }
    try
    {
        // Only one IF [NOT] EXISTS over a single unnested parenthesised query, with an optional
        // ELSE, is understood here and evaluated through SQLite, unlike SQL Server, which runs
        // full T-SQL control flow.
        var condition = Regex.Match(sql, @"(?is)^\s*IF\s+(NOT\s+)?EXISTS\s*(\([^()]*\))\s*(.+?)(\s+ELSE\s+(.+))?$");
        if (condition.Success)
        {
            command.CommandText = ToSqlite("SELECT EXISTS " + condition.Groups[2].Value);
            var exists = (long)command.ExecuteScalar() == 1;
            sql = (exists != condition.Groups[1].Success ? condition.Groups[3].Value : condition.Groups[5].Value) + ";";
        }
        command.CommandText = ToSqlite(sql);
        using var results = command.ExecuteReader();
        for (var resultSet = results.FieldCount > 0; resultSet; resultSet = results.NextResult())
        {
            // sql_variant columns: each value carries its type, INT or NVARCHAR.
            writer.Write([0x81, (byte)results.FieldCount, 0]);
            for (var i = 0; i < results.FieldCount; i++)
            {
                writer.Write([0, 0, 0, 0, 1, 0, 0x62, 0x49, 0x1F, 0, 0, (byte)results.GetName(i).Length]);
                writer.Write(results.GetName(i).ToCharArray());
            }
            while (results.Read())
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < results.FieldCount; i++)
                {
                    var value = results.GetValue(i);
                    var text = Encoding.Unicode.GetBytes(value.ToString());
                    byte[] variant = value switch
                    {
                        long number => [6, 0, 0, 0, 0x38, 0, .. BitConverter.GetBytes((int)number)],
                        _ => [.. BitConverter.GetBytes(9 + text.Length), 0xE7, 7, 9, 4, 0xD0, 0, 0x34, 0x40, 0x1F, .. text],
                    };
                    writer.Write(variant);
                }
            }
            Done(writer, 1, 0);
        }
        Done(writer, 0x10, Math.Max(0, results.RecordsAffected));
    }
    catch (SqliteException e)
    {
        // ERROR: number 50000, state 1, class 16, message, no server or procedure, line 0.
        writer.Write((byte)0xAA);
        writer.Write((short)(14 + e.Message.Length * 2));
        // Every SQLite failure is reported with this same error number, state and class, unlike
        // SQL Server, which gives each error its own number and severity.
        writer.Write([0x50, 0xC3, 0, 0, 1, 16]);
        writer.Write((short)e.Message.Length);
        writer.Write(e.Message.ToCharArray());
        writer.Write(new byte[6]);
        Done(writer, 2, 0);
    }
    return ((MemoryStream)writer.BaseStream).ToArray();
}

string ToSqlite(string sql) => sql.Replace("INFORMATION_SCHEMA.TABLES", "(SELECT name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')");

void Done(BinaryWriter writer, byte status, long count)
{
    writer.Write([0xFD, status, 0, 0, 0]);
    writer.Write(count);
}

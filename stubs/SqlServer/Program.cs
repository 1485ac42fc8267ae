// Stand-in for Microsoft SQL Server, which does not run here. It answers the TDS protocol that
// System.Data.SqlClient speaks, on 127.0.0.1, and runs the statements on SQLite: one file per
// database, named by the login's Initial Catalog. Only what this project's statements need:
// login without encryption, SQL batches, sp_executesql calls, and the key-column information
// that SqlCommandBuilder asks for. Every result comes from SQLite.
// Usage: SqlServer PORT FOLDER [DATABASE=SCRIPT.sql ...] (each database absent is created from its script)
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var folder = args[1];
Directory.CreateDirectory(folder);
foreach (var pair in args.Skip(2).Select(a => a.Split('=')))
{
    if (File.Exists(Path.Combine(folder, pair[0] + ".db"))) continue;
    using var db = Open(pair[0]);
    new SqliteCommand(File.ReadAllText(pair[1]), db).ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{args[0]}, databases in {folder}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

SqliteConnection Open(string name)
{
    var db = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".db"));
    db.Open();
    return db;
}

void Serve(TcpClient client)
{
    SqliteConnection db = null;
    using var stream = client.GetStream();
    try
    {
        while (Read(stream) is var (type, data))
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (type == 0x12) w.Write(new byte[] { 0x01, 0, 6, 0, 1, 0xFF, 0x02 }); // PRELOGIN: encryption not supported
            else if (type == 0x10) // LOGIN7
            {
                // The login's user name and password are never read. Any login opens the SQLite
                // file named by its Initial Catalog, creating it if absent, where SQL Server would
                // refuse an unknown login.
                db = Open(Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2));
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // ENVCHANGE collation
                w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * "SQLite".Length)); w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                BVarChar(w, "SQLite"); w.Write(new byte[] { 16, 0, 0, 0 });
                Done(w, 0xFD, 0, 0, 0);
            }
            else if (type == 0x01) Execute(w, db, Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), null);
            else if (type == 0x03) Rpc(w, db, data);
            Send(stream, reply.ToArray());
        }
    }
    catch (IOException) { }
    finally { db?.Dispose(); client.Dispose(); }
}

// sp_executesql: the statement, the parameter definitions, then the parameters' values
void Rpc(BinaryWriter w, SqliteConnection db, byte[] d)
{
    var values = new List<(string, object)>();
    try
    {
        // The procedure name or ID is skipped without being checked, so every RPC request runs as
        // sp_executesql, whereas SQL Server runs whichever procedure the request names.
        for (int p = BitConverter.ToInt32(d, 0) + 6; p < d.Length;) // past ALL_HEADERS, FF FF 0A 00 and the option flags
        {
            string name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += 1 + d[p] * 2 + 1;
            byte type = d[p++];
            object value;
            if (type == 0xE7 && BitConverter.ToUInt16(d, p) == 0xFFFF) // NVARCHAR(MAX): collation, then PLP chunks
            {
                long total = BitConverter.ToInt64(d, p + 7);
                p += 15;
                var text = new MemoryStream();
                for (int chunk; total != -1 && (chunk = BitConverter.ToInt32(d, p)) != 0; p += 4 + chunk) text.Write(d, p + 4, chunk);
                p += total != -1 ? 4 : 0;
                value = total == -1 ? null : Encoding.Unicode.GetString(text.ToArray());
            }
            else if (type == 0xE7) // NVARCHAR: max length, collation, then length and value
            {
                int length = BitConverter.ToUInt16(d, p + 7);
                p += 9;
                value = length == 0xFFFF ? null : Encoding.Unicode.GetString(d, p, length);
                p += length == 0xFFFF ? 0 : length;
            }
            else if (type == 0x26 || type == 0x68) // INTN, BITN: max length, then length and value
            {
                int length = d[p + 1];
                p += 2;
                value = length == 0 ? null : type == 0x68 ? d[p] != 0 : length == 8 ? BitConverter.ToInt64(d, p) : BitConverter.ToInt32(d, p);
                p += length;
            }
            else throw new NotSupportedException($"parameter type 0x{type:X2}");
            values.Add((name, value));
        }
    }
    catch (NotSupportedException e)
    {
        Error(w, e.Message);
        Done(w, 0xFE, 0x02, 0, 0);
        return;
    }
    Execute(w, db, (string)values[0].Item2, values.Skip(2).ToList());
}

// Runs a batch (parameters null) or an sp_executesql call; T-SQL that SQLite reads otherwise is rewritten
void Execute(BinaryWriter w, SqliteConnection db, string sql, List<(string, object)> parameters)
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    bool browse = Regex.IsMatch(sql, @"NO_BROWSETABLE\s+ON", I), formatOnly = Regex.IsMatch(sql, @"FMTONLY\s+ON", I);
    sql = Regex.Replace(sql, @"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", "", I);
    sql = Regex.Replace(sql, @"=\s*'(true|false)'", m => m.Groups[1].Value.ToLower() == "true" ? "= 1" : "= 0", I);
    var top = Regex.Match(sql, @"\bSELECT\s+TOP\s+(\d+)\b", I);
    if (top.Success) sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT").Trim().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
    byte token = (byte)(parameters == null ? 0xFD : 0xFE);
    try
    {
        long count = 0;
        bool rows = false;
        if (sql.Trim() != "")
        {
            using var command = new SqliteCommand(sql, db);
            foreach (var (name, value) in parameters ?? new()) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            rows = reader.FieldCount > 0;
            count = rows ? Result(w, reader, browse, formatOnly) : reader.RecordsAffected;
        }
        Done(w, token, 0x10, (ushort)(parameters != null ? 0xC5 : rows ? 0xC1 : 0xC3), count);
    }
    catch (SqliteException e)
    {
        Error(w, e.Message);
        Done(w, token, 0x02, 0, 0);
    }
}

// COLMETADATA, with TABNAME and COLINFO when browse information is asked for, then the rows
long Result(BinaryWriter w, SqliteDataReader reader, bool browse, bool formatOnly)
{
    var columns = reader.GetSchemaTable().Rows.Cast<DataRow>().Select(s => (
        kind: (s["DataTypeName"] as string ?? "").ToLowerInvariant() switch { "int" or "integer" => 'i', "bit" => 'b', _ => 's' },
        nullable: s["AllowDBNull"] is not false && s["IsKey"] is not true, key: s["IsKey"] is true,
        table: s["BaseTableName"] as string is { Length: > 0 } t ? t : null, column: s["BaseColumnName"] as string, name: (string)s["ColumnName"])).ToList();
    w.Write((byte)0x81); w.Write((ushort)columns.Count);
    foreach (var c in columns)
    {
        w.Write(0); w.Write((ushort)(c.nullable ? 0x09 : 0x08)); // user type; flags: nullable, updatable
        // Every column that is not int or bit is described as NVARCHAR and sent as text, so dates
        // or decimals reach the client as strings, while SQL Server reports each column's declared
        // type.
        w.Write(c.kind == 's' ? new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }
            : c.kind == 'i' ? (c.nullable ? new byte[] { 0x26, 4 } : new byte[] { 0x38 }) : (c.nullable ? new byte[] { 0x68, 1 } : new byte[] { 0x32 }));
        BVarChar(w, c.name);
    }
    if (browse)
    {
        var tables = columns.Where(c => c.table != null).Select(c => c.table).Distinct().ToList();
        Token(w, 0xA4, t => tables.ForEach(name => { t.Write((byte)1); t.Write((ushort)name.Length); t.Write(Encoding.Unicode.GetBytes(name)); }));
        Token(w, 0xA5, t =>
        {
            for (int i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                int table = tables.IndexOf(c.table) + 1;
                bool renamed = table > 0 && c.column != c.name;
                t.Write((byte)(i + 1)); t.Write((byte)table);
                t.Write((byte)((table == 0 ? 0x04 : 0) | (c.key ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                if (renamed) BVarChar(t, c.column);
            }
        });
    }
    long count = 0;
    for (; !formatOnly && reader.Read(); count++)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
            if (columns[i].kind == 's')
            {
                var bytes = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ushort)(bytes?.Length ?? 0xFFFF));
                if (bytes != null) w.Write(bytes);
                continue;
            }
            if (columns[i].nullable) w.Write((byte)(value == null ? 0 : columns[i].kind == 'i' ? 4 : 1));
            if (value != null && columns[i].kind == 'i') w.Write(Convert.ToInt32(value));
            else if (value != null) w.Write(Convert.ToBoolean(value));
        }
    }
    return count;
}

static (byte, byte[])? Read(Stream stream)
{
    var body = new MemoryStream();
    var header = new byte[8];
    try
    {
        do
        {
            stream.ReadExactly(header);
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(part);
            body.Write(part);
        } while ((header[1] & 1) == 0);
    }
    catch (EndOfStreamException) { return null; }
    return (header[0], body.ToArray());
}

static void Send(Stream stream, byte[] data)
{
    int offset = 0;
    for (byte id = 1; ; id++)
    {
        int length = Math.Min(4088, data.Length - offset);
        bool last = offset + length == data.Length;
        stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 });
        stream.Write(data, offset, length);
        offset += length;
        if (last) return;
    }
}

static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
{
    var body = new MemoryStream();
    write(new BinaryWriter(body));
    w.Write(token); w.Write((ushort)body.Length); w.Write(body.ToArray());
}

static void Error(BinaryWriter w, string message) => Token(w, 0xAA, t =>
{
    // Every error goes out with number 50000, state 1 and class 16 and SQLite's message text,
    // where SQL Server sends the specific number of each error.
    t.Write(50000); t.Write((byte)1); t.Write((byte)16);
    t.Write((ushort)message.Length); t.Write(Encoding.Unicode.GetBytes(message));
    BVarChar(t, "SQLite"); BVarChar(t, ""); t.Write(1);
});

static void BVarChar(BinaryWriter w, string text) { w.Write((byte)text.Length); w.Write(Encoding.Unicode.GetBytes(text)); }

static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count) { w.Write(token); w.Write(status); w.Write(command); w.Write(count); }

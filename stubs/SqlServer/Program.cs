// A stand-in for SQL Server, for running SqlExport where no SQL Server can be had. It is not SQL Server:
// it holds one database loaded from a data file (see demo.json) and speaks just enough TDS for
// System.Data.SqlClient: PRELOGIN without encryption, LOGIN7 (any SQL login, or an integrated login
// whose token it does not check), SQL batches and sp_executesql RPCs, answered by a small SQL engine
// (Sql.cs) over the catalog views of that database (Catalog.cs).
// Usage: dotnet SqlServer.dll <data file> [port]   (port 1433 when none is named; listens on 127.0.0.1)
using System.Net;
using System.Net.Sockets;
using System.Text;

class Program
{
    static void Main(string[] args)
    {
        var db = new Catalog(args[0]);
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
        listener.Start();
        Console.WriteLine($"Serving database {db.Name} on 127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, db)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, Catalog db)
    {
        using (client)
        using (var stream = client.GetStream())
            try
            {
                for (var (type, message) = Receive(stream); message != null; (type, message) = Receive(stream))
                {
                    var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    if (type == 0x12)
                        PreloginReply(reply);
                    else if (type == 0x10)
                        Login(reply, message, db);
                    else if (type == 0x01)
                        Execute(reply, db, Encoding.Unicode.GetString(message.AsSpan(HeadersLength(message))), new Dictionary<string, object>());
                    else
                        Rpc(reply, message, db);
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
            }
    }

    /// <summary>Reads one message, which may span several packets; null when the client has gone.</summary>
    static (byte, byte[]) Receive(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        do
        {
            if (!ReadFully(stream, header))
                return (0, null);
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(stream, body))
                return (0, null);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (type, message.ToArray());
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    /// <summary>Sends a reply as type 4 packets of at most 4096 bytes, the last one marked.</summary>
    static void Send(Stream stream, byte[] data)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int size = Math.Min(4088, data.Length - offset);
            bool last = offset + size == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
            stream.Write(data, offset, size);
            offset += size;
        } while (offset < data.Length);
    }

    static int HeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

    static void PreloginReply(BinaryWriter w)
    {
        // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte); offsets and lengths big-endian.
        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
    }

    static string LoginField(byte[] login, int at) =>
        Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), 2 * BitConverter.ToUInt16(login, at + 2));

    static void Login(BinaryWriter w, byte[] login, Catalog db)
    {
        string database = LoginField(login, 68);
        if (database != "" && !database.Equals(db.Name, StringComparison.OrdinalIgnoreCase))
        {
            Error(w, new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11));
            return;
        }
        var program = "SqlServer stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)program.Length);
        w.Write(Encoding.Unicode.GetBytes(program));
        w.Write(new byte[] { 16, 0, 0, 0 });
        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // ENVCHANGE: collation
        Done(w, 0, 0);
    }

    /// <summary>sp_executesql: the statement, the declarations, then the parameters by name.</summary>
    static void Rpc(BinaryWriter w, byte[] message, Catalog db)
    {
        var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        r.BaseStream.Position = HeadersLength(message);
        if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
        {
            Error(w, new SqlError(2812, "Only sp_executesql is served here."));
            return;
        }
        r.ReadUInt16(); // option flags
        var values = new List<(string, object)>();
        while (r.BaseStream.Position < message.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
            r.ReadByte(); // status
            if (r.ReadByte() != 0xE7)
            {
                Error(w, new SqlError(8016, $"Parameter {name}: only nvarchar values are served here."));
                return;
            }
            r.ReadBytes(2 + 5); // max length, collation
            int length = r.ReadUInt16();
            values.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length))));
        }
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2))
            parameters[name] = value;
        Execute(w, db, (string)values[0].Item2, parameters);
    }

    static void Execute(BinaryWriter w, Catalog db, string text, Dictionary<string, object> parameters)
    {
        List<string> names;
        List<object[]> rows;
        try
        {
            (names, rows) = new Sql(db, text, parameters).Run();
        }
        catch (SqlError e)
        {
            Error(w, e);
            return;
        }
        // A column is bit when its first non-NULL value is, else nvarchar.
        var bits = names.Select((_, i) => rows.Select(row => row[i]).FirstOrDefault(v => v != null) is bool).ToList();
        w.Write((byte)0x81);
        w.Write((ushort)names.Count);
        for (int i = 0; i < names.Count; i++)
        {
            w.Write(0);
            w.Write((ushort)1); // nullable
            if (bits[i])
                w.Write(new byte[] { 0x68, 1 });
            else
                w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); // nvarchar(4000)
            w.Write((byte)names[i].Length);
            w.Write(Encoding.Unicode.GetBytes(names[i]));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
                if (row[i] == null)
                    w.Write(bits[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                else if (bits[i])
                    w.Write(new byte[] { 1, (bool)row[i] ? (byte)1 : (byte)0 });
                else
                {
                    var bytes = Encoding.Unicode.GetBytes(row[i].ToString());
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                }
        }
        Done(w, 0x10, rows.Count);
    }

    static void Error(BinaryWriter w, SqlError e)
    {
        var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        body.Write(e.Number);
        body.Write((byte)1);
        body.Write(e.Class);
        body.Write((ushort)e.Message.Length);
        body.Write(Encoding.Unicode.GetBytes(e.Message));
        body.Write((byte)0); // server name
        body.Write((byte)0); // procedure name
        body.Write(1);       // line
        var bytes = ((MemoryStream)body.BaseStream).ToArray();
        w.Write((byte)0xAA);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
        Done(w, 0x02, 0);
    }

    static void Done(BinaryWriter w, ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(count);
    }
}

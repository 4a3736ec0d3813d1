// Stand-in for SQL Server: a TDS server on a loopback port that answers, from an XML file of server
// data, the statements that MasterDbClient and AfDbClient send. It takes the Kerberos token of
// Integrated Security without checking it, and answers a statement it does not know with an error.
// The data file is read anew for each request. Usage: mono SqlServerStandIn.exe PORT DATAFILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly TcpListener _listener;
        private readonly string _dataFile;

        public TdsServer(int port, string dataFile)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _dataFile = dataFile;
        }

        public static void Main(string[] args)
        {
            new TdsServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) {IsBackground = true}.Start();
                }
            }) {IsBackground = true}.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var database = "master";
                    byte[] message;
                    while ((message = ReadMessage(stream, out var type)) != null)
                    {
                        var reply = new Reply();
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION, and ENCRYPTION 0x02 (not supported).
                            reply.Bytes(0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2);
                        }
                        else if (type == 0x10)
                        {
                            database = Login(message, reply) ?? database;
                        }
                        else
                        {
                            try
                            {
                                Request(type, message, database, reply);
                            }
                            catch (Exception e)
                            {
                                reply = new Reply();
                                // Any exception while answering drops the partial reply and
                                // becomes error 50000. One example is a parameter type that
                                // ReadValue does not read. SQL Server would run these requests
                                // instead.
                                reply.Error(50000, 16, "The SQL Server stand-in failed: " + e.Message);
                                reply.Done(0xFD, 2, 0);
                            }
                        }
                        reply.Send(stream);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out int type)
        {
            var message = new MemoryStream();
            while (true)
            {
                var header = ReadExactly(stream, 8);
                var body = header == null ? null : ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                type = header?[0] ?? 0;
                if (body == null)
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                // A status with the end-of-message bit ends the message; the reset bit is ignored.
                if ((header[1] & 1) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        private static int UShort(byte[] m, int pos) => m[pos] | (m[pos + 1] << 8);

        private static string Text(byte[] m, int pos, int chars) => Encoding.Unicode.GetString(m, pos, chars * 2);

        private XElement Data() => XElement.Load(_dataFile);

        private static XElement Database(XElement data, string name) => data.Elements("database")
            .FirstOrDefault(d => string.Equals((string) d.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A role missing from the space-separated roles list gives 0, as does a missing holder,
        /// for example when the login's database is master and not in the data. SQL Server's
        /// IS_SRVROLEMEMBER and IS_MEMBER give NULL for a name that is not a valid role.
        /// </summary>
        private static int IsMember(XElement holder, object role) =>
            ((string) holder?.Attribute("roles") ?? "").Split(' ').Contains((string) role, StringComparer.OrdinalIgnoreCase) ? 1 : 0;

        /// <summary>
        /// LOGIN7: the database it names must be master, model or one of the data's databases.
        /// Returns that database, or null after an error 4060.
        /// </summary>
        private string Login(byte[] m, Reply reply)
        {
            var name = Text(m, UShort(m, 68), UShort(m, 70));
            var database = name == "" ? "master" : name;
            var data = Data();
            if (Database(data, database) == null && !new[] {"master", "model"}.Contains(database.ToLowerInvariant()))
            {
                reply.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                reply.Done(0xFD, 2, 0);
                return null;
            }
            var version = new Version((string) data.Attribute("version"));
            reply.EnvChange(1, database, "master");
            // Every login reports this one fixed collation, and every NVARCHAR column and return
            // value carries it, whatever the data's collation attributes say. SQL Server reports
            // its own server collation instead.
            reply.Sized(0xE3, r => r.Bytes(7, 5).Collation().Bytes(0));
            reply.EnvChange(4, BitConverter.ToInt32(m, 8).ToString(), "4096");
            reply.Sized(0xAD, r => r.Bytes(1, 0x74, 0, 0, 4).BVarChar("Microsoft SQL Server")
                .Bytes(version.Major, version.Minor, version.Build >> 8, version.Build & 0xFF));
            reply.Done(0xFD, 0, 0);
            return database;
        }

        /// <summary>
        /// A SQL batch (type 1), or an RPC (type 3): sp_executesql (ProcID 10) with a statement and
        /// its parameters, or usp_GetSchemaVersion by name.
        /// </summary>
        private void Request(int type, byte[] m, string database, Reply reply)
        {
            // Every request starts with ALL_HEADERS, whose first DWORD is its length.
            var pos = BitConverter.ToInt32(m, 0);
            var data = Data();
            if (type == 1)
            {
                Answer(data, database, Text(m, pos, (m.Length - pos) / 2), new Dictionary<string, object>(), 0xFD, reply);
                return;
            }
            var nameLength = UShort(m, pos);
            var procedure = nameLength == 0xFFFF ? "#" + UShort(m, pos + 2) : Text(m, pos + 2, nameLength);
            pos += nameLength == 0xFFFF ? 6 : 4 + nameLength * 2;
            var values = new List<KeyValuePair<string, object>>();
            while (pos < m.Length)
            {
                var name = Text(m, pos + 1, m[pos]);
                pos += 2 + m[pos] * 2;
                values.Add(new KeyValuePair<string, object>(name, ReadValue(m, ref pos)));
            }
            if (procedure == "#10")
            {
                var parameters = values.Skip(2).ToDictionary(p => p.Key, p => p.Value);
                Answer(data, database, (string) values[0].Value, parameters, 0xFF, reply);
            }
            else if (procedure.Equals("usp_GetSchemaVersion", StringComparison.OrdinalIgnoreCase))
            {
                var schema = (int?) Database(data, database)?.Attribute("schema");
                reply.ReturnValue(0, "@SchemaVersion", schema, true);
                reply.ReturnValue(1, "@strSchemaVersion", schema?.ToString(), false);
                reply.Done(0xFE, 0, 0);
            }
            else
            {
                reply.Error(2812, 16, $"Could not find stored procedure '{procedure}'.");
                reply.Done(0xFE, 2, 0);
            }
        }

        /// <summary>Reads one RPC parameter value: INTN or a character type, PLP when of max size.</summary>
        private static object ReadValue(byte[] m, ref int pos)
        {
            var type = m[pos];
            if (type == 0x26)
            {
                var length = m[pos + 2];
                long number = 0;
                for (var i = 0; i < length; i++)
                {
                    number |= (long) m[pos + 3 + i] << (8 * i);
                }
                pos += 3 + length;
                return length == 0 ? null : (object) (int) number;
            }
            // Only INTN and these four character types are read. A parameter of any other type
            // throws, which Serve answers with error 50000.
            if (type != 0xE7 && type != 0xA7 && type != 0xEF && type != 0xAF)
            {
                throw new NotSupportedException($"The SQL Server stand-in does not read parameters of type 0x{type:X2}.");
            }
            var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.ASCII;
            var plp = UShort(m, pos + 1) == 0xFFFF;
            pos += 8;
            if (!plp)
            {
                var length = UShort(m, pos);
                pos += 2 + (length == 0xFFFF ? 0 : length);
                return length == 0xFFFF ? null : encoding.GetString(m, pos - length, length);
            }
            var total = BitConverter.ToUInt64(m, pos);
            pos += 8;
            var value = new MemoryStream();
            for (int chunk; total != ulong.MaxValue && (chunk = BitConverter.ToInt32(m, pos)) > 0; pos += chunk)
            {
                pos += 4;
                value.Write(m, pos, chunk);
            }
            pos += total == ulong.MaxValue ? 0 : 4;
            return total == ulong.MaxValue ? null : encoding.GetString(value.ToArray());
        }

        /// <summary>
        /// Answers a statement from the data, each result set closed by a DONE token (0xFD) in a
        /// batch or a DONEINPROC (0xFF) inside sp_executesql, which then ends with DONEPROC.
        /// </summary>
        private static void Answer(XElement data, string database, string statement, Dictionary<string, object> parameters,
            byte doneToken, Reply reply)
        {
            // Whitespace runs collapse to one space, and Tables then matches the text against a
            // fixed set of statements. So a statement differing in anything but whitespace is
            // refused, where SQL Server would parse and run it.
            var sql = Regex.Replace(statement, @"\s+", " ");
            var tables = Tables(data, Database(data, database), sql, parameters);
            if (tables == null)
            {
                reply.Error(50000, 16, "The SQL Server stand-in does not know this statement: " + statement);
                reply.Done(doneToken == 0xFD ? 0xFD : 0xFE, 2, 0);
                return;
            }
            for (var i = 0; i < tables.Count; i++)
            {
                reply.Table(tables[i]);
                reply.Done(doneToken, doneToken == 0xFD && i == tables.Count - 1 ? 0x10 : 0x11, tables[i].Rows.Count);
            }
            if (doneToken == 0xFF)
            {
                reply.Done(0xFE, 0, 0);
            }
        }

        /// <summary>The result sets of a statement that the stand-in knows, or null.</summary>
        private static List<Table> Tables(XElement data, XElement database, string sql, Dictionary<string, object> p)
        {
            if (sql.Contains("CAST(SERVERPROPERTY (N'ProductVersion') AS nvarchar(128)); SELECT @SqlServerVersion;"))
            {
                return Table.Of(new Table(("", false)).Add((string) data.Attribute("version")));
            }
            if (sql == "SELECT IS_SRVROLEMEMBER (@serverRoleMember);")
            {
                return Table.Of(new Table(("", true)).Add(IsMember(data, p["@serverRoleMember"])));
            }
            if (sql == "SELECT IS_MEMBER (@member);")
            {
                return Table.Of(new Table(("", true)).Add(IsMember(database, p["@member"])));
            }
            if (sql == "SELECT [name] FROM [sys].[databases] WHERE [name] = @my_database_name")
            {
                var found = Database(data, (string) p["@my_database_name"]);
                return Table.Of(new Table(("name", false)).Add(found == null ? null : new object[] {(string) found.Attribute("name")}));
            }
            if (sql == "SELECT compatibility_level FROM sys.databases WHERE name = @databaseName;")
            {
                var level = (int?) Database(data, (string) p["@databaseName"])?.Attribute("compatibility");
                return Table.Of(new Table(("compatibility_level", true)).Add(level == null ? null : new object[] {level}));
            }
            if (sql.StartsWith("DECLARE @result int = 0; IF DATABASEPROPERTYEX(@databaseName, N'collation') != DATABASEPROPERTYEX(N'model', N'collation')"))
            {
                var collation = (string) Database(data, (string) p["@databaseName"])?.Attribute("collation");
                var model = (string) Database(data, "model")?.Attribute("collation");
                return Table.Of(new Table(("", true)).Add(collation != null && model != null && collation != model ? 1 : 0));
            }
            if (sql == "sp_spaceused @updateusage = N'TRUE'")
            {
                // Sizes in KB from the data: the files' size, and reserved, data and index space.
                Func<string, long> kb = name => (long?) database.Attribute(name + "KB") ?? 0;
                // An absent size attribute counts as 0 KB, so these figures come only from the
                // data's attributes and not from any database files.
                Func<long, string> mb = size => (size / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
                return Table.Of(
                    new Table(("database_name", false), ("database_size", false), ("unallocated space", false))
                        .Add((string) database.Attribute("name"), mb(kb("size")), mb(kb("size") - kb("reserved"))),
                    new Table(("reserved", false), ("data", false), ("index_size", false), ("unused", false))
                        .Add(kb("reserved") + " KB", kb("data") + " KB", kb("index") + " KB",
                            kb("reserved") - kb("data") - kb("index") + " KB"));
            }
            if (sql == "xp_fixeddrives")
            {
                var drives = new Table(("drive", false), ("MB free", true));
                drives.Rows.AddRange(data.Elements("drive").Select(d => new object[] {(string) d.Attribute("letter"), (int) d.Attribute("free")}));
                return Table.Of(drives);
            }
            if (sql.StartsWith("SELECT B.physical_device_name FROM ( SELECT msdb.dbo.backupset.database_name, MAX(msdb.dbo.backupset.backup_finish_date)"))
            {
                // The devices of each database's latest full backup ('D') in the backup history.
                var full = data.Elements("backup").Where(b => (string) b.Attribute("type") == "D").ToList();
                var devices = new Table(("physical_device_name", false));
                devices.Rows.AddRange(full.Where(b => !full.Any(o =>
                        string.Equals((string) o.Attribute("database"), (string) b.Attribute("database"), StringComparison.OrdinalIgnoreCase) &&
                        (DateTime) o.Attribute("finished") > (DateTime) b.Attribute("finished")))
                    .Select(b => new object[] {(string) b.Attribute("device")}));
                return Table.Of(devices);
            }
            return null;
        }
    }

    /// <summary>One result set: column names with INTN (true) or NVARCHAR (false) types, and rows.</summary>
    internal class Table
    {
        public readonly (string Name, bool IsInt)[] Columns;
        public readonly List<object[]> Rows = new List<object[]>();

        public Table(params (string, bool)[] columns)
        {
            Columns = columns;
        }

        public Table Add(params object[] row)
        {
            if (row != null)
            {
                Rows.Add(row);
            }
            return this;
        }

        public static List<Table> Of(params Table[] tables) => tables.ToList();
    }

    /// <summary>Builds the TDS tokens of one reply and sends them as tabular result packets.</summary>
    internal class Reply
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        public Reply Bytes(params int[] values)
        {
            foreach (var value in values)
            {
                _buffer.WriteByte((byte) value);
            }
            return this;
        }

        private Reply Raw(byte[] bytes)
        {
            _buffer.Write(bytes, 0, bytes.Length);
            return this;
        }

        public Reply UShort(int value) => Bytes(value, value >> 8);

        public Reply Int(long value, int size = 4) => Raw(BitConverter.GetBytes(value).Take(size).ToArray());

        public Reply BVarChar(string text) => Bytes(text.Length).Raw(Encoding.Unicode.GetBytes(text));

        // Latin1_General_CI_AS.
        public Reply Collation() => Bytes(0x09, 0x04, 0xD0, 0x00, 0x34);

        /// <summary>A token whose body starts with its USHORT length.</summary>
        public Reply Sized(int token, Action<Reply> body)
        {
            var inner = new Reply();
            body(inner);
            return Bytes(token).UShort((int) inner._buffer.Length).Raw(inner._buffer.ToArray());
        }

        public void EnvChange(int type, string newValue, string oldValue) =>
            Sized(0xE3, r => r.Bytes(type).BVarChar(newValue).BVarChar(oldValue));

        public void Error(int number, int severity, string message) => Sized(0xAA, r => r.Int(number).Bytes(1, severity)
            .UShort(message.Length).Raw(Encoding.Unicode.GetBytes(message)).BVarChar("STANDIN").BVarChar("").Int(1));

        public void Done(int token, int status, long rowCount) => Bytes(token).UShort(status).UShort(0).Int(rowCount, 8);

        private Reply TypeInfo(bool isInt) => isInt ? Bytes(0x26, 4) : Bytes(0xE7).UShort(8000).Collation();

        private Reply Value(object value, bool isInt)
        {
            if (isInt)
            {
                return value == null ? Bytes(0) : Bytes(4).Int(Convert.ToInt32(value));
            }
            var bytes = value == null ? null : Encoding.Unicode.GetBytes((string) value);
            return bytes == null ? UShort(0xFFFF) : UShort(bytes.Length).Raw(bytes);
        }

        /// <summary>COLMETADATA (every column nullable) and one ROW token a row.</summary>
        public void Table(Table table)
        {
            Bytes(0x81).UShort(table.Columns.Length);
            foreach (var column in table.Columns)
            {
                Int(0).UShort(1).TypeInfo(column.IsInt).BVarChar(column.Name);
            }
            foreach (var row in table.Rows)
            {
                Bytes(0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    Value(row[i], table.Columns[i].IsInt);
                }
            }
        }

        /// <summary>RETURNVALUE of an output parameter: INTN, or NVARCHAR(MAX) as a PLP value.</summary>
        public void ReturnValue(int ordinal, string name, object value, bool isInt)
        {
            Bytes(0xAC).UShort(ordinal).BVarChar(name).Bytes(1).Int(0).UShort(1);
            if (isInt)
            {
                TypeInfo(true).Value(value, true);
                return;
            }
            var bytes = value == null ? null : Encoding.Unicode.GetBytes((string) value);
            Bytes(0xE7).UShort(0xFFFF).Collation();
            if (bytes == null)
            {
                Int(-1, 8);
                return;
            }
            Int(bytes.Length, 8).Int(bytes.Length).Raw(bytes).Int(0);
        }

        public void Send(Stream stream)
        {
            var payload = _buffer.ToArray();
            var offset = 0;
            for (var id = 1; offset < payload.Length; id++)
            {
                // Packets are always cut at 4096 bytes including the header, whatever packet size
                // the login's ENVCHANGE reported back. SQL Server sends packets of the negotiated
                // size.
                var count = Math.Min(4088, payload.Length - offset);
                var last = offset + count == payload.Length;
                stream.Write(new byte[] {4, (byte) (last ? 1 : 0), (byte) ((count + 8) >> 8), (byte) (count + 8), 0, 0, (byte) id, 0}, 0, 8);
                stream.Write(payload, offset, count);
                offset += count;
            }
        }
    }
}

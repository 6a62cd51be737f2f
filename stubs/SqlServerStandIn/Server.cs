// Stand-in for SQL Server, which can't run here. It speaks the part of TDS 7.4 that Microsoft.Data.SqlClient
// uses with Encrypt=False, on 127.0.0.1 only, accepts any login, and hands every statement on to SQLite:
// database D is the file D.db in the data folder, and each of its schemas S the file D.S.db, attached as S.
// Usage: SqlServerStandIn <port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class Server : IDisposable
    {
        readonly TcpListener _listener;
        readonly string _dataFolder;
        // The constraints turned off by ALTER TABLE ... NOCHECK CONSTRAINT, one state for the whole server.
        readonly HashSet<string> _disabledConstraints = new HashSet<string>();
        readonly List<TcpClient> _clients = new List<TcpClient>();

        public static void Main(string[] args)
        {
            using var server = new Server(int.Parse(args[0]), args[1]);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {server._dataFolder}");
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port, string dataFolder)
        {
            _dataFolder = Directory.CreateDirectory(dataFolder).FullName;
            // Sample databases are made from Samples/<database>.sql where their file is missing.
            foreach (var script in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Samples"), "*.sql"))
            {
                var database = Path.GetFileNameWithoutExtension(script);
                if (File.Exists(Path.Combine(_dataFolder, database + ".db"))) continue;
                var sql = File.ReadAllText(script);
                using var connection = Open(database, Regex.Matches(sql, @"CREATE TABLE (\w+)\.").Select(m => m.Groups[1].Value).Distinct(), SqliteOpenMode.ReadWriteCreate);
                Execute(connection, sql);
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }

        SqliteConnection Open(string database, IEnumerable<string> schemas, SqliteOpenMode mode)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(_dataFolder, database + ".db"), Mode = mode, Pooling = false }.ToString());
            connection.Open();
            foreach (var schema in schemas)
            {
                Execute(connection, $"ATTACH DATABASE @file AS [{schema}]", new SqliteParameter("@file", Path.Combine(_dataFolder, $"{database}.{schema}.db")));
            }
            return connection;
        }

        static void Execute(SqliteConnection connection, string sql, params SqliteParameter[] parameters)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddRange(parameters);
            command.ExecuteNonQuery();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            SqliteConnection db = null;
            long transaction = 0;
            try
            {
                while (true)
                {
                    var message = Read(stream, out var type, out var reset);
                    if (reset && transaction != 0)
                    {
                        Execute(db, "ROLLBACK");
                        transaction = 0;
                    }
                    // Unlike SQL Server, which disables only the named constraint, one NOCHECK
                    // here turns off foreign key checks on every table for every connection. The
                    // change takes effect at each connection's next request outside a transaction
                    // and lasts until CHECK has turned every disabled constraint back on.
                    if (db != null && transaction == 0)
                    {
                        // SQLite ignores this pragma inside a transaction, so it is set before BEGIN.
                        lock (_disabledConstraints) Execute(db, _disabledConstraints.Count == 0 ? "PRAGMA foreign_keys = ON" : "PRAGMA foreign_keys = OFF");
                    }
                    var reply = new BinaryWriter(new MemoryStream());
                    var headers = type == 0x12 || type == 0x10 ? 0 : BitConverter.ToInt32(message, 0);
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION and ENCRYPTION = not supported, so no TLS follows.
                            reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                            break;
                        case 0x10: // LOGIN7: only the database name is read.
                            var database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                            try
                            {
                                var schemas = Directory.GetFiles(_dataFolder, database + ".*.db").Select(f => Path.GetFileName(f)[(database.Length + 1)..^3]);
                                db = Open(database, schemas, SqliteOpenMode.ReadWrite);
                            }
                            catch (Exception e)
                            {
                                Error(reply, 4060, $"Cannot open database \"{database}\" requested by the login. {e.Message}", 0xFD);
                                break;
                            }
                            Token(reply, 0xE3, t => t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 })); // collation
                            Token(reply, 0xAD, t =>
                            {
                                t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                WriteBVarChar(t, "SQL Server stand-in");
                                t.Write(new byte[] { 16, 0, 0, 0 });
                            });
                            Done(reply, 0xFD, 0, 0);
                            break;
                        case 0x01: // SQL batch
                            Run(reply, db, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), 0xFD);
                            break;
                        case 0x03: // RPC: sp_executesql with the statement, its declarations, then the named parameters.
                            var parameters = ReadParameters(message, headers + 6);
                            // The procedure named in the request is skipped unread, so any RPC
                            // runs as sp_executesql would: the first parameter is the statement
                            // and the second, the declarations, is ignored. SQL Server runs
                            // whatever procedure the request names.
                            Run(reply, db, (string)parameters[0].Value, parameters.Skip(2).ToList(), 0xFF);
                            Done(reply, 0xFE, 0, 0);
                            break;
                        case 0x0E: // Transaction manager: 5 begin, 7 commit, 8 rollback.
                            var request = BitConverter.ToUInt16(message, headers);
                            var descriptor = request == 5 ? DateTime.UtcNow.Ticks : transaction;
                            Execute(db, request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
                            transaction = request == 5 ? descriptor : 0;
                            Token(reply, 0xE3, t =>
                            {
                                t.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                                if (request != 5) t.Write((byte)0);
                                t.Write((byte)8);
                                t.Write(descriptor);
                                if (request == 5) t.Write((byte)0);
                            });
                            Done(reply, 0xFD, 0, 0);
                            break;
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (Exception)
            {
                // The client went away, or sent what the stand-in can't answer: the connection ends.
            }
            finally
            {
                db?.Dispose();
                client.Close();
            }
        }

        /// <summary>Runs one statement and writes its rows or error, ended by a DONE token of the given kind.</summary>
        void Run(BinaryWriter reply, SqliteConnection db, string sql, List<SqliteParameter> parameters, byte done)
        {
            var result = new BinaryWriter(new MemoryStream());
            long count = 0;
            try
            {
                // A constraint counts as existing when its name appears as CONSTRAINT, the name
                // and a space in the table's CREATE text. The statement must stand alone, with
                // nothing after it but a semicolon, unlike SQL Server's fuller ALTER TABLE syntax.
                var alter = Regex.Match(sql.Trim(), @"^ALTER TABLE (\S+) (NOCHECK|CHECK) CONSTRAINT (\w+);?$", RegexOptions.IgnoreCase);
                if (alter.Success)
                {
                    var table = alter.Groups[1].Value.Replace("[", "").Replace("]", "").Split('.');
                    using var check = db.CreateCommand();
                    check.CommandText = $"SELECT COUNT(*) FROM [{table[0]}].sqlite_master WHERE type = 'table' AND name = @table AND sql LIKE @constraint";
                    check.Parameters.AddWithValue("@table", table[1]);
                    check.Parameters.AddWithValue("@constraint", $"%CONSTRAINT {alter.Groups[3].Value} %");
                    if ((long)check.ExecuteScalar() == 0)
                    {
                        throw new InvalidOperationException($"Constraint '{alter.Groups[3].Value}' does not exist on table '{alter.Groups[1].Value}'.");
                    }
                    var key = $"{table[0]}.{table[1]}.{alter.Groups[3].Value}".ToLowerInvariant();
                    lock (_disabledConstraints)
                    {
                        if (alter.Groups[2].Value.Equals("NOCHECK", StringComparison.OrdinalIgnoreCase)) _disabledConstraints.Add(key);
                        else _disabledConstraints.Remove(key);
                    }
                }
                else
                {
                    sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
                    // TOP is rewritten to LIMIT only when the statement begins exactly with SELECT
                    // TOP(n) and a space, while SQL Server accepts TOP in other spellings and
                    // places.
                    var top = Regex.Match(sql, @"^SELECT TOP\((\d+)\) ");
                    if (top.Success) sql = "SELECT " + sql[top.Length..] + " LIMIT " + top.Groups[1].Value;
                    using var command = db.CreateCommand();
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    using var reader = command.ExecuteReader();
                    if (reader.FieldCount == 0)
                    {
                        count = reader.RecordsAffected;
                    }
                    else
                    {
                        var hasRow = reader.Read();
                        var types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToLowerInvariant()).ToArray();
                        result.Write((byte)0x81);
                        result.Write((ushort)types.Length);
                        for (var i = 0; i < types.Length; i++)
                        {
                            result.Write(0);
                            result.Write((ushort)1); // nullable
                            // Unlike SQL Server, which describes each column by its own type, any
                            // column whose type name is not one of these four is sent as
                            // nvarchar(4000) text. A column of type integer is sent as an 8-byte
                            // integer.
                            result.Write(types[i] switch
                            {
                                "uniqueidentifier" => new byte[] { 0x24, 16 },
                                "int" => new byte[] { 0x26, 4 },
                                "integer" => new byte[] { 0x26, 8 },
                                "bit" => new byte[] { 0x68, 1 },
                                _ => new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }, // nvarchar(4000)
                            });
                            WriteBVarChar(result, reader.GetName(i));
                        }
                        for (; hasRow; hasRow = reader.Read(), count++)
                        {
                            result.Write((byte)0xD1);
                            for (var i = 0; i < types.Length; i++)
                            {
                                var isNull = reader.IsDBNull(i);
                                switch (types[i])
                                {
                                    case "uniqueidentifier":
                                        result.Write((byte)(isNull ? 0 : 16));
                                        if (!isNull) result.Write(Guid.Parse(reader.GetString(i)).ToByteArray());
                                        break;
                                    case "int":
                                        result.Write((byte)(isNull ? 0 : 4));
                                        if (!isNull) result.Write(reader.GetInt32(i));
                                        break;
                                    case "integer":
                                        result.Write((byte)(isNull ? 0 : 8));
                                        if (!isNull) result.Write(reader.GetInt64(i));
                                        break;
                                    case "bit":
                                        result.Write((byte)(isNull ? 0 : 1));
                                        if (!isNull) result.Write(reader.GetBoolean(i));
                                        break;
                                    default:
                                        var text = isNull ? null : Encoding.Unicode.GetBytes(reader.GetString(i));
                                        result.Write((ushort)(text?.Length ?? 0xFFFF));
                                        if (!isNull) result.Write(text);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors carry 50000 plus the SQLite error code, or 50000 alone, always with class
                // 16, not the error numbers SQL Server uses.
                Error(reply, e is SqliteException s ? 50000 + s.SqliteErrorCode : 50000, e.Message, done);
                return;
            }
            reply.Write(((MemoryStream)result.BaseStream).ToArray());
            Done(reply, done, 0x10, count);
        }

        static List<SqliteParameter> ReadParameters(byte[] message, int position)
        {
            var parameters = new List<SqliteParameter>();
            while (position < message.Length)
            {
                var name = Encoding.Unicode.GetString(message, position + 1, 2 * message[position]);
                position += 2 + 2 * message[position]; // name, then its status flags
                var type = message[position];
                object value;
                if (type == 0xE7) // nvarchar: max length, collation, then the length of the value in bytes
                {
                    var length = BitConverter.ToUInt16(message, position + 8);
                    position += 10;
                    value = length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(message, position, length);
                    position += length == 0xFFFF ? 0 : length;
                }
                else if (type == 0x24) // uniqueidentifier, stored as upper case text
                {
                    var length = message[position + 2];
                    position += 3;
                    value = length == 0 ? DBNull.Value : new Guid(message.AsSpan(position, 16)).ToString().ToUpperInvariant();
                    position += length;
                }
                else
                {
                    // Only nvarchar and uniqueidentifier parameters are read. Any other type
                    // throws, which ends the connection, where SQL Server accepts its other
                    // parameter types too.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
                }
                parameters.Add(new SqliteParameter(name, value));
            }
            return parameters;
        }

        static byte[] Read(Stream stream, out byte type, out bool reset)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            reset = false;
            do
            {
                stream.ReadExactly(header);
                if (body.Length == 0)
                {
                    type = header[0];
                    reset = (header[1] & 0x08) != 0;
                }
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                body.Write(payload);
            } while ((header[1] & 0x01) == 0);
            return body.ToArray();
        }

        static void Send(Stream stream, byte[] data)
        {
            const int size = 4096 - 8;
            var offset = 0;
            do
            {
                var length = Math.Min(size, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = 1;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            } while (offset < data.Length);
        }

        static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> body)
        {
            var content = new BinaryWriter(new MemoryStream());
            body(content);
            var bytes = ((MemoryStream)content.BaseStream).ToArray();
            writer.Write(token);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        static void Error(BinaryWriter writer, int number, string message, byte done)
        {
            Token(writer, 0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1); // state
                t.Write((byte)16); // class
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(t, "");
                WriteBVarChar(t, "");
                t.Write(1);
            });
            Done(writer, done, 0x02, 0);
        }

        static void Done(BinaryWriter writer, byte token, ushort status, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}

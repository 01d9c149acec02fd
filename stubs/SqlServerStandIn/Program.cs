// Stands in for SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that speaks the part of the
// protocol that System.Data.SqlClient uses for this library's copies, and does the real work in SQLite.
// Database N is the file <data folder>/N.db; a connection attaches its login database first, then every other one.
// Run: dotnet run --project stubs/SqlServerStandIn -- <port> <data folder>
using System;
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
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + " over " + Path.GetFullPath(args[1]));
            Serve(listener, args[1]);
        }

        public static void Serve(TcpListener listener, string folder)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Handle(client, folder)) { IsBackground = true }.Start();
            }
        }

        private static void Handle(TcpClient client, string folder)
        {
            using (client)
            using (SqliteConnection db = new SqliteConnection("Data Source=:memory:"))
            {
                NetworkStream stream = client.GetStream();
                string bulkTable = null;
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = Receive(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                        try
                        {
                            if (type == 0x12)
                            {
                                // PRELOGIN: encryption not supported
                                writer.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                            }
                            else if (type == 0x10)
                            {
                                // Only the database name is read from the login packet, and the
                                // reply at 106 accepts the login whatever name and password were
                                // sent, unlike SQL Server, which checks both and refuses a bad
                                // login.
                                string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                                db.Open();
                                foreach (string file in Directory.GetFiles(folder, "*.db").OrderBy(file => Path.GetFileNameWithoutExtension(file) != database))
                                {
                                    Execute(db, "ATTACH DATABASE '" + file.Replace("'", "''") + "' AS [" + Path.GetFileNameWithoutExtension(file) + "]");
                                }

                                writer.Write(new byte[] { 0xAD, 0x0C, 0x00, 0x01, 0x74, 0x00, 0x00, 0x04, 0x01, 0x53, 0x00, 0x10, 0x00, 0x00, 0x00 });
                                Done(writer, 0, 0);
                            }
                            else if (type == 0x0E)
                            {
                                // transaction request: 5 begin, 7 commit, 8 rollback
                                ushort request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
                                Query(db, request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", writer);
                            }
                            else if (type == 0x07)
                            {
                                BulkLoad(db, bulkTable, message, writer);
                            }
                            else if (type == 0x06)
                            {
                                // The reply to an attention message only acknowledges it. Each
                                // request here is answered in full before the next message is
                                // read, so there is nothing to cancel.
                                Done(writer, 0x20, 0);
                            }
                            else
                            {
                                int headers = BitConverter.ToInt32(message, 0);
                                string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                                Match insertBulk = Regex.Match(sql, @"^insert bulk (.+?) \(");
                                Match preamble = Regex.Match(sql, @"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF");
                                if (insertBulk.Success)
                                {
                                    bulkTable = insertBulk.Groups[1].Value;
                                    Done(writer, 0, 0);
                                }
                                else if (preamble.Success)
                                {
                                    // SqlBulkCopy's questions: @@trancount, the table's columns, and a collation row per column
                                    Query(db, "SELECT 0", writer);
                                    int columns = Query(db, "SELECT * FROM " + preamble.Groups[1].Value + " WHERE 0", writer);
                                    // The collation rows are all NULL, one per column, unlike SQL
                                    // Server, which reports each column's real collation details.
                                    Query(db, string.Join(" UNION ALL ", Enumerable.Repeat("SELECT NULL, NULL, NULL, NULL", columns)), writer);
                                }
                                else
                                {
                                    // Any other batch runs as SQLite SQL, not T-SQL, so a source
                                    // query must be written in SQLite's dialect. Tables in other
                                    // databases are named as [Src].Items, which works because
                                    // every file is attached under its own name.
                                    Query(db, sql, writer);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            reply.SetLength(0);
                            Error(writer, exception.Message);
                        }

                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(4088, reply.Length - offset);
                byte status = (byte)(offset + length == reply.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 0, 0 });
                stream.Write(reply, offset, length);
                offset += length;
            }
            while (offset < reply.Length);
        }

        private static void Execute(SqliteConnection db, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, db))
            {
                command.ExecuteNonQuery();
            }
        }

        // Runs the SQL and writes each result set as COLMETADATA, ROW and DONE tokens; returns the last one's column count.
        private static int Query(SqliteConnection db, string sql, BinaryWriter writer)
        {
            int columns = 0;
            using (SqliteCommand command = new SqliteCommand(sql, db))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }

                    columns = reader.FieldCount;
                    byte[] types = new byte[columns];
                    writer.Write((byte)0x81);
                    writer.Write((ushort)columns);
                    for (int i = 0; i < columns; i++)
                    {
                        string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                        // Each column is reported as one of only three kinds: 8-byte integer if
                        // the declared type contains INT, 8-byte float for REAL, FLOA or DOUB, and
                        // text for everything else. SQL Server reports each column's actual type,
                        // length and precision.
                        types[i] = declared.Contains("INT") ? (byte)0x26 : declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") ? (byte)0x6D : (byte)0xE7;
                        writer.Write(0);
                        writer.Write((ushort)0x0001);
                        writer.Write(types[i] == 0xE7 ? new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 } : new byte[] { types[i], 0x08 });
                        writer.Write((byte)reader.GetName(i).Length);
                        writer.Write(reader.GetName(i).ToCharArray());
                    }

                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        writer.Write((byte)0xD1);
                        for (int i = 0; i < columns; i++)
                        {
                            object value = reader.GetValue(i);
                            if (types[i] == 0xE7)
                            {
                                byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                                writer.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                                writer.Write(text ?? new byte[0]);
                            }
                            else if (value is DBNull)
                            {
                                writer.Write((byte)0);
                            }
                            else
                            {
                                writer.Write((byte)8);
                                writer.Write(types[i] == 0x26 ? BitConverter.GetBytes(Convert.ToInt64(value)) : BitConverter.GetBytes(Convert.ToDouble(value)));
                            }
                        }
                    }

                    Done(writer, 0x10, rows);
                }
                while (reader.NextResult());

                if (columns == 0)
                {
                    Done(writer, reader.RecordsAffected < 0 ? (ushort)0 : (ushort)0x10, reader.RecordsAffected);
                }
            }

            return columns;
        }

        // A bulk load: COLMETADATA as the preamble gave it, then ROW tokens, inserted all or none.
        private static void BulkLoad(SqliteConnection db, string table, byte[] message, BinaryWriter writer)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.ReadByte();
            byte[] types = new byte[reader.ReadUInt16()];
            string[] names = new string[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                reader.ReadBytes(6);
                types[i] = reader.ReadByte();
                reader.ReadBytes(types[i] == 0xE7 ? 7 : 1);
                names[i] = new string(reader.ReadChars(reader.ReadByte()));
            }

            long rows = 0;
            Execute(db, "SAVEPOINT bulk");
            try
            {
                using (SqliteCommand command = new SqliteCommand("INSERT INTO " + table + " ([" + string.Join("], [", names) + "]) VALUES (" + string.Join(", ", names.Select((name, i) => "$p" + i)) + ")", db))
                {
                    for (; reader.ReadByte() == 0xD1; rows++)
                    {
                        command.Parameters.Clear();
                        for (int i = 0; i < types.Length; i++)
                        {
                            int length = types[i] == 0xE7 ? reader.ReadUInt16() : reader.ReadByte();
                            object value = length == 0xFFFF || length == 0 && types[i] != 0xE7 ? DBNull.Value : types[i] == 0xE7 ? Encoding.Unicode.GetString(reader.ReadBytes(length)) : types[i] == 0x26 ? reader.ReadInt64() : reader.ReadDouble();
                            command.Parameters.AddWithValue("$p" + i, value);
                        }

                        command.ExecuteNonQuery();
                    }
                }

                Execute(db, "RELEASE bulk");
            }
            catch
            {
                Execute(db, "ROLLBACK TO bulk");
                Execute(db, "RELEASE bulk");
                throw;
            }

            Done(writer, 0x10, rows);
        }

        private static void Done(BinaryWriter writer, ushort status, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }

        private static void Error(BinaryWriter writer, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + 2 * message.Length));
            // Every failure is sent with the same error number 50000, state 1 and severity 16,
            // carrying the SQLite message, unlike SQL Server, which sends the number and severity
            // of the actual error.
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(message.ToCharArray());
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write(0);
            Done(writer, 0x02, 0);
        }
    }
}

// Stand-in for SQL Server, which cannot be had here: a TDS endpoint ([MS-TDS]) on 127.0.0.1 that
// does for NorveTro's two statements what SQL Server does.
// Usage: SqlServer.exe <data folder> <port> (port 0 takes a free one); it prints the port it listens on.
// Each database is a file <name>.mdf in the data folder. Statements come as sp_executesql calls:
//   BACKUP DATABASE [name] TO DISK = @file WITH INIT, CHECKSUM, STATS = n
//     writes the database file to @file with a header and a SHA-256 checksum (INIT replaces the file);
//   RESTORE VERIFYONLY FROM DISK = @file [WITH CHECKSUM]
//     reads the file back and checks its header, length and checksum.
// Failures end in SQL Server's error messages; any other statement is refused with an error.
// Windows sign-in is not rebuilt: whatever LOGIN7 carries is accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Backups are written with this marker in a layout of this program's own, not the Microsoft
    /// Tape Format that SQL Server writes, so SQL Server itself would not read these files.
    /// </summary>
    internal static class Program
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("STANDIN-BAK1");
        private static string data;

        private static void Main(string[] args)
        {
            data = Path.GetFullPath(args[0]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Read(stream, out type)) != null)
                    {
                        var reply = new Reply();
                        if (type == 0x12) PreLogin(reply);
                        else if (type == 0x10) Login(reply);
                        else if (type == 0x03) Rpc(message, reply);
                        else if (type == 0x06) reply.Done(0xFD, 0x20);
                        else
                        {
                            // Any other packet type, a plain SQL batch included, is answered with
                            // an error here, whereas SQL Server runs batches.
                            reply.Message(0xAA, 40000, 16, "Only BACKUP DATABASE and RESTORE VERIFYONLY are served here.");
                            reply.Done(0xFD, 0x02);
                        }
                        reply.Send(stream);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Reads one message, which may span several packets; null at the end of the stream.</summary>
        private static byte[] Read(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                var body = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(buffer, done, count - done)) == 0) return null;
            return buffer;
        }

        private static void PreLogin(Reply reply)
        {
            // VERSION, ENCRYPTION = NOT_SUP, INSTOPT = 0, MARS = 0, then the terminator.
            var options = new[] { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            var tokens = new byte[] { 0, 1, 2, 4 };
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                reply.Bytes(tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
                offset += options[i].Length;
            }
            reply.Bytes(0xFF);
            foreach (var option in options) reply.Bytes(option);
        }

        private static void Login(Reply reply)
        {
            reply.EnvChange(1, "master", "");
            reply.Bytes(0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0);
            reply.EnvChange(4, "4096", "4096");
            var name = Encoding.Unicode.GetBytes("SqlServer stand-in");
            reply.Bytes(0xAD);
            reply.UShort(1 + 4 + 1 + name.Length + 4);
            reply.Bytes(1, 0x74, 0, 0, 4, (byte)(name.Length / 2));
            reply.Bytes(name);
            reply.Bytes(12, 0, 0x07, 0xD0);
            reply.Done(0xFD, 0);
        }

        /// <summary>Takes an sp_executesql call: the statement, its declarations, then named values.</summary>
        private static void Rpc(byte[] message, Reply reply)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadUInt32();
            var nameLength = r.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, string>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                values.Add(new KeyValuePair<string, string>(name, ReadValue(r)));
            }
            try
            {
                // Only sp_executesql is run; SQL Server would run whatever stored procedure the
                // RPC names.
                if (procedure != "sp_executesql" || values.Count == 0) throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
                var parameters = values.Skip(2).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
                Execute(values[0].Value, parameters, reply);
                reply.Done(0xFE, 0);
            }
            catch (SqlError error)
            {
                reply.Message(0xAA, error.Number, 16, error.Message);
                if (error.Terminating != null) reply.Message(0xAA, 3013, 16, error.Terminating);
                reply.Done(0xFE, 0x02);
            }
        }

        private static string ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            if (type != 0xE7 && type != 0xEF) throw new IOException("Unsupported parameter type " + type);
            var maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;) text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static void Execute(string statement, Dictionary<string, string> parameters, Reply reply)
        {
            var sql = Regex.Replace(statement ?? "", @"\s+", " ").Trim().TrimEnd(';');
            var backup = Regex.Match(sql, @"^BACKUP DATABASE (\[(?:[^\]]|\]\])+\]|\w+) TO DISK = @(\w+)(?: WITH (.+))?$", RegexOptions.IgnoreCase);
            var verify = Regex.Match(sql, @"^RESTORE VERIFYONLY FROM DISK = @(\w+)(?: WITH (.+))?$", RegexOptions.IgnoreCase);
            if (backup.Success)
            {
                var name = backup.Groups[1].Value.StartsWith("[") ? backup.Groups[1].Value.Trim('[', ']').Replace("]]", "]") : backup.Groups[1].Value;
                Backup(name, Parameter(parameters, backup.Groups[2].Value), Options(backup.Groups[3].Value), reply);
            }
            else if (verify.Success)
            {
                Verify(Parameter(parameters, verify.Groups[1].Value), reply);
            }
            else
            {
                throw new SqlError(40000, "Only BACKUP DATABASE and RESTORE VERIFYONLY are served here: " + sql);
            }
        }

        private static string Parameter(Dictionary<string, string> parameters, string name)
        {
            string value;
            if (!parameters.TryGetValue("@" + name, out value)) throw new SqlError(137, "Must declare the scalar variable \"@" + name + "\".");
            return value;
        }

        private static Dictionary<string, string> Options(string with)
        {
            return with.Split(',').Select(o => o.Split('=')).Where(o => o[0].Trim() != "")
                .ToDictionary(o => o[0].Trim().ToUpperInvariant(), o => o.Length > 1 ? o[1].Trim() : "");
        }

        private static void Backup(string database, string file, Dictionary<string, string> options, Reply reply)
        {
            const string terminating = "BACKUP DATABASE is terminating abnormally.";
            var source = Directory.GetFiles(data, "*.mdf").FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), database, StringComparison.OrdinalIgnoreCase));
            if (source == null)
                throw new SqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.", terminating);
            // SQL Server's default, NOINIT, appends a new backup set to an existing file; here an
            // existing file without INIT is refused.
            if (!options.ContainsKey("INIT") && File.Exists(file))
                throw new SqlError(4208, "The stand-in keeps one backup set per file; use WITH INIT to replace " + file + ".", terminating);
            var content = File.ReadAllBytes(source);
            var name = Encoding.UTF8.GetBytes(database);
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(Magic);
            w.Write(name.Length);
            w.Write(name);
            w.Write((long)content.Length);
            w.Write(content);
            // This SHA-256 over all preceding bytes is written whether or not CHECKSUM is asked
            // for, unlike SQL Server, where CHECKSUM turns on its own page and backup checksums.
            using (var sha = SHA256.Create()) w.Write(sha.ComputeHash(body.ToArray()));
            try
            {
                File.WriteAllBytes(file, body.ToArray());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                // The operating system error number is fixed at 5 here (and at 2 in Verify)
                // whatever exception occurred, while SQL Server reports the actual error.
                throw new SqlError(3201, "Cannot open backup device '" + file + "'. Operating system error 5(" + ex.Message + ").", terminating);
            }
            string stats;
            if (options.TryGetValue("STATS", out stats))
            {
                var step = int.TryParse(stats, out var n) && n > 0 ? n : 10;
                for (var percent = step; percent <= 100; percent += step) reply.Message(0xAB, 3211, 0, percent + " percent processed.");
            }
            // Pages are derived from the .mdf size in 8 KB steps, so 20000 bytes give 3 pages; SQL
            // Server counts the pages it actually backed up.
            var pages = (content.Length + 8191) / 8192;
            reply.Message(0xAB, 4035, 0, "Processed " + pages + " pages for database '" + database + "', file '" + database + "' on file 1.");
            reply.Message(0xAB, 3014, 0, "BACKUP DATABASE successfully processed " + pages + " pages.");
        }

        private static void Verify(string file, Reply reply)
        {
            const string terminating = "VERIFY DATABASE is terminating abnormally.";
            byte[] backup;
            try
            {
                backup = File.ReadAllBytes(file);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                throw new SqlError(3201, "Cannot open backup device '" + file + "'. Operating system error 2(" + ex.Message + ").", terminating);
            }
            var formed = backup.Length > Magic.Length + 4 + 8 + 32 && backup.Take(Magic.Length).SequenceEqual(Magic);
            if (formed)
            {
                var nameLength = BitConverter.ToInt32(backup, Magic.Length);
                var at = Magic.Length + 4 + nameLength;
                formed = nameLength >= 0 && at + 8 <= backup.Length && at + 8 + BitConverter.ToInt64(backup, at) + 32 == backup.Length;
            }
            if (!formed)
                throw new SqlError(3241, "The media family on device '" + file + "' is incorrectly formed. SQL Server cannot process this media family.", terminating);
            using (var sha = SHA256.Create())
                if (!sha.ComputeHash(backup, 0, backup.Length - 32).SequenceEqual(backup.Skip(backup.Length - 32)))
                    throw new SqlError(3189, "Damage to the backup set was detected.", terminating);
            reply.Message(0xAB, 3262, 0, "The backup set on file 1 is valid.");
        }

        private sealed class SqlError : Exception
        {
            internal readonly int Number;
            internal readonly string Terminating;

            internal SqlError(int number, string message, string terminating = null) : base(message)
            {
                Number = number;
                Terminating = terminating;
            }
        }

        /// <summary>A token stream under construction, sent as packets of up to 4096 bytes.</summary>
        private sealed class Reply
        {
            private readonly MemoryStream body = new MemoryStream();

            internal void Bytes(params byte[] bytes) => body.Write(bytes, 0, bytes.Length);

            internal void UShort(int value) => Bytes((byte)value, (byte)(value >> 8));

            private void Text(string text, bool wide)
            {
                if (wide) UShort(text.Length); else Bytes((byte)text.Length);
                Bytes(Encoding.Unicode.GetBytes(text));
            }

            internal void EnvChange(byte type, string value, string old)
            {
                Bytes(0xE3);
                UShort(1 + 1 + value.Length * 2 + 1 + old.Length * 2);
                Bytes(type);
                Text(value, false);
                Text(old, false);
            }

            /// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
            internal void Message(byte token, int number, byte severity, string text)
            {
                const string server = "STANDIN";
                Bytes(token);
                UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
                Bytes(BitConverter.GetBytes(number));
                Bytes(1, severity);
                Text(text, true);
                Text(server, false);
                Text("", false);
                Bytes(BitConverter.GetBytes(1));
            }

            /// <summary>DONE (0xFD) or DONEPROC (0xFE) with its status.</summary>
            internal void Done(byte token, int status)
            {
                Bytes(token);
                UShort(status);
                UShort(0);
                Bytes(new byte[8]);
            }

            internal void Send(Stream stream)
            {
                var all = body.ToArray();
                var at = 0;
                byte id = 1;
                bool last;
                do
                {
                    var size = Math.Min(4096 - 8, all.Length - at);
                    last = at + size == all.Length;
                    var packet = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 };
                    stream.Write(packet, 0, packet.Length);
                    stream.Write(all, at, size);
                    at += size;
                } while (!last);
            }
        }
    }
}

// Stand-in for SQL Server. It speaks as much TDS as System.Data.SqlClient uses to open a connection
// and run a parameterized INSERT through sp_executesql: no encryption, any login, and parameters of
// types varchar, nvarchar and datetime, inside a transaction or not. Each inserted row is appended as a
// line to the rows file, at once or when its transaction commits: the table, then column=value for each
// column, tab separated. Anything else is answered with an error.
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

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, TransactionManager = 0x0E, TabularResult = 0x04;
        private const byte DoneToken = 0xFD, DoneProcToken = 0xFE;
        private const ushort BeginTransaction = 5, CommitTransaction = 7, RollbackTransaction = 8;
        private const ushort DoneError = 0x02, DoneCount = 0x10, InsertCommand = 0xC3, ExecuteSqlProcId = 10;
        // Latin1_General_CI_AS: LCID 1033, code page 1252.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex Insert = new Regex(
            @"^\s*INSERT\s+INTO\s+([\w.\[\]]+)\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)\s*;?\s*$", RegexOptions.IgnoreCase);

        private readonly TcpListener listener;
        private readonly string rowsFile;
        private readonly object rowsLock = new object();
        private long transactionCount;

        public static void Main(string[] args)
        {
            using (new TdsServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, rows go to {1}", args[0], args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public TdsServer(int port, string rowsFile)
        {
            this.rowsFile = rowsFile;
            // Binds only to the loopback address, so unlike SQL Server it cannot be reached from
            // another machine.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                byte type;
                byte[] message;
                // Rows of the open transaction, or null outside one; a connection that ends drops them.
                List<string> transaction = null;
                while (ReadMessage(stream, out type, out message))
                {
                    var reply = new TdsWriter();
                    if (type == PreLogin)
                        PreLoginReply(reply);
                    else if (type == Login7)
                        LoginReply(reply);
                    else if (type == Rpc)
                        RpcReply(message, reply, transaction);
                    else if (type == TransactionManager)
                        transaction = TransactionReply(message, reply, transaction);
                    else
                        reply.Error("The stand-in takes no TDS message of type " + type + ".", DoneToken);
                    Send(stream, reply.ToArray());
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message: an 8-byte header each, whose status bit 1 marks the last.
        /// </summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header)) break;
                type = header[0];
                var packet = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, packet)) break;
                body.Write(packet, 0, packet.Length);
                if ((header[1] & 0x01) != 0)
                {
                    message = body.ToArray();
                    return true;
                }
            } while (true);
            message = null;
            return false;
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            try
            {
                for (int read = 0, count; read < buffer.Length; read += count)
                    if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// The replies are short enough for one packet.
        /// </summary>
        private static void Send(Stream stream, byte[] message)
        {
            var length = message.Length + 8;
            var header = new byte[] { TabularResult, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
            stream.Write(header, 0, header.Length);
            stream.Write(message, 0, message.Length);
        }

        /// <summary>
        /// Version and encryption options; encryption is not supported, so no TLS follows.
        /// </summary>
        private static void PreLoginReply(TdsWriter reply)
        {
            reply.Bytes(0x00, 0x00, 0x0B, 0x00, 0x06);
            reply.Bytes(0x01, 0x00, 0x11, 0x00, 0x01);
            reply.Bytes(0xFF);
            reply.Bytes(0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00);
            reply.Bytes(0x02);
        }

        private static void LoginReply(TdsWriter reply)
        {
            // The Login7 message is never read, and the reply carries only a collation change, the
            // login acknowledgement and DONE, where SQL Server also reports changes of database,
            // language and packet size.
            reply.Bytes(0xE3);
            reply.UShort(3 + Collation.Length);
            reply.Bytes(0x07, (byte)Collation.Length);
            reply.Bytes(Collation);
            reply.Bytes(0x00);

            const string name = "SQL Server stand-in";
            reply.Bytes(0xAD);
            reply.UShort(10 + name.Length * 2);
            reply.Bytes(0x01, 0x74, 0x00, 0x00, 0x04);
            reply.BVarChar(name);
            reply.Bytes(0x0F, 0x00, 0x00, 0x00);
            reply.Done(DoneToken, 0, 0, 0);
        }

        /// <summary>
        /// Begin, commit or rollback of the connection's one transaction; returns the rows it then holds.
        /// </summary>
        private List<string> TransactionReply(byte[] message, TdsWriter reply, List<string> transaction)
        {
            var request = new TdsReader(message);
            request.Skip(request.Int() - 4);
            var requestType = request.UShort();
            if (requestType == BeginTransaction && transaction == null)
            {
                reply.TransactionChange(8, Interlocked.Increment(ref transactionCount));
                transaction = new List<string>();
            }
            else if ((requestType == CommitTransaction || requestType == RollbackTransaction) && transaction != null)
            {
                if (requestType == CommitTransaction)
                    lock (rowsLock)
                    {
                        File.AppendAllLines(rowsFile, transaction);
                    }
                reply.TransactionChange(requestType == CommitTransaction ? (byte)9 : (byte)10, 0);
                transaction = null;
            }
            else
            {
                reply.Error("The stand-in takes begin, commit and rollback of one transaction at a time.", DoneToken);
                return transaction;
            }
            reply.Done(DoneToken, 0, 0, 0);
            return transaction;
        }

        private void RpcReply(byte[] message, TdsWriter reply, List<string> transaction)
        {
            try
            {
                var request = new TdsReader(message);
                request.Skip(request.Int() - 4);
                var nameLength = request.UShort();
                var isExecuteSql = nameLength == 0xFFFF
                    ? request.UShort() == ExecuteSqlProcId
                    : request.Text(nameLength).EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase);
                if (!isExecuteSql)
                    throw new NotSupportedException("The stand-in runs no procedure but sp_executesql.");
                request.UShort();

                var parameters = new List<KeyValuePair<string, object>>();
                while (!request.AtEnd)
                {
                    var name = request.Text(request.Byte());
                    request.Byte();
                    parameters.Add(new KeyValuePair<string, object>(name, request.Value()));
                }

                // Only the statement text and the values are used: the declaration string that
                // sp_executesql takes as its second parameter is skipped, so declared parameter
                // types are not checked as SQL Server checks them.
                var statement = Insert.Match((string)parameters[0].Value);
                if (!statement.Success)
                    throw new NotSupportedException("The stand-in runs no statement but INSERT INTO t (columns) VALUES (@parameters).");
                var values = parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                var columns = statement.Groups[2].Value.Split(',').Select(c => c.Trim()).ToArray();
                var names = statement.Groups[3].Value.Split(',').Select(v => v.Trim()).ToArray();
                // No table or column is checked against a schema, so any name the pattern accepts
                // is written, where SQL Server rejects an unknown table or column.
                if (columns.Length != names.Length || names.Any(n => !values.ContainsKey(n)))
                    throw new NotSupportedException("Each column takes one parameter that the call sends.");

                var row = statement.Groups[1].Value + string.Concat(columns.Select((c, i) => "\t" + c + "=" + Format(values[names[i]])));
                if (transaction != null)
                    transaction.Add(row);
                else
                    lock (rowsLock)
                    {
                        File.AppendAllText(rowsFile, row + Environment.NewLine);
                    }
                reply.Done(DoneProcToken, DoneCount, InsertCommand, 1);
            }
            catch (Exception ex)
            {
                reply.Error(ex.Message, DoneProcToken);
            }
        }

        private static string Format(object value)
        {
            if (value == null) return "NULL";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private class TdsReader
        {
            private readonly byte[] data;
            private int position;

            public TdsReader(byte[] data)
            {
                this.data = data;
            }

            public bool AtEnd => position >= data.Length;

            public void Skip(int count) => position += count;

            public byte Byte() => data[position++];

            public ushort UShort() => (ushort)(Byte() | Byte() << 8);

            public int Int() => UShort() | UShort() << 16;

            public byte[] Bytes(int count)
            {
                var bytes = new byte[count];
                Array.Copy(data, position, bytes, 0, count);
                position += count;
                return bytes;
            }

            public string Text(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

            /// <summary>
            /// TYPE_INFO, then the value: NVARCHAR and VARCHAR up to 8000 bytes, and DATETIMN of 8 bytes.
            /// </summary>
            public object Value()
            {
                var type = Byte();
                switch (type)
                {
                    case 0xE7: // NVARCHAR
                    case 0xA7: // BIGVARCHAR
                        // String parameters of a (max) type are refused here, while SQL Server
                        // takes them.
                        if (UShort() == 0xFFFF) throw new NotSupportedException("The stand-in takes no (max) types.");
                        var collation = Bytes(5);
                        var size = UShort();
                        if (size == 0xFFFF) return null;
                        var bytes = Bytes(size);
                        if (type == 0xE7) return Encoding.Unicode.GetString(bytes);
                        var lcid = collation[0] | collation[1] << 8 | (collation[2] & 0x0F) << 16;
                        return Encoding.GetEncoding(new CultureInfo(lcid).TextInfo.ANSICodePage).GetString(bytes);
                    case 0x6F: // DATETIMN
                        Byte();
                        var length = Byte();
                        if (length == 0) return null;
                        if (length != 8) throw new NotSupportedException("The stand-in takes datetime, not smalldatetime.");
                        var days = Int();
                        var ticks = (uint)Int();
                        return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
                    default:
                        throw new NotSupportedException("The stand-in takes no parameter of TDS type 0x" + type.ToString("X2") + ".");
                }
            }
        }

        private class TdsWriter
        {
            private readonly MemoryStream data = new MemoryStream();

            public byte[] ToArray() => data.ToArray();

            public void Bytes(params byte[] bytes) => data.Write(bytes, 0, bytes.Length);

            public void UShort(int value) => Bytes((byte)value, (byte)(value >> 8));

            public void Int(int value) => Bytes((byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24));

            public void BVarChar(string text)
            {
                Bytes((byte)text.Length);
                Bytes(Encoding.Unicode.GetBytes(text));
            }

            public void Done(byte token, ushort status, ushort command, long count)
            {
                Bytes(token);
                UShort(status);
                UShort(command);
                Int((int)count);
                Int((int)(count >> 32));
            }

            /// <summary>
            /// ENVCHANGE of a transaction: the new descriptor on begin; commit and rollback send none.
            /// </summary>
            public void TransactionChange(byte type, long descriptor)
            {
                Bytes(0xE3);
                UShort(descriptor != 0 ? 11 : 3);
                Bytes(type);
                if (descriptor != 0)
                {
                    Bytes(8);
                    Int((int)descriptor);
                    Int((int)(descriptor >> 32));
                }
                else
                    Bytes(0);
                Bytes(0);
            }

            /// <summary>
            /// ERROR token of severity 16, then the closing DONE that marks the error.
            /// </summary>
            public void Error(string message, byte doneToken)
            {
                Bytes(0xAA);
                UShort(14 + message.Length * 2);
                Int(50000);
                Bytes(0x01, 0x10);
                UShort(message.Length);
                Bytes(Encoding.Unicode.GetBytes(message));
                Bytes(0x00, 0x00);
                Int(1);
                Done(doneToken, DoneError, 0, 0);
            }
        }
    }
}

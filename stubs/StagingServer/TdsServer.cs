// Stand-in for SQL Server (see README): the TDS 7.4 messages System.Data.SqlClient exchanges with
// encryption off - PRELOGIN, LOGIN7, SQL batches and RPC requests - answered from a Session over SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StagingServer
{
    public sealed class TdsServer : IDisposable
    {
        private TcpListener listener;

        public TdsServer(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
        }

        public string DataFolder { get; private set; }
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one.</summary>
        public void Start(int port)
        {
            // Only the loopback address is listened on, whereas SQL Server can accept clients from
            // other machines.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var connection = new TdsConnection(client.GetStream(), DataFolder))
            {
                try { connection.Run(); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>An error sent back as an ERROR token.</summary>
    public class TdsError : Exception
    {
        public TdsError(int number, string message) : base(message) { Number = number; }
        public int Number { get; private set; }
    }

    /// <summary>A parameter of an RPC request.</summary>
    public class RpcParameter
    {
        public string Name;
        public bool IsOutput;
        public object Value;
    }

    /// <summary>One result set: column names and rows of long, double, string, DateTime or null.</summary>
    public class ResultSet
    {
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    internal sealed class TdsConnection : IDisposable
    {
        private const byte SQL_BATCH = 0x01, RPC = 0x03, REPLY = 0x04, ATTENTION = 0x06, LOGIN7 = 0x10, PRELOGIN = 0x12;
        private const int PACKET_SIZE = 4096;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        // Latin1_General, case-insensitive, sort id 52 (code page 1252)
        private static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime DAY_ZERO = new DateTime(1, 1, 1), DATETIME_ZERO = new DateTime(1900, 1, 1);

        private readonly Stream stream;
        private readonly string dataFolder;
        private Session session;
        private MemoryStream output = new MemoryStream();

        public TdsConnection(Stream stream, string dataFolder)
        {
            this.stream = stream;
            this.dataFolder = dataFolder;
        }

        public void Run()
        {
            while (true)
            {
                byte type;
                var message = ReadMessage(out type);
                if (message == null)
                    return;
                switch (type)
                {
                    case PRELOGIN: PreLogin(); break;
                    case LOGIN7: Login(message); break;
                    case SQL_BATCH: Batch(message); break;
                    case RPC: Rpc(message); break;
                    // Each request finishes before the next message is read, so an attention only
                    // gets its acknowledging DONE; SQL Server would cancel the request still
                    // running.
                    case ATTENTION: Done(0xFD, DONE_ATTN, 0); break;
                    default: Error(new TdsError(40000, "Unsupported TDS message type " + type)); Done(0xFD, DONE_ERROR, 0); break;
                }
                Flush();
            }
        }

        #region Packets

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(header))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private void Flush()
        {
            var data = output.ToArray();
            output = new MemoryStream();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PACKET_SIZE - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { REPLY, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }

        #endregion

        #region Login

        /// <summary>
        /// Encryption is always answered as not supported, so a client that requires encryption
        /// cannot connect, unlike SQL Server, which can offer TLS.
        /// </summary>
        private void PreLogin()
        {
            // options VERSION and ENCRYPTION (2 = not supported), then the terminator; offsets count from the start
            Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
        }

        private void Login(byte[] login)
        {
            // Only the database name is read from LOGIN7; user name and password are not checked,
            // unlike SQL Server, and a database folder that does not exist is created instead of
            // the login being refused.
            var database = LoginString(login, 68);
            if (string.IsNullOrEmpty(database))
                database = "master";
            session = new Session(Path.Combine(dataFolder, database));

            EnvChange(1, Chars(database), Chars("master"));
            EnvChange(7, Bytes(COLLATION), Bytes(new byte[0]));
            // The packet size is fixed at 4096 whatever size the client asked for, whereas SQL
            // Server uses the size the client requested.
            EnvChange(4, Chars(PACKET_SIZE.ToString()), Chars(PACKET_SIZE.ToString()));
            var name = Encoding.Unicode.GetBytes("StagingServer");
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            ack.WriteByte((byte)(name.Length / 2));
            ack.Write(name, 0, name.Length);
            ack.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
            Write((byte)0xAD);
            Write((ushort)ack.Length);
            Write(ack.ToArray());
            Done(0xFD, 0, 0);
        }

        private static string LoginString(byte[] login, int position)
        {
            int offset = BitConverter.ToUInt16(login, position), length = BitConverter.ToUInt16(login, position + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(1 + newValue.Length + oldValue.Length));
            Write(type);
            Write(newValue);
            Write(oldValue);
        }

        private static byte[] Chars(string s)
        {
            var result = new byte[1 + s.Length * 2];
            result[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, result, 1);
            return result;
        }

        private static byte[] Bytes(byte[] b)
        {
            var result = new byte[1 + b.Length];
            result[0] = (byte)b.Length;
            b.CopyTo(result, 1);
            return result;
        }

        #endregion

        #region Requests

        private static int SkipAllHeaders(byte[] message)
        {
            return (int)BitConverter.ToUInt32(message, 0);
        }

        private void Batch(byte[] message)
        {
            int start = SkipAllHeaders(message);
            var sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            try
            {
                var results = session.Execute(sql, new List<RpcParameter>());
                SendInfo();
                foreach (var result in results)
                    SendResult(result, 0xFD);
                Done(0xFD, DONE_COUNT, session.Changes);
            }
            catch (Exception e)
            {
                SendInfo();
                Error(e);
                Done(0xFD, DONE_ERROR, 0);
            }
        }

        private void Rpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = SkipAllHeaders(message);
            while (reader.BaseStream.Position < message.Length)
            {
                string name;
                int nameLength = reader.ReadUInt16();
                if (nameLength == 0xFFFF)
                {
                    int procId = reader.ReadUInt16();
                    // Among procedure IDs only sp_executesql is known; any other ID becomes a name
                    // such as #11 that normally matches no saved procedure and so fails with error
                    // 2812, while SQL Server would run it.
                    name = procId == 10 ? "sp_executesql" : "#" + procId;
                }
                else
                    name = Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
                reader.ReadUInt16(); // option flags
                var parameters = new List<RpcParameter>();
                while (reader.BaseStream.Position < message.Length && !IsBatchFlag(message[reader.BaseStream.Position]))
                {
                    var p = new RpcParameter();
                    p.Name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    p.IsOutput = (reader.ReadByte() & 0x01) != 0;
                    p.Value = ReadValue(reader);
                    parameters.Add(p);
                }
                if (reader.BaseStream.Position < message.Length)
                    reader.ReadByte(); // batch flag between RPCs
                RunProcedure(name, parameters);
            }
        }

        private static bool IsBatchFlag(byte b)
        {
            return b == 0x80 || b == 0xFF;
        }

        private void RunProcedure(string name, List<RpcParameter> parameters)
        {
            try
            {
                var outputs = new Dictionary<string, object>();
                var results = session.Call(name, parameters, outputs);
                SendInfo();
                foreach (var result in results)
                    SendResult(result, 0xFF);
                // Every RPC reports return status 0, whereas SQL Server would send the procedure's
                // RETURN value.
                Write((byte)0x79);
                Write(0);
                ushort ordinal = 0;
                foreach (var p in parameters)
                {
                    if (p.IsOutput)
                        ReturnValue(ordinal, p.Name, outputs.ContainsKey(p.Name) ? outputs[p.Name] : null);
                    ordinal++;
                }
                Done(0xFE, DONE_COUNT, session.Changes);
            }
            catch (Exception e)
            {
                SendInfo();
                Error(e);
                Done(0xFE, DONE_ERROR, 0);
            }
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            int fixedLength = -1, scale = 0;
            switch (type)
            {
                case 0x1F: return null;
                case 0x30: case 0x32: fixedLength = 1; break;
                case 0x34: fixedLength = 2; break;
                case 0x38: case 0x3A: case 0x3B: case 0x7A: fixedLength = 4; break;
                case 0x3C: case 0x3D: case 0x3E: case 0x7F: fixedLength = 8; break;
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: r.ReadByte(); break;
                case 0x6A: case 0x6C: r.ReadByte(); r.ReadByte(); scale = r.ReadByte(); break;
                case 0x28: break;
                case 0x29: case 0x2A: case 0x2B: scale = r.ReadByte(); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    {
                        int maxLength = r.ReadUInt16();
                        if (type != 0xA5 && type != 0xAD)
                            r.ReadBytes(5); // collation
                        var data = maxLength == 0xFFFF ? ReadPlp(r) : ReadUShortLength(r);
                        if (data == null)
                            return null;
                        if (type == 0xE7 || type == 0xEF)
                            return Encoding.Unicode.GetString(data);
                        // varchar values are decoded as Latin-1, whatever collation the client
                        // sent with them.
                        if (type == 0xA7 || type == 0xAF)
                            return Encoding.Latin1.GetString(data);
                        return data;
                    }
                default:
                    throw new TdsError(40001, "Unsupported parameter type 0x" + type.ToString("X2"));
            }
            int length = fixedLength >= 0 ? fixedLength : r.ReadByte();
            if (length == 0)
                return null;
            var b = r.ReadBytes(length);
            switch (type)
            {
                case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x26: case 0x68:
                    {
                        long v = 0;
                        for (int i = length - 1; i >= 0; i--)
                            v = (v << 8) | b[i];
                        return length == 1 ? v : length == 2 ? (short)v : length == 4 ? (int)v : v;
                    }
                case 0x3B: case 0x3E: case 0x6D:
                    return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x28:
                    return DAY_ZERO.AddDays(b[0] | b[1] << 8 | b[2] << 16).ToString("yyyy-MM-dd");
                case 0x3A:
                    return DATETIME_ZERO.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)).ToString("yyyy-MM-dd HH:mm:ss");
                case 0x3D: case 0x6F:
                    if (length == 4)
                        goto case 0x3A;
                    return DATETIME_ZERO.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.FFF").TrimEnd('.');
                case 0x2A:
                    {
                        long time = 0;
                        for (int i = length - 4; i >= 0; i--)
                            time = (time << 8) | b[i];
                        var date = DAY_ZERO.AddDays(b[length - 3] | b[length - 2] << 8 | b[length - 1] << 16);
                        return date.AddTicks(time * (long)Math.Pow(10, 7 - scale)).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF").TrimEnd('.');
                    }
                default:
                    // Decimal, numeric, money, smallmoney, uniqueidentifier, time and
                    // datetimeoffset parameters are read up to here and then rejected with error
                    // 40001, while SQL Server accepts them.
                    throw new TdsError(40001, "Unsupported parameter type 0x" + type.ToString("X2"));
            }
        }

        private static byte[] ReadUShortLength(BinaryReader r)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return data.ToArray();
        }

        #endregion

        #region Responses

        private void SendInfo()
        {
            foreach (var message in session.TakeMessages())
                Message(0xAB, 0, 0, message);
        }

        private void Error(Exception e)
        {
            var error = e as TdsError;
            // Any exception that is not a TdsError is sent as error 50000 with severity 16,
            // instead of the number and class SQL Server would give the failure.
            Message(0xAA, error != null ? error.Number : 50000, 16, e.Message);
        }

        private void Message(byte token, int number, byte severity, string text)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            w.Write(Chars("StagingServer"));
            w.Write((byte)0);
            w.Write(1);
            Write(token);
            Write((ushort)body.Length);
            Write(body.ToArray());
        }

        private void Done(byte token, ushort status, long count)
        {
            Write(token);
            Write(status);
            Write((ushort)0xC1);
            Write(count);
        }

        private enum ColumnType { BigInt, Float, Date, NVarChar }

        private static ColumnType TypeOf(IEnumerable<object> values)
        {
            var type = ColumnType.BigInt;
            bool any = false;
            foreach (var v in values)
            {
                if (v == null)
                    continue;
                any = true;
                if (v is DateTime)
                    return ColumnType.Date;
                if (v is double && type == ColumnType.BigInt)
                    type = ColumnType.Float;
                else if (!(v is long) && !(v is double))
                    return ColumnType.NVarChar;
            }
            return any ? type : ColumnType.NVarChar;
        }

        private void SendResult(ResultSet result, byte doneToken)
        {
            var types = new ColumnType[result.Columns.Count];
            // Column types are guessed from the returned values rather than taken from declared
            // types as in SQL Server, and only bigint, float, date or nvarchar(max) are sent; a
            // column that holds only nulls, or no rows, is sent as nvarchar.
            for (int c = 0; c < types.Length; c++)
                types[c] = TypeOf(result.Rows.ConvertAll(row => row[c]));
            Write((byte)0x81);
            Write((ushort)types.Length);
            for (int c = 0; c < types.Length; c++)
            {
                Write(0);
                Write((ushort)0x0001); // nullable
                WriteTypeInfo(types[c]);
                Write(Chars(result.Columns[c]));
            }
            foreach (var row in result.Rows)
            {
                Write((byte)0xD1);
                for (int c = 0; c < types.Length; c++)
                    WriteValue(types[c], row[c]);
            }
            Done(doneToken, DONE_MORE | DONE_COUNT, result.Rows.Count);
        }

        private void ReturnValue(ushort ordinal, string name, object value)
        {
            // An output parameter is typed from its value, not from the type the client declared,
            // so a null output always comes back as nvarchar.
            var type = TypeOf(new[] { value });
            Write((byte)0xAC);
            Write(ordinal);
            Write(Chars(name));
            Write((byte)0x01);
            Write(0);
            Write((ushort)0x0001);
            WriteTypeInfo(type);
            WriteValue(type, value);
        }

        private void WriteTypeInfo(ColumnType type)
        {
            switch (type)
            {
                case ColumnType.BigInt: Write(new byte[] { 0x26, 8 }); break;
                case ColumnType.Float: Write(new byte[] { 0x6D, 8 }); break;
                case ColumnType.Date: Write((byte)0x28); break;
                default: Write(new byte[] { 0xE7, 0xFF, 0xFF }); Write(COLLATION); break;
            }
        }

        private void WriteValue(ColumnType type, object value)
        {
            if (type == ColumnType.NVarChar)
            {
                if (value == null)
                {
                    Write(ulong.MaxValue);
                    return;
                }
                var data = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    Write(data.Length);
                    Write(data);
                }
                Write(0);
            }
            else if (value == null)
                Write((byte)0);
            else if (type == ColumnType.Date)
            {
                int days = (int)(((DateTime)value).Date - DAY_ZERO).TotalDays;
                Write(new byte[] { 3, (byte)days, (byte)(days >> 8), (byte)(days >> 16) });
            }
            else
            {
                Write((byte)8);
                Write(type == ColumnType.Float ? BitConverter.GetBytes(Convert.ToDouble(value)) : BitConverter.GetBytes((long)value));
            }
        }

        private void Write(byte[] b) { output.Write(b, 0, b.Length); }
        private void Write(byte b) { output.WriteByte(b); }
        private void Write(ushort v) { Write(BitConverter.GetBytes(v)); }
        private void Write(int v) { Write(BitConverter.GetBytes(v)); }
        private void Write(long v) { Write(BitConverter.GetBytes(v)); }
        private void Write(ulong v) { Write(BitConverter.GetBytes(v)); }

        #endregion

        public void Dispose()
        {
            if (session != null)
                session.Dispose();
        }
    }
}

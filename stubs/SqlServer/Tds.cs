// Part of the SQL Server stand-in (see Program.cs).
// TDS 7.4 wire format: packets, the request readers and the reply token writer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A T-SQL error as the server reports it: number and message, maybe followed by another.</summary>
    sealed class SqlError : Exception
    {
        public readonly int Number;
        public readonly SqlError Next;
        public SqlError(int number, string message, SqlError next = null) : base(message) { Number = number; Next = next; }
    }

    /// <summary>One received message: the packet type, the first packet's status, and the joined payload.</summary>
    sealed class TdsMessage
    {
        public byte Type;
        public byte Status;
        public byte[] Data;
    }

    static class TdsIo
    {
        public static TdsMessage Read(NetworkStream s)
        {
            var msg = new TdsMessage();
            var data = new MemoryStream();
            var header = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadFully(s, header, 8)) return null;
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadFully(s, body, body.Length)) return null;
                if (first) { msg.Type = header[0]; msg.Status = header[1]; first = false; }
                data.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            msg.Data = data.ToArray();
            return msg;
        }

        static bool ReadFully(NetworkStream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        /// <summary>Sends a payload as packets of the given type, each at most packetSize bytes.</summary>
        public static void Write(NetworkStream s, byte type, byte[] payload, int packetSize)
        {
            int chunk = packetSize - 8, offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(chunk, payload.Length - offset);
                bool last = offset + n >= payload.Length;
                var p = new byte[n + 8];
                p[0] = type; p[1] = (byte)(last ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
                // The header always carries session id 51, where SQL Server puts the id of the
                // connection's own session.
                p[4] = 0; p[5] = 51; p[6] = id++; p[7] = 0;
                Buffer.BlockCopy(payload, offset, p, 8, n);
                s.Write(p, 0, p.Length);
                offset += n;
            } while (offset < payload.Length);
        }
    }

    /// <summary>Reads little-endian values from a request payload.</summary>
    sealed class TdsReader
    {
        readonly byte[] b;
        public int Pos;
        public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
        public bool AtEnd => Pos >= b.Length;
        public byte U8() => b[Pos++];
        public ushort U16() { ushort v = BitConverter.ToUInt16(b, Pos); Pos += 2; return v; }
        public int I32() { int v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
        public long I64() { long v = BitConverter.ToInt64(b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var v = new byte[n]; Buffer.BlockCopy(b, Pos, v, 0, n); Pos += n; return v; }
        public string Ucs2(int chars) { string v = Encoding.Unicode.GetString(b, Pos, chars * 2); Pos += chars * 2; return v; }
        public string BVarChar() => Ucs2(U8());

        public void SkipAllHeaders()
        {
            int total = BitConverter.ToInt32(b, Pos);
            Pos += total;
        }

        /// <summary>Reads an RPC parameter's TYPE_INFO and value. Returns the value and the raw TYPE_INFO bytes.</summary>
        public object ParamValue(out byte[] typeInfo)
        {
            int start = Pos;
            byte t = U8();
            object v;
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: // INTN BITN FLTN DATETIMN MONEYN GUID
                {
                    U8();
                    typeInfo = Slice(start);
                    int len = U8();
                    v = len == 0 ? null : FixedValue(t, Bytes(len));
                    break;
                }
                case 0x6A: case 0x6C: // DECIMALN NUMERICN
                {
                    U8(); U8(); int scale = U8();
                    typeInfo = Slice(start);
                    int len = U8();
                    if (len == 0) { v = null; break; }
                    bool positive = U8() == 1;
                    var mag = Bytes(len - 1);
                    decimal d = 0, f = 1;
                    foreach (var x in mag) { d += x * f; f *= 256; }
                    for (int i = 0; i < scale; i++) d /= 10;
                    v = positive ? d : -d;
                    break;
                }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: // NVARCHAR BIGVARCHAR NCHAR BIGCHAR
                case 0xA5: case 0xAD: // BIGVARBINARY BIGBINARY
                {
                    int max = U16();
                    if (t != 0xA5 && t != 0xAD) Bytes(5); // collation
                    typeInfo = Slice(start);
                    byte[] raw = max == 0xFFFF ? Plp() : ShortBytes();
                    if (raw == null) v = null;
                    else if (t == 0xE7 || t == 0xEF) v = Encoding.Unicode.GetString(raw);
                    else if (t == 0xA7 || t == 0xAF) v = Latin1.GetString(raw);
                    else v = raw;
                    break;
                }
                default:
                    // Only the types listed above are read; date, time, datetime2, datetimeoffset,
                    // xml, text, image, sql_variant and table-valued parameters, all of which SQL
                    // Server accepts, end here with error 8009.
                    throw new SqlError(8009, "The stand-in does not read parameters of TDS type 0x" + t.ToString("X2") + ".");
            }
            return v;
        }

        byte[] Slice(int start) { var s = new byte[Pos - start]; Buffer.BlockCopy(b, start, s, 0, s.Length); return s; }

        byte[] ShortBytes()
        {
            int len = U16();
            return len == 0xFFFF ? null : Bytes(len);
        }

        byte[] Plp()
        {
            long total = I64();
            if (total == -1) return null;
            var ms = new MemoryStream();
            int chunk;
            while ((chunk = I32()) != 0) ms.Write(Bytes(chunk), 0, chunk);
            return ms.ToArray();
        }

        static object FixedValue(byte type, byte[] d)
        {
            switch (type)
            {
                case 0x26:
                    switch (d.Length) { case 1: return (long)d[0]; case 2: return (long)BitConverter.ToInt16(d, 0); case 4: return (long)BitConverter.ToInt32(d, 0); default: return BitConverter.ToInt64(d, 0); }
                case 0x68: return d[0] != 0;
                case 0x6D: return d.Length == 4 ? BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                case 0x6F: return Tds.DecodeDateTime(d);
                case 0x6E:
                    long m = d.Length == 4 ? BitConverter.ToInt32(d, 0) : ((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4);
                    return m / 10000m;
                default: return new Guid(d).ToString();
            }
        }

        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    }

    /// <summary>The type a result column or output value is sent as.</summary>
    enum ColType { Int1, Int2, Int4, Int8, Bit, Float, DateTime, NVarChar, VarBinary }

    /// <summary>Builds the token stream of one reply; Send splits it into packets.</summary>
    sealed class TdsWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        public void U8(int v) => ms.WriteByte((byte)v);
        public void U16(int v) { U8(v); U8(v >> 8); }
        public void I32(int v) => ms.Write(BitConverter.GetBytes(v), 0, 4);
        public void I64(long v) => ms.Write(BitConverter.GetBytes(v), 0, 8);
        public void Raw(byte[] d) => ms.Write(d, 0, d.Length);
        public void BVarChar(string s) { U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        public void Send(NetworkStream s, int packetSize)
        {
            if (ms.Length == 0) return;
            TdsIo.Write(s, 4, ms.ToArray(), packetSize);
            ms.SetLength(0);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            var body = new TdsWriter();
            body.U8(type); body.BVarChar(newValue); body.BVarChar(oldValue);
            Token(0xE3, body);
        }

        public void EnvChangeBytes(int type, byte[] newValue, byte[] oldValue)
        {
            var body = new TdsWriter();
            body.U8(type); body.U8(newValue.Length); body.Raw(newValue); body.U8(oldValue.Length); body.Raw(oldValue);
            Token(0xE3, body);
        }

        /// <summary>
        /// The collation sent is fixed and does not follow any server or database setting, unlike
        /// SQL Server.
        /// </summary>
        public void Collation7() => EnvChangeBytes(7, Collation, new byte[0]);

        public void LoginAck(string version)
        {
            var v = Tds.VersionParts(version);
            var body = new TdsWriter();
            body.U8(1);
            body.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            body.BVarChar("SQL Server stand-in");
            body.U8(v[0]); body.U8(v[1]); body.U8(v[2] >> 8); body.U8(v[2]);
            Token(0xAD, body);
        }

        public void Message(bool error, int number, string text, string server, string proc, int line)
        {
            var body = new TdsWriter();
            // Every error goes out with state 1 and severity 16, and every message with state 1
            // and severity 0, where SQL Server sends each error's own state and severity, such as
            // 15 for syntax error 102.
            body.I32(number); body.U8(1); body.U8(error ? 16 : 0);
            body.UsVarChar(text); body.BVarChar(server); body.BVarChar(proc ?? ""); body.I32(line);
            Token(error ? 0xAA : 0xAB, body);
        }

        void Token(int token, TdsWriter body)
        {
            U8(token);
            var d = body.ms.ToArray();
            U16(d.Length);
            Raw(d);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(int token, int status, long count)
        {
            U8(token); U16(status); U16(0); I64(count);
        }

        public void ReturnStatus(int value) { U8(0x79); I32(value); }

        public void ColMetadata(IList<string> names, IList<ColType> types)
        {
            U8(0x81); U16(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                // Every column is flagged nullable, while SQL Server flags each column by whether
                // it allows NULL.
                I32(0); U16(0x0001);
                TypeInfo(types[i]);
                BVarChar(names[i]);
            }
        }

        void TypeInfo(ColType t)
        {
            switch (t)
            {
                case ColType.Int1: U8(0x26); U8(1); break;
                case ColType.Int2: U8(0x26); U8(2); break;
                case ColType.Int4: U8(0x26); U8(4); break;
                case ColType.Int8: U8(0x26); U8(8); break;
                case ColType.Bit: U8(0x68); U8(1); break;
                case ColType.Float: U8(0x6D); U8(8); break;
                case ColType.DateTime: U8(0x6F); U8(8); break;
                // Text and binary columns are always announced as nvarchar(max) and varbinary(max)
                // with the default collation, whatever the data is; SQL Server announces each
                // column's declared length.
                case ColType.NVarChar: U8(0xE7); U16(0xFFFF); Raw(Collation); break;
                default: U8(0xA5); U16(0xFFFF); break;
            }
        }

        public void Row(IList<ColType> types, object[] values)
        {
            U8(0xD1);
            for (int i = 0; i < types.Count; i++) Value(types[i], values[i]);
        }

        /// <summary>Writes a value in the form its column type was announced with.</summary>
        public void Value(ColType t, object v)
        {
            if (t == ColType.NVarChar || t == ColType.VarBinary)
            {
                if (v == null) { I64(-1); return; }
                byte[] d = t == ColType.NVarChar ? Encoding.Unicode.GetBytes(Tds.ToText(v)) : (v as byte[] ?? Encoding.Unicode.GetBytes(Tds.ToText(v)));
                I64(d.Length);
                if (d.Length > 0) { I32(d.Length); Raw(d); }
                I32(0);
                return;
            }
            if (v == null) { U8(0); return; }
            switch (t)
            {
                case ColType.Int1: U8(1); U8((byte)Convert.ToInt64(v)); break;
                case ColType.Int2: U8(2); U16((short)Convert.ToInt64(v)); break;
                case ColType.Int4: U8(4); I32(Convert.ToInt32(v)); break;
                case ColType.Int8: U8(8); I64(Convert.ToInt64(v)); break;
                case ColType.Bit: U8(1); U8(Convert.ToBoolean(v) ? 1 : 0); break;
                case ColType.Float: U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                default: U8(8); Raw(Tds.EncodeDateTime(Tds.ToDateTime(v))); break;
            }
        }

        /// <summary>RETURNVALUE for an OUTPUT parameter, in the TYPE_INFO the client sent it with.</summary>
        public void ReturnValue(int ordinal, string name, byte[] typeInfo, object v)
        {
            U8(0xAC); U16(ordinal); BVarChar(name); U8(0x01); I32(0); U16(0x0001);
            Raw(typeInfo);
            byte t = typeInfo[0];
            switch (t)
            {
                case 0x26: Value(typeInfo[1] == 1 ? ColType.Int1 : typeInfo[1] == 2 ? ColType.Int2 : typeInfo[1] == 4 ? ColType.Int4 : ColType.Int8, v); break;
                case 0x68: Value(ColType.Bit, v); break;
                case 0x6D: if (v == null) U8(0); else if (typeInfo[1] == 4) { U8(4); Raw(BitConverter.GetBytes(Convert.ToSingle(v))); } else Value(ColType.Float, v); break;
                case 0x6F: Value(ColType.DateTime, v); break;
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                {
                    bool plp = typeInfo[1] == 0xFF && typeInfo[2] == 0xFF;
                    if (plp) { Value(t == 0xA5 || t == 0xAD ? ColType.VarBinary : ColType.NVarChar, v); break; }
                    if (v == null) { U16(0xFFFF); break; }
                    byte[] d = v as byte[] ?? (t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetBytes(Tds.ToText(v)) : TdsReader.Latin1.GetBytes(Tds.ToText(v)));
                    U16(d.Length); Raw(d);
                    break;
                }
                default: throw new SqlError(8009, "The stand-in cannot return an OUTPUT value of TDS type 0x" + t.ToString("X2") + ".");
            }
        }
    }

    static class Tds
    {
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static int[] VersionParts(string version)
        {
            var p = version.Split('.');
            var v = new int[4];
            for (int i = 0; i < 4 && i < p.Length; i++) int.TryParse(p[i], out v[i]);
            return v;
        }

        public static byte[] EncodeDateTime(DateTime dt)
        {
            int days = (int)Math.Floor((dt - Epoch).TotalDays);
            long ticks = (long)Math.Round((dt - Epoch.AddDays(days)).TotalMilliseconds * 0.3);
            if (ticks >= 300L * 86400) { days++; ticks = 0; }
            var d = new byte[8];
            BitConverter.GetBytes(days).CopyTo(d, 0);
            BitConverter.GetBytes((uint)ticks).CopyTo(d, 4);
            return d;
        }

        public static DateTime DecodeDateTime(byte[] d)
        {
            if (d.Length == 4)
                return Epoch.AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2));
            var dt = Epoch.AddDays(BitConverter.ToInt32(d, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) / 0.3));
            return dt;
        }

        public static DateTime ToDateTime(object v)
        {
            if (v is DateTime) return (DateTime)v;
            DateTime dt;
            if (DateTime.TryParse(ToText(v), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return dt;
            throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
        }

        /// <summary>The text form of a value, as T-SQL would convert it to a string.</summary>
        public static string ToText(object v)
        {
            // Dates become yyyy-MM-dd HH:mm:ss.fff here, while the default conversion of datetime
            // to a string in SQL Server gives a month name, day, year and a 12-hour time.
            if (v == null) return null;
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is byte[]) return Encoding.Unicode.GetString((byte[])v);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// TDS 7.x wire format: packets, the tokens the server sends and the typed values of RPC parameters.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

sealed class Col { public string Name; public TType T; public Col(string n, TType t) { Name = n; T = t; } }

static class Coll
{
    // Cyrillic_General_CI_AS: LCID 0x0419, ignore case/kana/width, code page 1251.
    public static readonly byte[] Server = { 0x19, 0x04, 0xD0, 0x00, 0x00 };
    public static readonly Encoding Ansi;
    static Coll() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); Ansi = Encoding.GetEncoding(1251); }
    // Text parameters come in the server's collation (the client takes it from the login answer).
    public static Encoding For(byte[] c) => c.AsSpan().SequenceEqual(Server) ? Ansi
        : throw new SqlErr(40000, "Only the server collation Cyrillic_General_CI_AS is supported by this stand-in.");
}

// Reads a request payload.
sealed class Rd
{
    public byte[] B; public int P;
    public Rd(byte[] b, int p = 0) { B = b; P = p; }
    public bool End => P >= B.Length;
    public byte U8() => B[P++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(B.AsSpan(P)); P += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(B.AsSpan(P)); P += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(B.AsSpan(P)); P += 8; return v; }
    public byte[] Bytes(int n) { var r = B.AsSpan(P, n).ToArray(); P += n; return r; }
    public string Ucs(int chars) { var s = Encoding.Unicode.GetString(B, P, chars * 2); P += chars * 2; return s; }
    public string BVarChar() => Ucs(U8());

    public void SkipAllHeaders() { int total = BinaryPrimitives.ReadInt32LittleEndian(B.AsSpan(P)); P += total; }

    byte[] Plp()
    {
        ulong total = (ulong)I64();
        if (total == 0xFFFFFFFFFFFFFFFF) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }

    // One RPC parameter value: TYPE_INFO then the value. Returns its T-SQL type and a C# value.
    public (TType, object) TypedValue()
    {
        byte tt = U8();
        if (tt is 0x26 or 0x68 or 0x6F or 0x24)
        {
            U8(); int n = U8();
            TType t = tt switch { 0x26 => TType.BigInt, 0x68 => TType.Bit, 0x6F => TType.DateTime, _ => TType.Guid };
            if (n == 0) return (t, null);
            var b = Bytes(n);
            object v = tt switch
            {
                0x26 => n switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                0x68 => (long)(b[0] != 0 ? 1 : 0),
                0x6F => DateTm(b),
                _ => new Guid(b)
            };
            // A 1- or 2-byte intn parameter is typed int in this stub, whereas SQL Server types it
            // as tinyint or smallint.
            if (tt == 0x26) t = n <= 4 ? TType.Int : TType.BigInt;
            return (t, v);
        }
        if (tt is 0xA5 or 0xA7 or 0xE7)
        {
            int max = U16(); byte[] coll = tt == 0xA5 ? null : Bytes(5);
            byte[] b;
            if (max == 0xFFFF) b = Plp();
            else { int n = U16(); b = n == 0xFFFF ? null : Bytes(n); }
            if (tt == 0xA5) return (new TType(K.VarBinary, max == 0xFFFF ? -1 : max), b);
            if (tt == 0xE7) return (new TType(K.NVarChar, max == 0xFFFF ? -1 : max / 2), b == null ? null : Encoding.Unicode.GetString(b));
            return (new TType(K.VarChar, max == 0xFFFF ? -1 : max), b == null ? null : Coll.For(coll).GetString(b));
        }
        // Only the int, bit, datetime, uniqueidentifier, varbinary, varchar and nvarchar forms
        // above are read. SQL Server also accepts types such as decimal, float and datetime2,
        // which end in error 8016 in this stub.
        throw new SqlErr(8016, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{tt:X2} is not supported by this server.");
    }

    static DateTime DateTm(byte[] b)
    {
        int days = BitConverter.ToInt32(b, 0); uint t300 = BitConverter.ToUInt32(b, 4);
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(t300 * 10 / 3.0));
    }
}

// Collects the tokens of one answer and sends them as packets.
sealed class TdsOut
{
    readonly MemoryStream ms = new();
    readonly Stream net;
    public int PacketSize = 4096;
    public ushort Spid;
    public TdsOut(Stream s) { net = s; }

    public long Pos => ms.Length;
    public void Rewind(long p) => ms.SetLength(p);
    public void B(byte v) => ms.WriteByte(v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); ms.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); ms.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); ms.Write(b); }
    public void Raw(byte[] b) => ms.Write(b);
    public void Ucs(string s) => ms.Write(Encoding.Unicode.GetBytes(s));
    public void BVar(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; B((byte)s.Length); Ucs(s); }
    public void UsVar(string s) { s ??= ""; U16(s.Length); Ucs(s); }

    public void Flush(byte type = 4)
    {
        var data = ms.ToArray(); ms.SetLength(0);
        int max = PacketSize - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var pk = new byte[n + 8];
            pk[0] = type; pk[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(pk.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(pk.AsSpan(4), Spid);
            pk[6] = id++;
            Array.Copy(data, off, pk, 8, n);
            net.Write(pk); off += n;
        } while (off < data.Length);
        net.Flush();
    }

    // ---- tokens ----
    public void EnvStr(byte type, string nv, string ov)
    {
        var n = Encoding.Unicode.GetBytes(nv ?? ""); var o = Encoding.Unicode.GetBytes(ov ?? "");
        B(0xE3); U16(3 + n.Length + o.Length); B(type); BVar(nv); BVar(ov);
    }
    public void EnvBin(byte type, byte[] nv, byte[] ov)
    {
        nv ??= Array.Empty<byte>(); ov ??= Array.Empty<byte>();
        B(0xE3); U16(3 + nv.Length + ov.Length); B(type); B((byte)nv.Length); Raw(nv); B((byte)ov.Length); Raw(ov);
    }
    public void LoginAck(uint tdsVer, string prog)
    {
        B(0xAD); U16(1 + 4 + 1 + prog.Length * 2 + 4); B(1);
        B((byte)(tdsVer >> 24)); B((byte)(tdsVer >> 16)); B((byte)(tdsVer >> 8)); B((byte)tdsVer);
        BVar(prog); B(16); B(0); B(0x10); B(0x00);
    }
    public void Message(bool info, int number, byte cls, string msg, string server, string proc = "", int line = 1, byte state = 1)
    {
        msg ??= ""; if (msg.Length > 4000) msg = msg[..4000];
        B(info ? (byte)0xAB : (byte)0xAA);
        U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + server.Length * 2 + 1 + (proc ?? "").Length * 2 + 4);
        I32(number); B(state); B(cls); UsVar(msg); BVar(server); BVar(proc); I32(line);
    }
    public const int More = 1, Error = 2, Count = 0x10, Attn = 0x20;
    public void Done(byte token, int status, int curCmd, long count) { B(token); U16(status); U16(curCmd); I64(count); }
    public void ReturnStatus(int v) { B(0x79); I32(v); }

    public void ColMetadata(List<Col> cols)
    {
        B(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            // Every column is flagged nullable in this stub, whereas SQL Server sets this flag
            // from each column's declared nullability.
            I32(0); U16(0x0001 | 0x0008);
            TypeInfo(c.T);
            BVar(c.Name);
        }
    }
    void TypeInfo(TType t)
    {
        switch (t.Kind)
        {
            case K.Int: B(0x26); B(4); break;
            case K.BigInt: B(0x26); B(8); break;
            case K.SmallInt: B(0x26); B(2); break;
            case K.Bit: B(0x68); B(1); break;
            case K.DateTime: B(0x6F); B(8); break;
            case K.Guid: B(0x24); B(16); break;
            case K.NVarChar: B(0xE7); U16(t.IsMax || t.Len > 4000 ? 0xFFFF : Math.Max(1, t.Len) * 2); Raw(Coll.Server); break;
            case K.VarChar: B(0xA7); U16(t.IsMax || t.Len > 8000 ? 0xFFFF : Math.Max(1, t.Len)); Raw(Coll.Server); break;
            case K.VarBinary: B(0xA5); U16(t.IsMax || t.Len > 8000 ? 0xFFFF : Math.Max(1, t.Len)); break;
        }
    }

    public void Row(List<Col> cols, object[] row)
    {
        B(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i].T, row[i]);
    }

    void Value(TType t, object v)
    {
        if (v is DBNull) v = null;
        switch (t.Kind)
        {
            case K.Int: case K.BigInt: case K.SmallInt:
                {
                    int n = t.Kind switch { K.Int => 4, K.BigInt => 8, _ => 2 };
                    if (v == null) { B(0); return; }
                    long l = ToLong(v); B((byte)n);
                    if (n == 8) I64(l); else if (n == 4) I32(checked((int)l)); else U16((short)l);
                    return;
                }
            case K.Bit: if (v == null) B(0); else { B(1); B((byte)(ToLong(v) != 0 ? 1 : 0)); } return;
            case K.DateTime:
                {
                    if (v == null) { B(0); return; }
                    var d = v is DateTime dt ? dt : DateTime.ParseExact((string)TType.ConvDate(v, "ymd"), TType.DtFmt, CultureInfo.InvariantCulture);
                    int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                    long t300 = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 3 / 10);
                    if (t300 >= 300L * 86400) { days++; t300 = 0; }
                    B(8); I32(days); I32((int)t300); return;
                }
            case K.Guid:
                if (v == null) { B(0); return; }
                B(16); Raw(new Guid((string)TType.ConvGuid(v)).ToByteArray()); return;
        }
        byte[] data = v == null ? null : t.Kind switch
        {
            K.NVarChar => Encoding.Unicode.GetBytes(TType.ToText(v)),
            K.VarChar => Coll.Ansi.GetBytes(TType.ToText(v)),
            _ => v as byte[] ?? (v is string sv ? Encoding.UTF8.GetBytes(sv) : v is Guid g ? g.ToByteArray() : BitConverter.GetBytes(ToLong(v)))
        };
        bool plp = t.IsMax || (t.Kind == K.NVarChar ? t.Len > 4000 : t.Len > 8000);
        if (!plp)
        {
            if (data == null) { U16(0xFFFF); return; }
            U16(data.Length); Raw(data); return;
        }
        if (data == null) { I64(-1); return; }
        I64(data.Length);
        for (int off = 0; off < data.Length; off += 65536)
        {
            int n = Math.Min(65536, data.Length - off); I32(n); ms.Write(data, off, n);
        }
        I32(0);
    }

    static long ToLong(object v) => v switch
    {
        long l => l, bool b => b ? 1 : 0, string s => long.Parse(s.Trim(), CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
    };
}

// Stands in for SQL Server's TDS endpoint ([MS-TDS] 7.4, no encryption): PRELOGIN, LOGIN7 with a SQL login,
// SQL batches, RPC sp_executesql (statement text only) and attention, answered from the scenario.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub;

sealed class TdsSession(TcpClient client, string instance, Scenario scenario)
{
    internal static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];   // Latin1_General_CI_AS
    static int _spids = 50;
    readonly Stream _s = client.GetStream();
    readonly int _spid = Interlocked.Increment(ref _spids);
    int _packetSize = 4096;
    byte _packetId;

    public async Task Run()
    {
        while (await Read() is var (type, data))
        {
            var w = new TokenWriter(_packetSize - 8);
            switch (type)
            {
                // The client's PRELOGIN body is ignored and the same reply goes out every time,
                // while SQL Server answers the options the client asked for, such as encryption.
                case 0x12: w.Bytes(Prelogin()); break;
                case 0x10:
                    var ok = Login(data, w);
                    await Send(w);
                    if (!ok) return;
                    _packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8)), 512, 32767);
                    continue;
                case 0x01: Answer(Encoding.Unicode.GetString(data, HeadersLength(data), data.Length - HeadersLength(data)), false, w); break;
                case 0x03: Answer(RpcStatement(data), true, w); break;
                case 0x06: w.Done(0xFD, 0x20, 0); break;
                // Other message types, such as transaction manager requests, get only a DONE here.
                // SQL Server acts on them, for example by beginning a transaction and reporting it
                // in an ENVCHANGE.
                default: w.Done(0xFD, 0, 0); break;
            }
            await Send(w);
        }
    }

    /// <summary>One client message (all packets up to end-of-message); null when the peer closed.</summary>
    async Task<(byte Type, byte[] Data)?> Read()
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        do
        {
            if (!await Fill(h)) return null;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(2)) - 8];
            if (!await Fill(body)) return null;
            ms.Write(body);
        } while ((h[1] & 1) == 0);
        return (h[0], ms.ToArray());
    }

    async Task<bool> Fill(byte[] b)
    {
        try { await _s.ReadExactlyAsync(b); return true; }
        catch (EndOfStreamException) { return false; }
    }

    /// <summary>Sends a message as packets of the negotiated size (or shorter where the writer cut one).</summary>
    async Task Send(TokenWriter w)
    {
        var msg = w.ToArray();
        var at = 0;
        do
        {
            var n = Math.Min(Math.Min(_packetSize - 8, msg.Length - at), w.Cuts.FirstOrDefault(c => c > at, int.MaxValue) - at);
            var p = new byte[n + 8];
            p[0] = 0x04;
            p[1] = (byte)(at + n >= msg.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), (ushort)_spid);
            p[6] = ++_packetId;
            msg.AsSpan(at, n).CopyTo(p.AsSpan(8));
            await _s.WriteAsync(p);
            at += n;
        } while (at < msg.Length);
    }

    /// <summary>PRELOGIN reply: version 16.0.4175, ENCRYPT_NOT_SUP, no instance mismatch, no MARS.</summary>
    static byte[] Prelogin()
    {
        byte[][] values = [[16, 0, 0x10, 0x4F, 0, 0], [0x02], [0x00], [0x00]];
        byte[] ids = [0x00, 0x01, 0x02, 0x04];
        var msg = new List<byte>();
        for (int i = 0, off = values.Length * 5 + 1; i < values.Length; off += values[i].Length, i++)
            msg.AddRange([ids[i], (byte)(off >> 8), (byte)off, 0, (byte)values[i].Length]);
        msg.Add(0xFF);
        foreach (var v in values) msg.AddRange(v);
        return msg.ToArray();
    }

    /// <summary>LOGIN7: checks the SQL login against the scenario (password de-obfuscated); false when it failed.</summary>
    bool Login(byte[] d, TokenWriter w)
    {
        string Field(int at, bool password = false)
        {
            int off = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)), len = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 2)) * 2;
            var b = d.AsSpan(off, len).ToArray();
            if (password) for (var i = 0; i < b.Length; i++) { var x = b[i] ^ 0xA5; b[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
            return Encoding.Unicode.GetString(b);
        }
        var (user, password) = scenario.Login;
        var given = Field(40);
        if (!given.Equals(user, StringComparison.OrdinalIgnoreCase) || Field(44, true) != password)
        {
            Console.Error.WriteLine($"{instance}: login failed for '{given}'");
            w.Error(18456, 14, 1, $"Login failed for user '{given}'.");
            w.Done(0xFD, 0x02, 0);
            return false;
        }
        // The database named in LOGIN7 is accepted unchecked, while SQL Server fails the login for
        // a database that does not exist or cannot be opened.
        var db = Field(68) is { Length: > 0 } x ? x : "master";
        w.Token(0xE3, b => { b.Write((byte)1); w.BVarChar(b, db); w.BVarChar(b, "master"); });
        w.Token(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
        w.Token(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); w.BVarChar(b, "Microsoft SQL Server"); b.Write(new byte[] { 16, 0, 0x10, 0x4F }); });
        var size = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8)), 512, 32767);
        w.Token(0xE3, b => { b.Write((byte)4); w.BVarChar(b, size.ToString(CultureInfo.InvariantCulture)); w.BVarChar(b, "4096"); });
        w.Done(0xFD, 0, 0);
        return true;
    }

    static int HeadersLength(byte[] d) => BinaryPrimitives.ReadInt32LittleEndian(d);

    /// <summary>The first parameter of an RPC request (sp_executesql's statement), as nvarchar, nvarchar(max) or ntext.</summary>
    static string RpcStatement(byte[] d)
    {
        var p = HeadersLength(d);
        var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p));
        // The procedure id or name is skipped unread, so every RPC is answered as if it were
        // sp_executesql, and later parameters are never bound. SQL Server runs the named procedure
        // with them.
        p += 2 + (nameLen == 0xFFFF ? 2 : nameLen * 2) + 2;   // proc id or name, option flags
        p += 1 + d[p] * 2 + 1;                                 // parameter name, status flags
        var type = d[p++];
        if (type == 0x63)                                       // ntext: max length, collation, length, data
        {
            p += 4 + 5;
            var len = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p));
            return len < 0 ? "" : Encoding.Unicode.GetString(d, p + 4, len);
        }
        var max = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p));
        p += 2 + 5;
        if (max != 0xFFFF) return Encoding.Unicode.GetString(d, p + 2, BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p)) & 0x7FFF);
        var sb = new StringBuilder();
        for (p += 8; BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p)) is var n and > 0; p += 4 + n)
            sb.Append(Encoding.Unicode.GetString(d, p + 4, n));
        return sb.ToString();
    }

    void Answer(string sql, bool rpc, TokenWriter w)
    {
        var sets = scenario.Answer(instance, sql);
        if (sets == null)
        {
            // Any statement without a scenario entry gets error 208, naming the first object after
            // FROM, JOIN or EXEC (or '?'), even where SQL Server would run it.
            var name = Regex.Match(sql, @"(?:FROM|JOIN|EXEC)\s+([\w.\[\]#]+)", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value : "?";
            var text = Regex.Replace(sql.Trim(), @"\s+", " ");
            Console.Error.WriteLine($"{instance}: no answer for: {text[..Math.Min(120, text.Length)]}");
            w.Error(208, 16, 1, $"Invalid object name '{name}'.");
            w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            return;
        }
        for (var i = 0; i < sets.Count; i++)
        {
            w.ResultSet(sets[i]);
            w.Done(rpc ? (byte)0xFF : (byte)0xFD, rpc || i < sets.Count - 1 ? 0x11 : 0x10, sets[i].Rows.Length);
        }
        if (rpc) { w.Bytes([0x79, 0, 0, 0, 0]); w.Done(0xFE, 0, 0); }
        else if (sets.Count == 0) w.Done(0xFD, 0, 0);
    }
}

/// <summary>Writes server tokens: ERROR, DONE*, length-prefixed tokens, COLMETADATA and ROW.</summary>
sealed class TokenWriter(int packetPayload)
{
    readonly MemoryStream _ms = new();
    BinaryWriter W => field ??= new BinaryWriter(_ms);
    int _packetStart;
    /// <summary>Positions where a packet ends early, so that no PLP chunk crosses a packet (SqlClient relies on that).</summary>
    public readonly List<int> Cuts = new();
    public byte[] ToArray() => _ms.ToArray();
    public void Bytes(byte[] b) => W.Write(b);

    public void BVarChar(BinaryWriter b, string s) { b.Write((byte)s.Length); b.Write(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token with a 2-byte length prefix.</summary>
    public void Token(byte type, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        body(new BinaryWriter(ms));
        W.Write(type); W.Write((ushort)ms.Length); W.Write(ms.ToArray());
    }

    public void Error(int number, byte cls, byte state, string message) => Token(0xAA, b =>
    {
        b.Write(number); b.Write(state); b.Write(cls);
        b.Write((ushort)message.Length); b.Write(Encoding.Unicode.GetBytes(message));
        // The server name is always STUB, the procedure name empty and the line number 1, while
        // SQL Server reports its own name and the failing line.
        BVarChar(b, "STUB"); BVarChar(b, ""); b.Write(1);
    });

    public void Done(byte token, int status, long rows) { W.Write(token); W.Write((ushort)status); W.Write((ushort)0xC1); W.Write(rows); }

    enum Kind { Str, Int, Long, Float, Bit, Time, Bin }

    static Kind KindOf(List<object> v)
    {
        if (v.Count == 0) return Kind.Str;
        if (v.All(x => x is long or double))
            return v.All(x => x is long) ? v.All(x => (long)x is >= int.MinValue and <= int.MaxValue) ? Kind.Int : Kind.Long : Kind.Float;
        return v.All(x => x.GetType() == v[0].GetType()) ? v[0] switch { bool => Kind.Bit, DateTime => Kind.Time, byte[] => Kind.Bin, _ => Kind.Str } : Kind.Str;
    }

    static string Text(object v) => v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>COLMETADATA (types from the values; nvarchar(max) only for strings over 4000 characters) and one ROW per row.</summary>
    public void ResultSet(ResultSet rs)
    {
        var values = rs.Columns.Select((_, i) => rs.Rows.Select(r => r[i]).OfType<object>().ToList()).ToArray();
        // Types come from the values, unlike SQL Server, which sends declared types. A column with
        // no non-null value goes out as nvarchar, and whole numbers all within int range go out as
        // int.
        var kinds = values.Select(KindOf).ToArray();
        var plp = values.Select((v, i) => kinds[i] == Kind.Str && v.Any(x => Text(x).Length > 4000)).ToArray();
        W.Write((byte)0x81); W.Write((ushort)rs.Columns.Length);
        for (var i = 0; i < kinds.Length; i++)
        {
            W.Write(0); W.Write((ushort)1);   // user type, flags: nullable
            switch (kinds[i])
            {
                case Kind.Str: W.Write((byte)0xE7); W.Write((ushort)(plp[i] ? 0xFFFF : 8000)); W.Write(TdsSession.Collation); break;
                case Kind.Int: W.Write((byte)0x26); W.Write((byte)4); break;
                case Kind.Long: W.Write((byte)0x26); W.Write((byte)8); break;
                case Kind.Float: W.Write((byte)0x6D); W.Write((byte)8); break;
                case Kind.Bit: W.Write((byte)0x68); W.Write((byte)1); break;
                case Kind.Time: W.Write((byte)0x2A); W.Write((byte)7); break;
                case Kind.Bin: W.Write((byte)0xA5); W.Write((ushort)8000); break;
            }
            BVarChar(W, rs.Columns[i]);
        }
        foreach (var row in rs.Rows)
        {
            W.Write((byte)0xD1);
            for (var i = 0; i < kinds.Length; i++) Value(kinds[i], plp[i], row[i]);
        }
    }

    void Value(Kind k, bool plp, object? v)
    {
        if (v == null)
        {
            if (k == Kind.Str && plp) W.Write(ulong.MaxValue);
            else if (k is Kind.Str or Kind.Bin) W.Write((ushort)0xFFFF);
            else W.Write((byte)0);
            return;
        }
        switch (k)
        {
            case Kind.Str:
                var s = Encoding.Unicode.GetBytes(Text(v));
                if (!plp) { W.Write((ushort)s.Length); W.Write(s); break; }
                W.Write((ulong)s.Length);   // PLP: total length, chunks that each fit in the current packet, terminator
                for (var at = 0; at < s.Length;)
                {
                    var room = (packetPayload - (int)(_ms.Position - _packetStart) % packetPayload - 4) & ~1;
                    if (room < 2) { Cuts.Add(_packetStart = (int)_ms.Position); continue; }
                    var n = Math.Min(room, s.Length - at);
                    W.Write(n); W.Write(s, at, n); at += n;
                }
                W.Write(0);
                break;
            case Kind.Int: W.Write((byte)4); W.Write((int)(long)v); break;
            case Kind.Long: W.Write((byte)8); W.Write((long)v); break;
            case Kind.Float: W.Write((byte)8); W.Write(Convert.ToDouble(v)); break;
            case Kind.Bit: W.Write((byte)1); W.Write((bool)v ? (byte)1 : (byte)0); break;
            case Kind.Time:
                var t = (DateTime)v;
                W.Write((byte)8);
                W.Write(BitConverter.GetBytes(t.TimeOfDay.Ticks), 0, 5);
                W.Write(BitConverter.GetBytes((int)(t.Date.Ticks / TimeSpan.TicksPerDay)), 0, 3);
                break;
            case Kind.Bin: var b = (byte[])v; W.Write((ushort)b.Length); W.Write(b); break;
        }
    }
}

// Part of the SQL Server stand-in (stubs/SqlServer), which plays MS SQL Server with the datalogger
// database: TDS packets, the stream that carries the TLS handshake inside PRELOGIN packets, and the
// readers and writers of the message and token formats the service's client uses.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

internal static class TdsPackets
{
    public const byte SqlBatch = 0x01;
    public const byte Rpc = 0x03;
    public const byte TabularResult = 0x04;
    public const byte Attention = 0x06;
    public const byte Login7 = 0x10;
    public const byte PreLogin = 0x12;

    /// <summary>Largest packet this server sends (the client's is at least this).</summary>
    private const int MaxPacket = 4096;

    /// <summary>
    /// Reads packets up to the one marked end-of-message; returns the message type, the status of
    /// its first packet and the joined payload.
    /// </summary>
    public static async Task<(byte type, byte status, byte[] payload)> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        bool first = true;
        while (true)
        {
            await stream.ReadExactlyAsync(header, ct);
            if (first)
            {
                (type, status, first) = (header[0], header[1], false);
            }
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var data = new byte[length - 8];
            await stream.ReadExactlyAsync(data, ct);
            payload.Write(data);
            if ((header[1] & 0x01) != 0)
            {
                return (type, status, payload.ToArray());
            }
        }
    }

    public static async Task WriteMessageAsync(Stream stream, byte type, byte[] payload, CancellationToken ct)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            // Packets are always cut at 4096 bytes, whatever size the login agreed on, where SQL
            // Server sends packets up to the negotiated size.
            int size = Math.Min(MaxPacket - 8, payload.Length - offset);
            bool last = offset + size == payload.Length;
            await stream.WriteAsync(Header(type, last, size + 8, packetId++), ct);
            await stream.WriteAsync(payload.AsMemory(offset, size), ct);
            offset += size;
        }
        while (offset < payload.Length);
        await stream.FlushAsync(ct);
    }

    public static byte[] Header(byte type, bool last, int length, byte packetId)
    {
        var header = new byte[8];
        header[0] = type;
        header[1] = (byte)(last ? 0x01 : 0x00);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)length);
        // Bytes 4 and 5, the SPID, stay zero here, where SQL Server puts the session's id there.
        header[6] = packetId;
        return header;
    }
}

/// <summary>
/// While Wrapping is on, every write goes out as a PRELOGIN packet and reads return the payloads
/// of incoming packets, which is how TDS 7.x carries the TLS handshake; afterwards it passes bytes
/// straight through.
/// </summary>
internal sealed class PreLoginWrapStream(Stream inner) : Stream
{
    private int _remaining;

    public bool Wrapping { get; set; } = true;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Wrapping)
        {
            return await inner.ReadAsync(buffer, ct);
        }
        if (_remaining == 0)
        {
            var header = new byte[8];
            await inner.ReadExactlyAsync(header, ct);
            _remaining = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
        }
        int read = await inner.ReadAsync(buffer[..Math.Min(buffer.Length, _remaining)], ct);
        _remaining -= read;
        return read;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (Wrapping)
        {
            await inner.WriteAsync(TdsPackets.Header(TdsPackets.PreLogin, true, buffer.Length + 8, 1), ct);
        }
        await inner.WriteAsync(buffer, ct);
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>
/// Little-endian reader over a message payload.
/// </summary>
internal sealed class TdsReader(byte[] data)
{
    public int Position { get; set; }
    public bool End => Position >= data.Length;
    public byte Peek() => data[Position];
    public byte Byte() => data[Position++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position)); Position += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(Position)); Position += 8; return v; }
    public byte[] Bytes(int count) { var v = data.AsSpan(Position, count).ToArray(); Position += count; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVarChar() => Unicode(Byte());

    /// <summary>
    /// A parameter value with its TYPE_INFO, for the types the service's client sends: int,
    /// tinyint, bit, float, datetime, (n)varchar and varbinary, also as (max); null for NULL.
    /// </summary>
    public object? TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMEN
                Byte();
                int length = Byte();
                if (length == 0)
                {
                    return null;
                }
                return (type, length) switch
                {
                    (0x26, 1) => (int)Byte(),
                    (0x26, 2) => (int)(short)UShort(),
                    (0x26, 4) => Int(),
                    (0x26, _) => Long(),
                    (0x68, _) => Byte() != 0,
                    (0x6D, 4) => (double)BitConverter.Int32BitsToSingle(Int()),
                    (0x6D, _) => BitConverter.Int64BitsToDouble(Long()),
                    (0x6F, 4) => new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort()),
                    _ => new DateTime(1900, 1, 1).AddDays(Int()).AddMilliseconds(Math.Round((uint)Int() * 10 / 3.0))
                };
            case 0xA7: // BIGVARCHAR
            case 0xAF: // BIGCHAR
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA5: // BIGVARBINARY
            case 0xAD: // BIGBINARY
                bool isText = type is not (0xA5 or 0xAD);
                ushort maxLength = UShort();
                if (isText)
                {
                    // The collation is skipped, and varchar text is always decoded as Latin-1,
                    // where SQL Server uses the code page of the collation sent.
                    Bytes(5); // collation
                }
                byte[]? bytes = maxLength == 0xFFFF ? PlpBytes() : ShortBytes();
                if (bytes == null)
                {
                    return null;
                }
                return type switch
                {
                    0xE7 or 0xEF => Encoding.Unicode.GetString(bytes),
                    0xA7 or 0xAF => Encoding.Latin1.GetString(bytes),
                    _ => bytes
                };
            default:
                // SQL Server takes parameters of types such as decimal, datetime2 or
                // uniqueidentifier; here they end the connection, through the exception handler in
                // TdsServer.AcceptAsync.
                throw new NotSupportedException($"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}.");
        }
    }

    private byte[]? ShortBytes()
    {
        ushort length = UShort();
        return length == 0xFFFF ? null : Bytes(length);
    }

    /// <summary>PLP: total length (all ones for NULL), then chunks up to a zero-length one.</summary>
    private byte[]? PlpBytes()
    {
        if (Long() == -1)
        {
            return null;
        }
        var all = new MemoryStream();
        for (int chunk = Int(); chunk != 0; chunk = Int())
        {
            all.Write(Bytes(chunk));
        }
        return all.ToArray();
    }
}

/// <summary>
/// Builds a tabular result: the tokens a response is made of.
/// </summary>
internal sealed class TokenWriter
{
    public const ushort DoneError = 0x0002;
    public const ushort DoneCount = 0x0010;
    public const byte Done = 0xFD;
    public const byte DoneProc = 0xFE;
    public const byte DoneInProc = 0xFF;

    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream _out = new();
    private readonly BinaryWriter _w;

    public TokenWriter() => _w = new BinaryWriter(_out, Encoding.Unicode);

    public byte[] ToArray() => _out.ToArray();

    private void BVarChar(string s)
    {
        _w.Write((byte)s.Length);
        _w.Write(Encoding.Unicode.GetBytes(s));
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
        _w.Write(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void EnvChangeCollation()
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + Collation.Length));
        _w.Write((byte)7);
        _w.Write((byte)Collation.Length);
        _w.Write(Collation);
        _w.Write((byte)0);
    }

    /// <summary>Acknowledges a reset-connection request.</summary>
    public void EnvChangeResetAck()
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)3);
        _w.Write((byte)18);
        _w.Write((ushort)0);
    }

    public void LoginAck(string progName, byte[] version)
    {
        _w.Write((byte)0xAD);
        _w.Write((ushort)(1 + 4 + 1 + 2 * progName.Length + 4));
        _w.Write((byte)1); // T-SQL
        // TDS 7.4 is acknowledged whatever version the LOGIN7 asked for, where SQL Server answers
        // with a version both sides support.
        _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(progName);
        _w.Write(version);
    }

    public void Error(int number, byte @class, string message, string server, string procedure = "")
    {
        _w.Write((byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 2 * procedure.Length + 4));
        _w.Write(number);
        // State and, below, the line number are always 1, where SQL Server reports the error's own
        // state and the line that raised it.
        _w.Write((byte)1); // state
        _w.Write(@class);
        _w.Write((ushort)message.Length);
        _w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(server);
        BVarChar(procedure);
        _w.Write(1); // line
    }

    public void DoneToken(byte token, ushort status, long rowCount = 0)
    {
        _w.Write(token);
        _w.Write(status);
        // Always 0 here, where SQL Server gives the code of the command that finished, such as a
        // SELECT.
        _w.Write((ushort)0); // current command
        _w.Write(rowCount);
    }

    public void ReturnStatus(int value)
    {
        _w.Write((byte)0x79);
        _w.Write(value);
    }

    /// <summary>
    /// A result set of int and nvarchar columns: COLMETADATA, the rows, then the done token with the
    /// row count.
    /// </summary>
    public void ResultSet(string[] columns, Type[] types, IReadOnlyList<object?[]> rows, byte doneToken)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)columns.Length);
        for (int i = 0; i < columns.Length; i++)
        {
            _w.Write(0); // user type
            _w.Write((ushort)0x0001); // nullable
            TypeInfo(types[i]);
            BVarChar(columns[i]);
        }
        foreach (var row in rows)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                Value(types[i], row[i]);
            }
        }
        DoneToken(doneToken, DoneCount, rows.Count);
    }

    /// <summary>An output parameter (int or bit) of an RPC.</summary>
    public void ReturnValue(ushort ordinal, string name, object value)
    {
        _w.Write((byte)0xAC);
        _w.Write(ordinal);
        BVarChar(name);
        _w.Write((byte)0x01); // output parameter
        _w.Write(0); // user type
        _w.Write((ushort)0x0001);
        TypeInfo(value.GetType());
        Value(value.GetType(), value);
    }

    private void TypeInfo(Type type)
    {
        if (type == typeof(string))
        {
            _w.Write((byte)0xE7);
            _w.Write((ushort)256);
            _w.Write(Collation);
        }
        else if (type == typeof(bool))
        {
            _w.Write(new byte[] { 0x68, 1 });
        }
        else
        {
            _w.Write(new byte[] { 0x26, 4 });
        }
    }

    private void Value(Type type, object? value)
    {
        if (type == typeof(string))
        {
            var bytes = value == null ? null : Encoding.Unicode.GetBytes((string)value);
            _w.Write((ushort)(bytes?.Length ?? 0xFFFF));
            _w.Write(bytes ?? []);
        }
        else if (value == null)
        {
            _w.Write((byte)0);
        }
        else if (type == typeof(bool))
        {
            _w.Write(new byte[] { 1, (bool)value ? (byte)1 : (byte)0 });
        }
        else
        {
            _w.Write((byte)4);
            _w.Write((int)value);
        }
    }
}

// Stand-in for SQL Server: one client connection spoken to in TDS 7.4, without TLS.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

internal sealed class TdsSession(Socket socket, StandInServer server)
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, Prelogin = 0x12;
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const ushort SelectCommand = 0xC1;
    private const ushort ExecuteSqlProcId = 10;

    private readonly NetworkStream stream = new(socket, ownsSocket: true);
    private int packetSize = 4096;
    private SqlSession? session;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await ReadMessageAsync(cancellationToken) is var (type, payload) && type != 0)
            {
                switch (type)
                {
                    case Prelogin:
                        await SendAsync(PreloginReply(), cancellationToken);
                        break;
                    case Login7:
                        var (reply, requestedSize) = Login(payload);
                        await SendAsync(reply, cancellationToken);
                        if (requestedSize is not { } size) return;
                        // The new size is used only after the reply that announces it.
                        packetSize = size;
                        break;
                    case SqlBatch when session is not null:
                        await SendAsync(Batch(payload), cancellationToken);
                        break;
                    case Rpc when session is not null:
                        await SendAsync(Procedure(payload), cancellationToken);
                        break;
                    case Attention:
                        // Nothing is cancelled here; the attention only gets a DONE with the
                        // attention bit, because each request has already been answered in full
                        // before the next message is read.
                        await SendAsync(new TokenWriter().Done(Done, DoneAttention, 0, 0), cancellationToken);
                        break;
                    default:
                        return;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            session?.Dispose();
            await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads packets up to the one marked end-of-message; type 0 means the client has gone. The
    /// reset bit of pooled reuse needs no answer.
    /// </summary>
    private async Task<(byte Type, byte[] Payload)> ReadMessageAsync(CancellationToken cancellationToken)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactlyAsync(header, cancellationToken)) return (0, []);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!await ReadExactlyAsync(body, cancellationToken)) return (0, []);
            message.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
        }
    }

    private async Task<bool> ReadExactlyAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, cancellationToken);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    private async Task SendAsync(TokenWriter writer, CancellationToken cancellationToken)
    {
        var data = writer.ToArray();
        var chunk = packetSize - 8;
        byte packetId = 1;
        for (var offset = 0; offset == 0 || offset < data.Length; offset += chunk)
        {
            var length = Math.Min(chunk, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            // The SPID in every packet header is fixed at 51, unlike SQL Server, which gives each
            // session its own, and incoming packet ids are not checked.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
            packet[6] = packetId++;
            data.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet, cancellationToken);
        }
    }

    /// <summary>
    /// VERSION, ENCRYPTION = 2 (not supported), INSTOPT = 0 and MARS = 0, then the terminator.
    /// </summary>
    private static TokenWriter PreloginReply()
    {
        // Encryption is answered as not supported, so a client that requires encryption fails at
        // login, where SQL Server would negotiate TLS.
        byte[] options = [0x00, 0x00, 0x15, 0x00, 0x06, 0x01, 0x00, 0x1B, 0x00, 0x01, 0x02, 0x00, 0x1C, 0x00, 0x01, 0x04, 0x00, 0x1D, 0x00, 0x01, 0xFF];
        byte[] values = [16, 0, 0x03, 0xE8, 0, 0, 0x02, 0x00, 0x00];
        return new TokenWriter().Bytes(options).Bytes(values);
    }

    /// <summary>
    /// Gives the reply and, when the login is accepted, the packet size that the client asked for.
    /// </summary>
    private (TokenWriter Reply, int? PacketSize) Login(byte[] payload)
    {
        string Field(int at, bool password = false)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at)), length = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at + 2)) * 2;
            var bytes = payload.AsSpan(offset, length).ToArray();
            if (password)
            {
                for (var index = 0; index < bytes.Length; index++)
                {
                    var value = bytes[index] ^ 0xA5;
                    bytes[index] = (byte)((value << 4 | value >> 4) & 0xFF);
                }
            }

            return Encoding.Unicode.GetString(bytes);
        }

        var writer = new TokenWriter();
        try
        {
            session = SqlSession.Open(server, Field(40), Field(44, password: true), Field(68));
        }
        catch (SqlError error)
        {
            return (writer.Error(error).Done(Done, DoneError, 0, 0), null);
        }

        var requested = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8)), 512, 32767);
        // The old values in both ENVCHANGE tokens are fixed as master and 4096, whatever the
        // previous database and packet size were.
        writer.EnvChange(1, session.Database, "master").Collation().LoginAck().EnvChange(4, requested.ToString(), "4096").Done(Done, 0, 0, 0);
        return (writer, requested);
    }

    private TokenWriter Batch(byte[] payload)
    {
        var headers = BinaryPrimitives.ReadInt32LittleEndian(payload);
        var text = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
        var writer = new TokenWriter();
        try
        {
            session!.Execute(text, new(StringComparer.OrdinalIgnoreCase), outcome => Write(writer, outcome, Done));
            return writer.Done(Done, 0, 0, 0);
        }
        catch (Exception exception)
        {
            return writer.Error(SqlError.From(exception)).Done(Done, DoneError, 0, 0);
        }
    }

    /// <summary>
    /// Only sp_executesql is served: @stmt and @params come unnamed, then the named parameters.
    /// </summary>
    private TokenWriter Procedure(byte[] payload)
    {
        var writer = new TokenWriter();
        try
        {
            var reader = new RpcReader(payload);
            // A procedure sent by name reads as -1 here, so it is refused as well.
            if (reader.ReadProcId() != ExecuteSqlProcId) throw new SqlError(2812, 16, "Could not find stored procedure.");
            var parameters = reader.ReadParameters();
            var variables = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in parameters.Skip(2)) variables[name] = value;
            session!.Execute(parameters[0].Value as string ?? "", variables, outcome => Write(writer, outcome, DoneInProc));
            // The return status is always 0, and no output parameters are sent back, unlike a real
            // sp_executesql call with OUTPUT parameters.
            return writer.ReturnStatus(0).Done(DoneProc, 0, 0, 0);
        }
        catch (Exception exception)
        {
            return writer.Error(SqlError.From(exception)).Done(DoneProc, DoneError, 0, 0);
        }
    }

    private static void Write(TokenWriter writer, Outcome outcome, byte doneToken)
    {
        if (outcome.Result is { } result)
        {
            writer.Result(result).Done(doneToken, DoneMore | DoneCount, SelectCommand, result.Rows.Count);
        }
        else
        {
            writer.Done(doneToken, DoneMore | DoneCount, 0, outcome.Affected);
        }
    }

    private sealed class RpcReader(byte[] payload)
    {
        private int position = BinaryPrimitives.ReadInt32LittleEndian(payload);

        /// <summary>
        /// Reads the procedure id and the option flags; a procedure sent by name gives -1.
        /// </summary>
        public int ReadProcId()
        {
            var nameLength = UInt16();
            if (nameLength != 0xFFFF)
            {
                position += nameLength * 2 + 2;
                return -1;
            }

            var id = UInt16();
            position += 2;
            return id;
        }

        public List<(string Name, object? Value)> ReadParameters()
        {
            var result = new List<(string, object?)>();
            while (position < payload.Length)
            {
                var nameLength = payload[position++];
                var name = Encoding.Unicode.GetString(payload, position, nameLength * 2);
                position += nameLength * 2 + 1;
                result.Add((name, Value()));
            }

            return result;
        }

        private object? Value()
        {
            var type = payload[position++];
            switch (type)
            {
                // Only intn, bitn, floatn, nvarchar, varchar and varbinary parameters are read;
                // any other type, such as decimal or datetime, ends the request with error 102.
                case 0x26 or 0x68 or 0x6D:
                    position++;
                    var length = payload[position++];
                    var span = payload.AsSpan(position, length);
                    position += length;
                    return (type, length) switch
                    {
                        (_, 0) => null,
                        (0x6D, 4) => (double)BinaryPrimitives.ReadSingleLittleEndian(span),
                        (0x6D, _) => BinaryPrimitives.ReadDoubleLittleEndian(span),
                        (_, 1) => (long)span[0],
                        (_, 2) => (long)BinaryPrimitives.ReadInt16LittleEndian(span),
                        (_, 4) => (long)BinaryPrimitives.ReadInt32LittleEndian(span),
                        _ => BinaryPrimitives.ReadInt64LittleEndian(span)
                    };
                case 0xE7 or 0xA7 or 0xA5:
                    var maxLength = UInt16();
                    // The collation bytes are skipped, so varchar is decoded as UTF-8 whatever
                    // collation the client sent.
                    if (type != 0xA5) position += 5;
                    var bytes = maxLength == 0xFFFF ? Plp() : Short();
                    return bytes is null ? null
                        : type == 0xE7 ? Encoding.Unicode.GetString(bytes)
                        : type == 0xA7 ? Encoding.UTF8.GetString(bytes)
                        : bytes;
                default:
                    throw new SqlError(102, 16, $"Unsupported parameter type 0x{type:X2}.");
            }
        }

        private byte[]? Short()
        {
            var length = UInt16();
            if (length == 0xFFFF) return null;
            position += length;
            return payload[(position - length)..position];
        }

        private byte[]? Plp()
        {
            var total = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(position));
            position += 8;
            if (total == ulong.MaxValue) return null;
            var bytes = new MemoryStream();
            while (BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(position)) is var chunk && chunk > 0)
            {
                bytes.Write(payload, position + 4, chunk);
                position += 4 + chunk;
            }

            position += 4;
            return bytes.ToArray();
        }

        private int UInt16()
        {
            position += 2;
            return BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(position - 2));
        }
    }
}

// Stand-in for SQL Server: writes the TDS 7.4 tokens of the replies.
using System.Text;

namespace SqlServerStandIn;

internal sealed class TokenWriter
{
    /// <summary>
    /// LCID 0x0409 with a case-insensitive sort; without it every string parameter throws in the client.
    /// </summary>
    private static readonly byte[] CollationBytes = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream buffer = new();
    private readonly BinaryWriter writer;

    public TokenWriter() => writer = new BinaryWriter(buffer, Encoding.Unicode);

    public byte[] ToArray() => buffer.ToArray();

    public TokenWriter Bytes(byte[] bytes)
    {
        writer.Write(bytes);
        return this;
    }

    public TokenWriter EnvChange(byte type, string newValue, string oldValue) =>
        Token(0xE3, body => { body.Write(type); ByteText(body, newValue); ByteText(body, oldValue); });

    public TokenWriter Collation() =>
        Token(0xE3, body => { body.Write((byte)7); body.Write((byte)CollationBytes.Length); body.Write(CollationBytes); body.Write((byte)0); });

    /// <summary>
    /// TDS 7.4 (0x74000004), written high byte first as the client reads it.
    /// </summary>
    public TokenWriter LoginAck() =>
        Token(0xAD, body => { body.Write((byte)1); body.Write([0x74, 0x00, 0x00, 0x04]); ByteText(body, "SQL Server stand-in"); body.Write([16, 0, 0x03, 0xE8]); });

    public TokenWriter Error(SqlError error) =>
        Token(0xAA, body =>
        {
            body.Write(error.Number);
            // State is always 1, the server name is always StandIn, the procedure name is empty
            // and the line number is 1, rather than the values SQL Server reports.
            body.Write((byte)1);
            body.Write(error.Class);
            body.Write((ushort)error.Message.Length);
            body.Write(Encoding.Unicode.GetBytes(error.Message));
            ByteText(body, "StandIn");
            ByteText(body, "");
            body.Write(1);
        });

    public TokenWriter Done(byte token, ushort status, ushort command, long count)
    {
        writer.Write(token);
        writer.Write(status);
        writer.Write(command);
        writer.Write(count);
        return this;
    }

    public TokenWriter ReturnStatus(int value)
    {
        writer.Write((byte)0x79);
        writer.Write(value);
        return this;
    }

    /// <summary>
    /// COLMETADATA, then one ROW token per row.
    /// </summary>
    public TokenWriter Result(ResultSet result)
    {
        writer.Write((byte)0x81);
        writer.Write((ushort)result.Names.Length);
        for (var index = 0; index < result.Names.Length; index++)
        {
            writer.Write(0);
            writer.Write((ushort)0x0001);
            // Every column is sent as a nullable intn, bitn, floatn, nvarchar(max) or
            // varbinary(max), so clients see these types whatever the column was declared as.
            switch (result.Kinds[index])
            {
                case ColumnKind.Int: writer.Write([0x26, 4]); break;
                case ColumnKind.BigInt: writer.Write([0x26, 8]); break;
                case ColumnKind.Bit: writer.Write([0x68, 1]); break;
                case ColumnKind.Float: writer.Write([0x6D, 8]); break;
                case ColumnKind.NVarChar: writer.Write([0xE7, 0xFF, 0xFF]); writer.Write(CollationBytes); break;
                default: writer.Write([0xA5, 0xFF, 0xFF]); break;
            }

            ByteText(writer, result.Names[index].Length > 128 ? result.Names[index][..128] : result.Names[index]);
        }

        foreach (var row in result.Rows)
        {
            writer.Write((byte)0xD1);
            for (var index = 0; index < row.Length; index++) Value(result.Kinds[index], row[index]);
        }

        return this;
    }

    private void Value(ColumnKind kind, object? value)
    {
        switch (kind)
        {
            case ColumnKind.NVarChar or ColumnKind.VarBinary:
                if (value is null)
                {
                    writer.Write(ulong.MaxValue);
                    return;
                }

                var bytes = kind == ColumnKind.NVarChar ? Encoding.Unicode.GetBytes((string)value) : (byte[])value;
                writer.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }

                writer.Write(0);
                return;
            case var _ when value is null:
                writer.Write((byte)0);
                return;
            case ColumnKind.Int:
                writer.Write((byte)4);
                writer.Write((int)(long)value);
                return;
            case ColumnKind.BigInt:
                writer.Write((byte)8);
                writer.Write((long)value);
                return;
            case ColumnKind.Bit:
                writer.Write((byte)1);
                writer.Write((byte)((long)value != 0 ? 1 : 0));
                return;
            default:
                writer.Write((byte)8);
                writer.Write((double)value);
                return;
        }
    }

    private TokenWriter Token(byte token, Action<BinaryWriter> write)
    {
        var body = new MemoryStream();
        using (var bodyWriter = new BinaryWriter(body, Encoding.Unicode, leaveOpen: true)) write(bodyWriter);
        writer.Write(token);
        writer.Write((ushort)body.Length);
        writer.Write(body.ToArray());
        return this;
    }

    private static void ByteText(BinaryWriter target, string text)
    {
        target.Write((byte)text.Length);
        target.Write(Encoding.Unicode.GetBytes(text));
    }
}

internal enum ColumnKind { Int, BigInt, Bit, Float, NVarChar, VarBinary }

/// <summary>
/// Values are already converted to the column's kind: long, double, string or byte[].
/// </summary>
internal sealed record ResultSet(string[] Names, ColumnKind[] Kinds, List<object?[]> Rows);

/// <summary>
/// A result set, or the rows a statement touched.
/// </summary>
internal sealed record Outcome(ResultSet? Result, long Affected);

internal sealed class SqlError(int number, byte @class, string message) : Exception(message)
{
    public int Number { get; } = number;

    public byte Class { get; } = @class;

    /// <summary>
    /// Any other failure of a request is reported as error 102, and the connection stays usable.
    /// </summary>
    public static SqlError From(Exception exception) => exception as SqlError ?? new SqlError(102, 16, exception.Message);
}

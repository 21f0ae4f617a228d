// The stand-in Athena server: the wire format, written and read with its own code (not the client's).
using System.Buffers.Binary;
using System.Text;

namespace AthenaServer;

enum Cmd : short
{
    NotLicensed = -3, CommandNotSupported = -2, Error = -1, Ack = 1, RequestDebugLogs = 2,
    Attach = 100, Release = 102, Started = 200, Progress = 201, Complete = 202, Abort = 203,
    ThroughputTest = 300, Ping = 301, TestInProgress = -100, TestFailedToStart = -101
}

enum InfoId : short
{
    NAME = 0, MAKE = 1, MODEL = 2, SERIAL_NUMBER = 3, OS_NAME = 4, OS_VERSION = 5, OS_SDK = 6, MAC_ADDRESS = 7,
    IS_RESOURCE = 8, CLIENT_VERSION = 9, SUPPORTS_PHONE = 101, SUPPORTS_WIFI = 102, IMEI = 201, IMSI = 202, PHONE_NUMBER = 203
}

// One command: ASCII "Athena", Int16 version 1, Int16 command, Int16 key, Int16 content length, content; little-endian.
sealed class Command
{
    public short Id, Key;
    public byte[] Content;

    public string Name => NameOf(Id);
    public static string NameOf(short id) => Enum.IsDefined(typeof(Cmd), id) ? ((Cmd)id).ToString() : id.ToString();

    public static byte[] Frame(Cmd cmd, short key, byte[] content = null)
    {
        content ??= [];
        var b = new byte[14 + content.Length];
        Encoding.ASCII.GetBytes("Athena", b);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(6), 1);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(8), (short)cmd);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(10), key);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(12), (short)content.Length);
        content.CopyTo(b, 14);
        return b;
    }

    // Null unless the datagram is exactly one well-formed version 1 command.
    public static Command Parse(byte[] d, int n)
    {
        if (n < 14 || Encoding.ASCII.GetString(d, 0, 6) != "Athena") return null;
        short version = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(6));
        short length = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(12));
        if (version != 1 || length < 0 || 14 + length != n) return null;
        return new Command
        {
            Id = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(8)),
            Key = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(10)),
            Content = d[14..n]
        };
    }
}

// The stand-in Athena server: the control port, the console commands and the start of the program.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AthenaServer;

// A throughput test as commanded: Rate is a ThroughputRate (Fixed 0, Maximum 1, Burst 3).
sealed record TestSpec(string Direction, string Mode, short Rate, short Seconds, short Size, short Interval, short Burst, short Ratio)
{
    public static readonly TestSpec Default = new("downlink", "maximum", 1, 1, 1024, 10, 100, 1);
}

static class Program
{
    const string Usage = "usage: ping | abort | logs | test <uplink|downlink|bidirectional|tcp> <maximum|fixed|burst> <seconds> [packetSize] [intervalMs] [burstMs] [pauseRatio]";

    public static int Port = 11005;
    public static readonly ConcurrentDictionary<int, TestSpec> Tests = new();
    static readonly ConcurrentDictionary<short, string> sentKeys = new();
    static Socket control;
    static volatile IPEndPoint client;
    static short lastKey = 999, lastActivity = 0;

    public static void Say(string line) => Console.WriteLine(line);

    public static Socket Bind(int port)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveBufferSize = 8 << 20 };
        s.Bind(new IPEndPoint(IPAddress.Loopback, port));
        return s;
    }

    static void Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length > 0 && (!int.TryParse(args[0], out Port) || Port < 1 || Port > 65533))
        {
            Console.Error.WriteLine("usage: AthenaServer [port]");
            Environment.Exit(2);
        }
        TestPort downlink, uplink;
        try
        {
            control = Bind(Port);
            downlink = new TestPort(false, Bind(Port + 1));
            uplink = new TestPort(true, Bind(Port + 2));
        }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"cannot bind 127.0.0.1:{Port}-{Port + 2}: {e.Message}");
            Environment.Exit(1);
            return;
        }
        Say($"Athena stand-in server on 127.0.0.1:{Port} (downlink test port {Port + 1}, uplink test port {Port + 2})");
        new Thread(downlink.Loop) { IsBackground = true }.Start();
        new Thread(uplink.Loop) { IsBackground = true }.Start();
        new Thread(ReadInput) { IsBackground = true }.Start();
        ControlLoop(); // never returns: the end of standard input does not stop the server
    }

    static void ControlLoop()
    {
        var buf = new byte[65536];
        while (true)
        {
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = control.ReceiveFrom(buf, ref ep); } catch (SocketException) { continue; }
            var from = (IPEndPoint)ep;
            var c = Command.Parse(buf, n);
            if (c == null) { Say($"<- invalid datagram ({n} bytes) from {from}"); continue; }
            Say($"<- {c.Name} key {c.Key} from {from}");
            if (c.Id is (short)Cmd.Attach or (short)Cmd.Release)
            {
                PrintClientInfo(c.Content);
                if (c.Id == (short)Cmd.Attach) client = from;
                Send(Cmd.Ack, c.Key, null, from, "");
            }
            else if ((c.Id == (short)Cmd.Ack || c.Id < 0) && sentKeys.TryGetValue(c.Key, out var what))
                Say($"answer to {what} key {c.Key}: " + (c.Id == (short)Cmd.Ack ? "Ack" : "NAck " + c.Name));
        }
    }

    // Content: Int16 count, then count x (Int16 id, Int16 length, ASCII value).
    static void PrintClientInfo(byte[] content)
    {
        var r = new BinaryReader(new MemoryStream(content));
        long Left() => r.BaseStream.Length - r.BaseStream.Position;
        if (Left() < 2) { Say("client info: 0 fields"); Say("  (truncated)"); return; }
        int count = r.ReadInt16();
        Say($"client info: {count} fields");
        for (int i = 0; i < count; i++)
        {
            if (Left() < 4) { Say("  (truncated)"); return; }
            short id = r.ReadInt16(), length = r.ReadInt16();
            if (length < 0 || Left() < length) { Say("  (truncated)"); return; }
            string name = Enum.IsDefined(typeof(InfoId), id) ? ((InfoId)id).ToString() : id.ToString();
            Say($"  {name} ({id}) = {Encoding.ASCII.GetString(r.ReadBytes(length))}");
        }
    }

    static void Send(Cmd cmd, short key, byte[] content, IPEndPoint to, string detail)
    {
        Say($"-> {cmd} key {key}{detail} to {to}"); // printed first, so it is out before the datagram arrives
        try { control.SendTo(Command.Frame(cmd, key, content), to); }
        catch (SocketException e) { Say($"send failed: {e.Message}"); }
    }

    static void ReadInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var w = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            var cmd = w[0] switch { "ping" => Cmd.Ping, "abort" => Cmd.Abort, "logs" => Cmd.RequestDebugLogs, _ => (Cmd)0 };
            var test = w[0] == "test" ? ParseTest(w) : null;
            if (cmd == 0 && test == null || cmd != 0 && w.Length > 1) { Say(Usage); continue; }
            var to = client;
            if (to == null) { Say("no client attached"); continue; }
            lastKey = lastKey >= short.MaxValue ? (short)1000 : (short)(lastKey + 1);
            if (cmd != 0)
            {
                sentKeys[lastKey] = cmd.ToString();
                Send(cmd, lastKey, null, to, "");
                continue;
            }
            short activity = lastActivity = lastActivity >= short.MaxValue ? (short)1 : (short)(lastActivity + 1);
            Tests[activity] = test;
            sentKeys[lastKey] = Cmd.ThroughputTest.ToString();
            Send(Cmd.ThroughputTest, lastKey, TestContent(activity, test), to,
                $" activity {activity}: {test.Direction} {test.Mode} {test.Seconds} s, packet {test.Size}, interval {test.Interval} ms, burst {test.Burst} ms, ratio {test.Ratio}");
        }
    }

    // test <direction> <mode> <seconds> [packetSize] [intervalMs] [burstMs] [pauseRatio]
    static TestSpec ParseTest(string[] w)
    {
        string[] directions = { "uplink", "downlink", "bidirectional", "tcp" };
        short rate = (short)(w.Length < 3 ? -1 : w[2] switch { "fixed" => 0, "maximum" => 1, "burst" => 3, _ => -1 });
        if (w.Length < 4 || w.Length > 8 || !directions.Contains(w[1]) || rate < 0) return null;
        int[] defaults = { 0, 0, 0, 0, 1024, 10, 100, 1 }, least = { 0, 0, 0, 1, 64, 1, 1, 0 };
        var v = new short[8];
        for (int i = 3; i < 8; i++)
        {
            int x = defaults[i];
            if (i < w.Length && !int.TryParse(w[i], out x)) return null;
            if (x < least[i] || x > short.MaxValue) return null;
            v[i] = (short)x;
        }
        return new TestSpec(w[1], w[2], rate, v[3], v[4], v[5], v[6], v[7]);
    }

    // Both directions get the same values; "tcp" is Protocol TCP with direction Uplink.
    static byte[] TestContent(short activity, TestSpec t)
    {
        short protocol = (short)(t.Direction == "tcp" ? 1 : 0);
        short direction = t.Direction switch { "downlink" => 1, "bidirectional" => 2, _ => 0 };
        var ms = new MemoryStream();
        var b = new BinaryWriter(ms);
        b.Write(activity); b.Write((ushort)(Port + 1)); b.Write((ushort)(Port + 2));
        b.Write(protocol); b.Write(direction); b.Write(t.Seconds);
        b.Write(t.Rate); b.Write(t.Rate);
        b.Write(t.Burst); b.Write(t.Burst);
        b.Write(t.Ratio); b.Write(t.Ratio);
        b.Write(t.Interval); b.Write(t.Interval);
        b.Write(t.Size); b.Write(t.Size);
        return ms.ToArray();
    }
}

// The stand-in Athena server: the downlink and uplink test ports (the client's UdpDownlinkTest and UdpUplinkTest talk to these).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using static AthenaServer.Program;

namespace AthenaServer;

sealed class TestPort(bool uplink, Socket socket)
{
    sealed class Sender { public volatile bool Done; public long Sent; }

    readonly string name = uplink ? "uplink" : "downlink";
    readonly HashSet<int> started = [], completed = [];
    readonly ConcurrentDictionary<int, Sender> senders = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    // Uplink: TRAFFIC counted for the activity last started, with first/last arrival and the gaps over 20 ms (seconds).
    int activity = -1;
    bool counting;
    long received;
    double first, last, gaps;

    public void Loop()
    {
        var buf = new byte[65536];
        while (true)
        {
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = socket.ReceiveFrom(buf, ref ep); } catch (SocketException) { continue; }
            if (uplink && n >= 7 && Encoding.ASCII.GetString(buf, 0, 7) == "TRAFFIC") { CountTraffic(); continue; }
            var c = Command.Parse(buf, n);
            if (c == null) continue; // START, END and anything else that is not a command
            Say($"<- {c.Name} key {c.Key} on {name} port");
            bool isStarted = c.Id == (short)Cmd.Started, isComplete = c.Id == (short)Cmd.Complete;
            var r = new BinaryReader(new MemoryStream(c.Content));
            if (!(isStarted && c.Content.Length >= 4 || isComplete && c.Content.Length >= 12) || r.ReadInt16() != 300) continue;
            int act = r.ReadInt16();
            Sender sender = null;
            if (isStarted && started.Add(act))
            {
                Say($"{name} test {act}: started");
                if (uplink) { activity = act; counting = true; received = 0; gaps = 0; }
                else sender = senders[act] = new Sender();
            }
            else if (isComplete && completed.Add(act))
            {
                long theirs = r.ReadInt64();
                if (uplink) ReportUplink(act, theirs);
                else
                {
                    var s = senders.GetValueOrDefault(act);
                    if (s != null) s.Done = true;
                    Say($"downlink test {act} complete: server sent {(s == null ? 0 : Interlocked.Read(ref s.Sent))}, client received {theirs}");
                }
            }
            // The Ack goes out after the lines above are printed, and before the downlink traffic starts.
            try { socket.SendTo(Command.Frame(Cmd.Ack, c.Key), ep); } catch (SocketException) { }
            if (sender != null)
            {
                var to = (IPEndPoint)ep;
                new Thread(() => SendTraffic(act, to, sender)) { IsBackground = true }.Start();
            }
        }
    }

    void CountTraffic()
    {
        if (!counting) return;
        double now = clock.Elapsed.TotalSeconds;
        if (received == 0) first = now;
        else if (now - last > 0.020) gaps += now - last;
        last = now;
        received++;
    }

    void ReportUplink(int act, long theirs)
    {
        bool mine = act == activity;
        if (mine) counting = false;
        long m = mine ? received : 0;
        double span = m > 1 ? last - first : 0;
        double share = span > 0 ? 100 * (1 - gaps / span) : 0;
        Say($"uplink test {act} complete: client sent {theirs}, server received {m}, traffic {share:F0}% of {span:F1} s");
    }

    // START x10, TRAFFIC at the commanded rate, then END until the client's Complete (or 10 s).
    void SendTraffic(int act, IPEndPoint to, Sender s)
    {
        var t = Tests.GetValueOrDefault(act) ?? TestSpec.Default;
        var data = new byte[t.Size - 42];
        void Word(string w) { Array.Clear(data); Encoding.ASCII.GetBytes(w, data); }
        void Tx() { try { socket.SendTo(data, to); } catch (SocketException) { } }
        var sw = new Stopwatch();
        double Now() => sw.Elapsed.TotalMilliseconds;
        void WaitUntil(double ms)
        {
            while (Now() < ms && !s.Done)
                if (ms - Now() > 2) Thread.Sleep(1); else Thread.SpinWait(100);
        }
        void Traffic()
        {
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(7), Interlocked.Read(ref s.Sent));
            Tx();
            Interlocked.Increment(ref s.Sent);
        }

        Thread.Sleep(200);
        Word("START");
        for (int i = 0; i < 10; i++) Tx();
        Word("TRAFFIC");
        double end = t.Seconds * 1000.0;
        sw.Start();
        if (t.Rate == 1) // maximum
            while (Now() < end && !s.Done) Traffic();
        else if (t.Rate == 0) // fixed: one every interval, on a schedule that does not drift
            for (double next = 0; next < end && !s.Done; next += t.Interval) { WaitUntil(next); if (!s.Done) Traffic(); }
        else // burst: bursts of Burst ms adding up to Seconds, each followed by a pause of Burst x Ratio
            for (long b = 0, bursts = ((long)end + t.Burst - 1) / t.Burst; b < bursts && !s.Done; b++)
            {
                double start = b * t.Burst * (1.0 + t.Ratio);
                WaitUntil(start);
                while (Now() < start + t.Burst && !s.Done) Traffic();
                WaitUntil(start + t.Burst * (1.0 + t.Ratio));
            }

        Word("END");
        for (int i = 0; i < 50; i++) { Tx(); Thread.Sleep(1); }
        var ends = Stopwatch.StartNew();
        while (!s.Done && ends.ElapsedMilliseconds < 10000)
        {
            Thread.Sleep(200);
            if (!s.Done) for (int i = 0; i < 5; i++) Tx();
        }
    }
}

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorteRa.UniversalAthenaClient.Tests
{
    static class TestSupport
    {
        // The tests keep their own settings and local folder, never the user's.
        [ModuleInitializer]
        internal static void UseOwnApplicationData()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "athena-client-tests-" + Environment.ProcessId));
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }

    // An AthenaClient2 joined as Main joins it, its posts kept in order.
    sealed class Client : IDisposable
    {
        public readonly AthenaClient2 Athena = new AthenaClient2();
        public readonly ConcurrentQueue<string> Status = new(), Connection = new(), State = new(), Debug = new(), Trace = new();

        public Client(int port)
        {
            Athena.Address = "127.0.0.1";
            Athena.Port = port;
            Athena.Name = "Bench 7";
            Athena.SerialNumber = "SN42";
            Athena.IsResource = true;
            Athena.StatusUpdate += (sender, message) => Status.Enqueue(message);
            Athena.ConnectionUpdate += (sender, message) => Connection.Enqueue(message);
            Athena.AthenaUpdate += (sender, message) => State.Enqueue(message);
            Athena.DebugUpdate += (sender, message) => Debug.Enqueue(message);
            Athena.TraceUpdate += (sender, message) => Trace.Enqueue(message);
            Athena.Start();
        }

        public void WaitForStatus(string message, int seconds = 10) =>
            TestSupport.WaitFor(() => Status.Contains(message), message, seconds);

        public void Dispose() => Athena.Stop();
    }

    // The stand-in Athena server, run as its own process as the README runs it.
    sealed class StandInServer : IDisposable
    {
        readonly Process mProcess;
        public readonly ConcurrentQueue<string> Lines = new();

        public StandInServer(int port)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AthenaServer.dll")}\" {port}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            mProcess = Process.Start(start);
            mProcess.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            mProcess.BeginOutputReadLine();
            WaitFor("stand-in server on");
        }

        public void Send(string line)
        {
            Lines.Clear();
            mProcess.StandardInput.WriteLine(line);
            mProcess.StandardInput.Flush();
        }

        public Match WaitFor(string pattern, int seconds = 10)
        {
            Match found = null;
            TestSupport.WaitFor(() => (found = Lines.Select(l => Regex.Match(l, pattern)).FirstOrDefault(m => m.Success)) != null, pattern, seconds);
            return found;
        }

        public void Dispose()
        {
            mProcess.Kill();
            mProcess.WaitForExit();
        }
    }

    // A server socket of the test's own, framing commands with its own code.
    sealed class TestSocket : IDisposable
    {
        readonly Socket mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        EndPoint mClient = new IPEndPoint(IPAddress.Any, 0);

        public TestSocket()
        {
            mSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            mSocket.ReceiveTimeout = 5000;
        }

        public int Port => ((IPEndPoint)mSocket.LocalEndPoint).Port;

        public (short Version, AthenaCmdType Command, short Key, byte[] Content) Receive()
        {
            var data = new byte[2048];
            int count;
            do count = mSocket.ReceiveFrom(data, ref mClient);
            while (data[0] == 'S' || data[0] == 'T' || data[0] == 'E'); // an uplink's START, TRAFFIC and END packets
            Assert.Equal("Athena", Encoding.ASCII.GetString(data, 0, 6));
            return (BitConverter.ToInt16(data, 6), (AthenaCmdType)BitConverter.ToInt16(data, 8), BitConverter.ToInt16(data, 10), data[14..count]);
        }

        public (short Version, AthenaCmdType Command, short Key, byte[] Content) Receive(AthenaCmdType command)
        {
            var received = Receive();
            while (received.Command != command)
                received = Receive();
            return received;
        }

        public void Send(AthenaCmdType command, int key, short version = 1)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            writer.Write(Encoding.ASCII.GetBytes("Athena"));
            writer.Write(version);
            writer.Write((short)command);
            writer.Write((short)key);
            writer.Write((short)0);
            SendRaw(data.ToArray());
        }

        public void SendRaw(byte[] data) => mSocket.SendTo(data, mClient);

        public void Dispose() => mSocket.Dispose();
    }
}

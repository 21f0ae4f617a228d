using System.Text;
using Xunit;

namespace DorteRa.UniversalAthenaClient.Tests
{
    public sealed class AttachServerFixture : IDisposable
    {
        internal readonly StandInServer Server = new StandInServer(12105);
        public void Dispose() => Server.Dispose();
    }

    public class AttachTests : IClassFixture<AttachServerFixture>
    {
        readonly StandInServer mServer;

        public AttachTests(AttachServerFixture fixture) => mServer = fixture.Server;

        [Fact]
        public void AttachesWithItsInformationAndReleases()
        {
            mServer.Lines.Clear();
            using (var client = new Client(12105))
            {
                mServer.WaitFor(@"client info: 15 fields");
                mServer.WaitFor(@"NAME \(0\) = Bench 7$");
                mServer.WaitFor(@"SERIAL_NUMBER \(3\) = SN42$");
                mServer.WaitFor(@"IS_RESOURCE \(8\) = true$");
                mServer.WaitFor(@"CLIENT_VERSION \(9\) = UWP 1.0.100$");
                TestSupport.WaitFor(() => client.Connection.Contains("Connected"), "Connected");
                Assert.Equal("Running", client.State.Last());
                // A second Start, as Connect clicked again, releases the running attach before it attaches anew.
                mServer.Lines.Clear();
                client.Athena.Start();
                mServer.WaitFor(@"<- Release key \d+");
                mServer.WaitFor(@"<- Attach key \d+");
                mServer.Lines.Clear();
            }
            mServer.WaitFor(@"<- Release key \d+");
        }

        [Fact]
        public void StopAfterAnAckedAttachStillWaitsForTheReleaseAck()
        {
            using (var server = new TestSocket())
            {
                var client = new Client(server.Port);
                server.Send(AthenaCmdType.Ack, server.Receive(AthenaCmdType.Attach).Key);
                TestSupport.WaitFor(() => client.Connection.Contains("Connected"), "Connected");
                client.Dispose();
                // Stop returns once both its tasks have ended, the attach loop's too.
                Assert.Contains("ActionManager2.ConnectProcessTask() - FINISHED", client.Trace);
                for (int i = 0; i < 4; i++)
                    server.Receive(AthenaCmdType.Release);
            }
        }

        [Fact]
        public void AnswersTheServersCommands()
        {
            using (var client = new Client(12105))
            {
                TestSupport.WaitFor(() => client.Connection.Contains("Connected"), "Connected");
                mServer.Send("ping");
                mServer.WaitFor(@"answer to Ping key \d+: NAck CommandNotSupported");
                mServer.Send("abort");
                mServer.WaitFor(@"answer to Abort key \d+: NAck CommandNotSupported");
                mServer.Send("logs");
                mServer.WaitFor(@"answer to RequestDebugLogs key \d+: NAck Error");
            }
        }

        [Fact]
        public void RepeatedKeyNotLicensedInvalidAndOutOfDateCommands()
        {
            using (var server = new TestSocket())
            using (var client = new Client(server.Port))
            {
                var attach = server.Receive(AthenaCmdType.Attach);
                server.Send(AthenaCmdType.NotLicensed, attach.Key);
                server.Send(AthenaCmdType.NotLicensed, 900);
                client.WaitForStatus("Athena Server - UWP License Not Installed");

                server.Send(AthenaCmdType.Ping, 500);
                Assert.Equal(500, server.Receive(AthenaCmdType.CommandNotSupported).Key);
                server.Send(AthenaCmdType.Ping, 500);
                Assert.Equal(500, server.Receive(AthenaCmdType.Ack).Key);

                // A throughput test with no content can't start, and is refused as such.
                server.Send(AthenaCmdType.ThroughputTest, 502);
                Assert.Equal(502, server.Receive(AthenaCmdType.TestFailedToStart).Key);

                server.SendRaw(Encoding.ASCII.GetBytes("not a command at all"));
                client.WaitForStatus("Recieved an invalid command");
                Assert.Contains("ActionManager2.ProcessCommands() - Recieved an invalid command", client.Debug);
                server.Send(AthenaCmdType.Ping, 501, version: 2);
                client.WaitForStatus("Athena Client is out of date, please upgrade to the latest version");

                Assert.Single(client.Connection, "Not Licensed");
                Assert.Single(client.Status, "Athena Server - UWP License Not Installed");
            }
        }

        [Fact]
        public void KeepsTryingWithNoServerAndStillStops()
        {
            int port;
            using (var unused = new TestSocket())
                port = unused.Port;
            var client = new Client(port);
            TestSupport.WaitFor(() => client.Connection.Contains("Failed to Connected"), "Failed to Connected");
            client.Dispose();
            Assert.Equal("Not Running", client.State.Last());
        }

        [Fact]
        public void StartWithoutAddressOrStopBeforeStartPostsAnError()
        {
            var client = new AthenaClient2();
            var status = new List<string>();
            client.StatusUpdate += (sender, message) => status.Add(message);
            client.Stop();
            client.Start();
            Assert.Equal(2, status.Count(s => s.StartsWith("ERROR : ")));
        }
    }

    public class CmdParserTests
    {
        static byte[] Command(string name, short version, short command, short key, byte[] content)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            writer.Write(Encoding.ASCII.GetBytes(name));
            writer.Write(version);
            writer.Write(command);
            writer.Write(key);
            writer.Write((short)content.Length);
            writer.Write(content);
            return data.ToArray();
        }

        [Fact]
        public void ReadsAVersionOneCommandAndItsContent()
        {
            var parser = new CmdParser(Command("Athena", 1, 300, 77, new byte[] { 1, 2, 3 }));
            Assert.True(parser.IsValid);
            Assert.Equal((300, 77), (parser.CommandID, parser.MessageKey));
            Assert.Equal(new byte[] { 1, 2, 3 }, parser.Content);
            Assert.Equal(Command("Athena", 1, 300, 77, new byte[] { 1, 2, 3 }), CmdBuilder.Construct(77, AthenaCmdType.ThroughputTest, new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void RefusesShortForeignAndOtherVersionCommands()
        {
            var tooShort = new CmdParser(Command("Athena", 1, 1, 5, new byte[0])[..13]);
            Assert.False(tooShort.IsValid);
            Assert.Equal(0, tooShort.CommandVersion);
            Assert.False(new CmdParser(Command("Athena", 1, 1, 5, new byte[] { 1, 2, 3, 4 })[..16]).IsValid);

            var foreign = new CmdParser(Command("Hermes", 1, 1, 5, new byte[0]));
            Assert.False(foreign.IsValid);
            Assert.Equal(0, foreign.CommandVersion);

            var newer = new CmdParser(Command("Athena", 2, 1, 5, new byte[0]));
            Assert.False(newer.IsValid);
            Assert.Equal(2, newer.CommandVersion);
        }
    }
}

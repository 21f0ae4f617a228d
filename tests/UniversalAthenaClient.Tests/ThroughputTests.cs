using System.Collections.Concurrent;
using System.Text;
using Windows.Networking;
using Xunit;

namespace DorteRa.UniversalAthenaClient.Tests
{
    public sealed class ThroughputServerFixture : IDisposable
    {
        internal readonly StandInServer Server = new StandInServer(12205);
        internal readonly Client Client;

        public ThroughputServerFixture()
        {
            Client = new Client(12205);
            TestSupport.WaitFor(() => Client.Connection.Contains("Connected"), "Connected");
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
        }
    }

    public class ThroughputTests : IClassFixture<ThroughputServerFixture>
    {
        readonly StandInServer mServer;
        readonly Client mClient;

        public ThroughputTests(ThroughputServerFixture fixture)
        {
            mServer = fixture.Server;
            mClient = fixture.Client;
        }

        (long Sent, long Received) Run(string command, string finished, string complete)
        {
            mClient.Status.Clear();
            mServer.Send(command);
            mServer.WaitFor(@"answer to ThroughputTest key \d+: Ack");
            var counts = mServer.WaitFor(complete, 20);
            mClient.WaitForStatus(finished, 20);
            return (long.Parse(counts.Groups["sent"].Value), long.Parse(counts.Groups["received"].Value));
        }

        [Fact]
        public void UplinkSendsTrafficTheServerCounts()
        {
            var (sent, received) = Run("test uplink maximum 1", "UDP Uplink Test Finished",
                @"uplink test \d+ complete: client sent (?<sent>\d+), server received (?<received>\d+)");
            Assert.InRange(received, 1, sent);
        }

        [Fact]
        public void DownlinkCountsTheServersTraffic()
        {
            var (sent, received) = Run("test downlink fixed 1 1024 5", "UDP Downlink Test Finished",
                @"downlink test \d+ complete: server sent (?<sent>\d+), client received (?<received>\d+)");
            Assert.InRange(received, 1, sent);
        }

        [Fact]
        public void BiDirectionalFinishesOnceBothAreDone()
        {
            Run("test bidirectional maximum 1", "UDP Bi-Directional Test Finished",
                @"downlink test \d+ complete: server sent (?<sent>\d+), client received (?<received>\d+)");
            mServer.WaitFor(@"uplink test \d+ complete: client sent [1-9]\d*");
            Assert.DoesNotContain("UDP Uplink Test Finished", mClient.Status);
            Assert.DoesNotContain("UDP Downlink Test Finished", mClient.Status);
        }

        [Fact]
        public void BurstPausesForBurstTimesRatio()
        {
            Run("test uplink burst 1 1024 10 100 1", "UDP Uplink Test Finished",
                @"uplink test \d+ complete: client sent (?<sent>\d+), server received (?<received>\d+)");
            var share = int.Parse(mServer.WaitFor(@"traffic (\d+)% of").Groups[1].Value);
            Assert.InRange(share, 30, 70);
        }

        // A bi-directional fixed-rate UDP test of the test's own server ports.
        static ThroughputTest BiDirectional(int seconds, int downlinkPort, int uplinkPort)
        {
            var content = new MemoryStream();
            var writer = new BinaryWriter(content);
            foreach (int value in new[] { 7, downlinkPort, uplinkPort, 0, 2, seconds, 0, 0, 100, 100, 1, 1, 10, 10, 1024, 1024 })
                writer.Write((short)value);
            var test = ThroughputTest.Read(content.ToArray());
            test.HostName = new HostName("127.0.0.1");
            return test;
        }

        static void AckOnTry(TestSocket server, AthenaCmdType command, int tries)
        {
            short key = 0;
            for (int i = 0; i < tries; i++)
                key = server.Receive(command).Key;
            server.Send(AthenaCmdType.Ack, key);
        }

        [Fact]
        public async Task AnAckOnTheLastTryStillCounts()
        {
            using (var downlink = new TestSocket())
            using (var uplink = new TestSocket())
            {
                var test = BiDirectional(1, downlink.Port, uplink.Port);
                var status = new ConcurrentQueue<string>();
                var debug = new ConcurrentQueue<string>();
                test.Status += status.Enqueue;
                test.Debug += debug.Enqueue;

                Assert.True(test.Start());
                var downlinkServer = Task.Run(() =>
                {
                    AckOnTry(downlink, AthenaCmdType.Started, 10);
                    downlink.SendRaw(Encoding.ASCII.GetBytes("END"));
                    AckOnTry(downlink, AthenaCmdType.Complete, 10);
                });
                AckOnTry(uplink, AthenaCmdType.Started, 20);
                AckOnTry(uplink, AthenaCmdType.Complete, 20);
                await downlinkServer;
                TestSupport.WaitFor(() => status.Contains("UDP Bi-Directional Test Finished"), "the test to finish", 5);
                Assert.Contains("UdpDownlinkTest.Test() - Server has acknowledged test complete", debug);
                Assert.Contains("UdpUplinkTest2.Test() - Server has acknowledged test complete", debug);
            }
        }

        [Fact]
        public void ARefusedCommandIsNoSuccess()
        {
            // Closed test ports refuse the start: neither direction runs.
            int closed;
            using (var unused = new TestSocket())
                closed = unused.Port;
            var refused = BiDirectional(1, closed, closed);
            var status = new ConcurrentQueue<string>();
            refused.Status += status.Enqueue;
            Assert.True(refused.Start());
            TestSupport.WaitFor(() => status.Contains("UDP Bi-Directional Test Finished"), "the refused test to end", 5);
            Assert.Contains("UDP Uplink Test Failed To Start", status);
            Assert.Contains("UDP Downlink Test Failed To Start", status);

            // Ports closed once the test has started refuse its Complete commands.
            var debug = new ConcurrentQueue<string>();
            using (var downlink = new TestSocket())
            using (var uplink = new TestSocket())
            {
                var test = BiDirectional(1, downlink.Port, uplink.Port);
                test.Debug += debug.Enqueue;
                Assert.True(test.Start());
                AckOnTry(downlink, AthenaCmdType.Started, 1);
                downlink.SendRaw(Encoding.ASCII.GetBytes("END"));
                AckOnTry(uplink, AthenaCmdType.Started, 1);
            }
            TestSupport.WaitFor(() => debug.Count(m => m.EndsWith("Server failed to acknowledged test complete")) == 2, "both Complete commands to fail", 20);
            Assert.DoesNotContain(debug, m => m.EndsWith("Server has acknowledged test complete"));
        }

        [Fact]
        public void AbortStopsBothDirectionsOfARunningTest()
        {
            using (var downlink = new TestSocket())
            using (var uplink = new TestSocket())
            {
                var test = BiDirectional(30, downlink.Port, uplink.Port);
                var status = new ConcurrentQueue<string>();
                bool complete = false;
                test.Status += status.Enqueue;
                test.Complete += () => complete = true;

                Assert.True(test.Start());
                foreach (var server in new[] { downlink, uplink })
                    server.Send(AthenaCmdType.Ack, server.Receive(AthenaCmdType.Started).Key);
                Thread.Sleep(500);
                test.Abort();
                TestSupport.WaitFor(() => complete, "the aborted test to complete", 5);
                Assert.Contains("UDP Uplink Test Aborted", status);
                Assert.Contains("UDP Downlink Test Aborted", status);
            }
        }

        [Fact]
        public void BusyAndTcpTestsAreRefused()
        {
            mServer.Send("test tcp maximum 1");
            mServer.WaitFor(@"answer to ThroughputTest key \d+: NAck TestFailedToStart");

            mClient.Status.Clear();
            mServer.Send("test uplink maximum 2");
            mServer.WaitFor(@"answer to ThroughputTest key \d+: Ack");
            mServer.Send("test downlink maximum 1");
            mServer.WaitFor(@"answer to ThroughputTest key \d+: NAck TestInProgress");
            mServer.Send("ping");
            mServer.WaitFor(@"answer to Ping key \d+: NAck TestInProgress");
            mServer.WaitFor(@"uplink test \d+ complete", 20);
            mClient.WaitForStatus("UDP Uplink Test Finished");
        }
    }
}

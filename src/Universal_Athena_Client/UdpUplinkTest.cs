/*
 * Runs the client side of a UDP uplink throughput test. Start resolves the host and runs Test on a
 * pool thread. Test gets an acknowledged start command through, then sends a run of START markers
 * and TRAFFIC datagrams stamped with a sequence number and timer value, paced in one of three
 * modes. It follows them with a run of END markers and an acknowledged completion command carrying
 * the number of TRAFFIC datagrams sent. Incoming datagrams are read only while waiting for
 * acknowledgments, through ClientReceive and ProcessCommands, which set mAcked for the key in
 * mWaitForAckKey. Setters must be called before Start.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DorteRa.UniversalAthenaClient
{
    sealed partial class UdpUplinkTest
    {
        /// <summary>
        /// Cancelled by Abort. Every sending loop checks it, and Test turns it into an abort report
        /// after the measurement.
        /// </summary>
        private CancellationTokenSource mTokenSource = new CancellationTokenSource();
        private readonly object mSyncRoot = new object();

        static AutoResetEvent mClientDone;

        ThroughputDirection mDirection = ThroughputDirection.Downlink;

        public event StatusEventHandler Status;
        public event StatusEventHandler Trace;
        public event StatusEventHandler Debug;
        public event CompleteEventHandler Complete;

        int mActivityId;
        int mPortUL;
        Windows.Networking.HostName mHostName;
        int mDuration;
        ThroughputRate mUplinkTrafficMode = ThroughputRate.Maximum;
        int mUplinkInterval;
        int mUplinkPacketSize;
        BurstDuration mUplinkBurstDuration;
        TrafficToPauseRatio mUplinkTrafficToPauseRatio;

        IPEndPoint mLocalEndPoint;
        IPEndPoint mRemoteEndPoint;

        /// <summary>
        /// One UDP socket carries all traffic and control messages. Test disposes it at the end, so
        /// each instance runs one test.
        /// </summary>
        Socket mClient = new Socket(SocketType.Dgram, ProtocolType.Udp);
        SocketAsyncEventArgs mSendArgs = new SocketAsyncEventArgs();
        SocketAsyncEventArgs mReceiveArgs = new SocketAsyncEventArgs();

        /// <summary>
        /// Counts TRAFFIC datagrams sent. It is reset when the measurement starts and reported in
        /// the completion command, and its low four bytes are the sequence number written into each
        /// datagram.
        /// </summary>
        long mSentPacketCount = 0;
        /// <summary>
        /// mLastCommandKey is set only when an Ack matches, so a repeated Ack for that command is
        /// skipped. mWaitForAckKey is the key currently being waited for.
        /// </summary>
        int mLastCommandKey;
        int mWaitForAckKey;
        bool mAcked = false;

        private Task mTask;

        public int ActivityID { set { mActivityId = value; } }
        public int PortUL { set { mPortUL = value; } }
        public Windows.Networking.HostName HostName { set { mHostName = value; } }
        public ThroughputDirection Direction { set { mDirection = value; } }
        public int Duration { set { mDuration = value; } }
        public BurstDuration UplinkBurstDuration { set { mUplinkBurstDuration = value; } }
        public TrafficToPauseRatio UplinkTrafficToPauseRatio { set { mUplinkTrafficToPauseRatio = value; } }
        public ThroughputRate UplinkTrafficMode { set { mUplinkTrafficMode = value; } }
        public int UplinkInterval { set { mUplinkInterval = value; } }
        public int UplinkPacketSize { set { mUplinkPacketSize = value; } }

        public UdpUplinkTest()
        {
            // No handlers can be attached during construction, so this trace is never delivered.
            PostTrace("UdpUplinkTest2()");
        }

        public void Start()
        {
            PostTrace("UdpUplinkTest2.Start()");
            // Uses the first resolved address. The lookup runs on the caller's thread, so a
            // failure throws from Start itself.
            mRemoteEndPoint = new IPEndPoint(Dns.GetHostAddresses(mHostName.RawName)[0], mPortUL);
            // If the token is already cancelled here, Task.Run does not run Test, and Complete is
            // not raised.
            mTask = Task.Run(() => Test(), mTokenSource.Token);
        }

        void ClientSend(byte[] data)
        {
            mClient.SendTo(data, mRemoteEndPoint);
        }

        void ClientReceive()
        {
            try
            {
                // A new 1024-byte buffer is allocated for each call, and the slice copies only the
                // bytes actually received.
                byte[] data = new byte[1024];
                // Waits at most 100 ms for data, so WaitForAck re-checks its deadline at least
                // that often.
                if (mClient.Poll(100000, SelectMode.SelectRead))
                    ProcessCommands(data[..mClient.Receive(data)]);
            }
            catch (SocketException e)
            {
                // Socket errors are logged and swallowed so the acknowledgment wait continues.
                PostDebug("UdpUplinkTest2.ClientReceive() Exception: " + e.Message);
            }
        }

        public void Abort()
        {
            PostTrace("UdpUplinkTest2.Abort()");

            // Only requests cancellation; each loop notices it at its next check.
            mTokenSource.Cancel();
        }

        bool SendStartCommand()
        {
            try
            {
                PostTrace("UdpUplinkTest2.SendStartCommand()");

                ByteArrayBuilder cmdBuffer = new ByteArrayBuilder();
                cmdBuffer.Add((Int16)AthenaCmdType.ThroughputTest);
                cmdBuffer.Add((Int16)mActivityId);

                // A fresh key for each command lets ProcessCommands tell this command's Ack from
                // any other.
                int key = KeyGenerator.NewKey();

                byte[] data = CmdBuilder.Construct(key, AthenaCmdType.Started, cmdBuffer.GetBytes());

                int count = 0;
                mAcked = false;
                mWaitForAckKey = key;

                // Up to 20 rounds of at least 400 ms each give the server about 8 to 10 seconds.
                // If the twentieth wait still has no Ack, the method returns false.
                do
                {
                    ClientSend(data);

                    count++;

                    WaitForAck();

                    if (!mAcked && count >= 20)
                    {
                        PostDebug("UdpUplinkTest2.SendStartCommand() - Server did not respond to command");
                        return false;
                    }

                } while (!mAcked && count < 20);

                if (mAcked)
                    PostDebug("UdpUplinkTest2.SendStartCommand() - Command Sent");
            }
            catch (Exception e)
            {
                PostDebug("UdpUplinkTest2.SendStartCommand() Exception: " + e.Message);
                PostStatus("Send Command Error: " + e.Message);
                return false;
            }

            return true;
        }

        bool SendCompleteCommand()
        {
            try
            {
                PostTrace("UdpUplinkTest2.SendCompleteCommand()");

                ByteArrayBuilder cmdBuffer = new ByteArrayBuilder();
                cmdBuffer.Add((Int16)AthenaCmdType.ThroughputTest);
                cmdBuffer.Add((Int16)mActivityId);
                // Adds the sent count as a 64-bit value after the same header fields as the start
                // command.
                cmdBuffer.Add(mSentPacketCount);

                int key = KeyGenerator.NewKey();

                byte[] data = CmdBuilder.Construct(key, AthenaCmdType.Complete, cmdBuffer.GetBytes());

                int count = 0;
                mAcked = false;
                mWaitForAckKey = key;

                // Same 20-round retry as the start command, except that each unacknowledged round
                // sends extra END markers before the command is repeated.
                do
                {
                    ClientSend(data);

                    count++;

                    WaitForAck();

                    if (!mAcked && count >= 20)
                    {
                        PostDebug("UdpUplinkTest2.SendCompleteCommand() - Server did not respond to command");
                        return false;
                    }

                    // Four more END datagrams go out between unacknowledged rounds. None follow
                    // the final failed round, because that round returns first.
                    if (!mAcked)
                        SendEndPacket(4);

                } while (!mAcked && count < 20);

                if (mAcked)
                    PostDebug("UdpUplinkTest2.SendCompleteCommand() - Command Sent");
            }
            catch (Exception e)
            {
                PostDebug("UdpUplinkTest2.SendCompleteCommand() Exception: " + e.Message);
                PostStatus("Send Command Error: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a wildcard endpoint on the port for IPv4 or IPv6; any other family gives null.
        /// </summary>
        IPEndPoint GetLocalIPEndPoint(int port, AddressFamily addressFamily)
        {
            PostTrace("UdpUplinkTest2.GetLocalIPEndPoint()");

            IPEndPoint localEndPoint = null;

            switch (addressFamily)
            {
                case AddressFamily.InterNetwork:
                    localEndPoint = new IPEndPoint(IPAddress.Any, port);
                    break;

                case AddressFamily.InterNetworkV6:
                    localEndPoint = new IPEndPoint(IPAddress.IPv6Any, port);
                    break;

                default:
                    break;
            }

            return localEndPoint;
        }

        bool WaitForAck()
        {
            PostTrace("UdpUplinkTest.WaitForAck()");

            // Wait window of 400 ms. Each ClientReceive can block for up to 100 ms, so a wait may
            // run slightly past it.
            DateTime expire = DateTime.Now.AddMilliseconds(400);

            do
            {
                ClientReceive();

            } while (DateTime.Now < expire && !mAcked);

            return mAcked;
        }

        void ProcessCommands(byte[] cmdBuffer)
        {
            try
            {
                PostTrace("UdpUplinkTest.ProcessCommands()");

                // Every datagram is parsed as a control message; invalid ones are only logged.
                CmdParser responseCmd = new CmdParser(cmdBuffer);
                if (responseCmd.IsValid)
                {
                    // Skips a message whose key matches the last acknowledged command, so a
                    // duplicate Ack is ignored.
                    if (responseCmd.MessageKey != mLastCommandKey)
                    {
                        switch (responseCmd.CommandID)
                        {
                            case (int)AthenaCmdType.Ack:
                                PostTrace("UdpUplinkTest.ProcessCommands() - Ack Received");
                                if (responseCmd.MessageKey == mWaitForAckKey)
                                {
                                    mAcked = true;
                                    // Only a matching Ack updates the last key, so Acks for other
                                    // keys are logged each time they arrive.
                                    mLastCommandKey = responseCmd.MessageKey;
                                    PostDebug("UdpUplinkTest.ProcessCommands() - Command acked");
                                }
                                else
                                    PostDebug("UdpUplinkTest.ProcessCommands() - Command not acked");
                                break;

                            default:
                                PostTrace("UdpUplinkTest.ProcessCommands() - Unkown Command: " + responseCmd.CommandID);
                                break;
                        }
                    }
                }
                else
                    PostDebug("UdpUplinkTest.ProcessCommands() - Invalid command received");
            }
            catch (Exception e)
            {
                PostDebug("UdpUplinkTest.ProcessCommands() - Exception: " + e.Message);
                PostStatus("Process Command Error: " + e.Message);
            }
        }

        void PerformUplinkThroughputMeasurement()
        {
            try
            {
                PostTrace("UdpUplinkTest2.PerformUplinkThroughputMeasurement()");

                // The payload length is the configured packet size minus 42; for example, 1024
                // gives 982 bytes. It needs at least 19 bytes for the marker, sequence number and
                // timestamp. Smaller sizes throw, and the catch below reports the error as a
                // status.
                byte[] data = new byte[mUplinkPacketSize - 42];
                data[0] = (byte)'T';
                data[1] = (byte)'R';
                data[2] = (byte)'A';
                data[3] = (byte)'F';
                data[4] = (byte)'F';
                data[5] = (byte)'I';
                data[6] = (byte)'C';

                mSentPacketCount = 0;

                // Converts stopwatch ticks into ten-millionths of a second. With a
                // Stopwatch.Frequency of 10,000,000 the factor is 1; with 1,000,000 it is 10.
                float clockRateNano = (1f / Stopwatch.Frequency) * 10000000;
 
                if (mUplinkTrafficMode == ThroughputRate.Maximum)
                {
                    PostDebug("UdpUplinkTest2.PerformUplinkThroughputMeasurement() - UDP Blast");

                    // Each mode sends 100 START datagrams before its traffic and 50 END datagrams
                    // after it.
                    SendStartPacket(100);

                    PostDebug("UdpUplinkTest2.ProcessCommands() - Tx TRAFFIC");

                    Stopwatch l_timer = new Stopwatch();
                    l_timer.Start();

                    do
                    {
                        // Bytes 7–10 take the low four bytes of the count in machine byte order,
                        // so the sequence number wraps after 2^32 datagrams. Bytes 11–18 hold the
                        // time since the loop began.
                        byte[] l_packetArray = BitConverter.GetBytes(mSentPacketCount);
                        data[7] = l_packetArray[0];
                        data[8] = l_packetArray[1];
                        data[9] = l_packetArray[2];
                        data[10] = l_packetArray[3];

                        byte[] l_timestampArray = BitConverter.GetBytes((long)(clockRateNano * l_timer.ElapsedTicks));
                        data[11] = l_timestampArray[0];
                        data[12] = l_timestampArray[1];
                        data[13] = l_timestampArray[2];
                        data[14] = l_timestampArray[3];
                        data[15] = l_timestampArray[4];
                        data[16] = l_timestampArray[5];
                        data[17] = l_timestampArray[6];
                        data[18] = l_timestampArray[7];

                        // Sends as fast as the loop runs until mDuration seconds have passed; for
                        // example, 10 stops once 10000 ms have elapsed.
                        ClientSend(data);

                        mSentPacketCount++;

                    } while (l_timer.ElapsedMilliseconds < mDuration * 1000 && !mTokenSource.IsCancellationRequested);

                    l_timer.Stop();

                    SendEndPacket(50);
                }
                else if (mUplinkTrafficMode == ThroughputRate.FixedDataRate)
                {
                    PostDebug("UdpUplinkTest2.PerformUplinkThroughputMeasurement() - UDP Fixed Data Rate");

                    SendStartPacket(100);

                    PostDebug("UdpUplinkTest2.ProcessCommands() - Tx TRAFFIC");

                    Stopwatch l_timer = new Stopwatch();
                    l_timer.Start();

                    // Holds the time of the next send: a datagram goes out once mUplinkInterval
                    // milliseconds have passed since the previous one. For example, an interval of
                    // 5 over 10 seconds sends about 2000 datagrams, and an interval of 0 sends on
                    // every pass.
                    long l_timerCompare = l_timer.ElapsedMilliseconds + mUplinkInterval;

                    do
                    {
                        if (l_timer.ElapsedMilliseconds >= l_timerCompare)
                        {
                            byte[] l_packetArray = BitConverter.GetBytes(mSentPacketCount);
                            data[7] = l_packetArray[0];
                            data[8] = l_packetArray[1];
                            data[9] = l_packetArray[2];
                            data[10] = l_packetArray[3];

                            byte[] l_timestampArray = BitConverter.GetBytes((long)(clockRateNano * l_timer.ElapsedTicks));
                            data[11] = l_timestampArray[0];
                            data[12] = l_timestampArray[1];
                            data[13] = l_timestampArray[2];
                            data[14] = l_timestampArray[3];
                            data[15] = l_timestampArray[4];
                            data[16] = l_timestampArray[5];
                            data[17] = l_timestampArray[6];
                            data[18] = l_timestampArray[7];

                            ClientSend(data);

                            mSentPacketCount++;

                            // The next deadline is measured from the actual send, so lateness in
                            // one step is not made up later.
                            l_timerCompare = l_timer.ElapsedMilliseconds + mUplinkInterval;
                        }

                    } while (l_timer.ElapsedMilliseconds < mDuration * 1000 && !mTokenSource.IsCancellationRequested);

                    l_timer.Stop();

                    SendEndPacket(50);
                }
                else if (mUplinkTrafficMode == ThroughputRate.Burst)
                {
                    PostDebug("UdpUplinkTest2.PerformUplinkThroughputMeasurement() - UDP Burst Mode");

                    int numberOfLoops = 0;

                    // The burst duration's numeric value is used as milliseconds, and the pause is
                    // that value times the ratio's value. For example, a period of 200 with a
                    // ratio value of 2 gives a 400 ms pause.
                    int period = (int)mUplinkBurstDuration;
                    int delay = period * (int)mUplinkTrafficToPauseRatio;

                    // The burst count is the number of bursts per second times the duration; for
                    // example, _200ms with a duration of 10 gives 50 bursts. Any other value
                    // returns before any START is sent, so Test reports a count of 0.
                    switch (mUplinkBurstDuration)
                    {
                        case BurstDuration._1000ms:
                            numberOfLoops = mDuration;
                            break;

                        case BurstDuration._500ms:
                            numberOfLoops = mDuration * 2;
                            break;

                        case BurstDuration._200ms:
                            numberOfLoops = mDuration * 5;
                            break;

                        case BurstDuration._100ms:
                            numberOfLoops = mDuration * 10;
                            break;

                        default:
                            return;
                    }

                    SendStartPacket(100);

                    PostDebug("UdpUplinkTest2.ProcessCommands() - Tx TRAFFIC");

                    for (int i = 0; i < numberOfLoops && !mTokenSource.IsCancellationRequested; i++)
                    {
                        // A new stopwatch for each burst makes the timestamps restart from zero at
                        // every burst.
                        Stopwatch l_timer = new Stopwatch();
                        l_timer.Start();

                        // The transmit phase sends as fast as possible until the period has
                        // elapsed.
                        while (l_timer.ElapsedMilliseconds <= period && !mTokenSource.IsCancellationRequested)
                        {
                            byte[] l_packetArray = BitConverter.GetBytes(mSentPacketCount);
                            data[7] = l_packetArray[0];
                            data[8] = l_packetArray[1];
                            data[9] = l_packetArray[2];
                            data[10] = l_packetArray[3];

                            byte[] l_timestampArray = BitConverter.GetBytes((long)(clockRateNano * l_timer.ElapsedTicks));
                            data[11] = l_timestampArray[0];
                            data[12] = l_timestampArray[1];
                            data[13] = l_timestampArray[2];
                            data[14] = l_timestampArray[3];
                            data[15] = l_timestampArray[4];
                            data[16] = l_timestampArray[5];
                            data[17] = l_timestampArray[6];
                            data[18] = l_timestampArray[7];

                            ClientSend(data);

                            mSentPacketCount++;
                        }

                        // The pause phase busy-waits until period plus delay milliseconds after
                        // the burst began, keeping a CPU core busy.
                        while (l_timer.ElapsedMilliseconds <= period + delay && !mTokenSource.IsCancellationRequested) { }

                        l_timer.Stop();
                    }

                    SendEndPacket(50);
                }

                PostDebug("UdpUplinkTest2.PerformUplinkThroughputMeasurement() - Throughput Complete");
            }
            catch (Exception e)
            {
                PostDebug("UdpUplinkTest2.PerformUplinkThroughputMeasurement() - Exception: " + e.Message);
                PostStatus("An Error Occured Sending 'Traffic' Packet : " + e.Message);
            }
        }

        /// <summary>
        /// Sends Count datagrams of payload size that begin with "START" and are zero-filled after
        /// it.
        /// </summary>
        void SendStartPacket(int Count)
        {
            try
            {
                PostTrace("UdpUplinkTest2.SendStartPacket()");

                byte[] data = new byte[mUplinkPacketSize - 42];
                data[0] = (byte)'S';
                data[1] = (byte)'T';
                data[2] = (byte)'A';
                data[3] = (byte)'R';
                data[4] = (byte)'T';

                PostDebug("UdpDownlinkTest2.ProcessCommands() - Tx START");

                for (int i = 0; i < Count; i++)
                    ClientSend(data);
            }
            catch (Exception e)
            {
                PostDebug("UdpUplinkTest2.SendStartPacket() - Exception: " + e.Message);
                PostStatus("An Error Occured Sending 'Start' Packet : " + e.Message);
            }
        }

        void SendEndPacket(int Count)
        {
            try
            {
                PostTrace("UdpUplinkTest2.SendEndPacket()");

                // The END marker payload is the same size as traffic, with the rest of it
                // zero-filled.
                byte[] data = new byte[mUplinkPacketSize - 42];
                data[0] = (byte)'E';
                data[1] = (byte)'N';
                data[2] = (byte)'D';

                PostDebug("UdpDownlinkTest2.ProcessCommands() - Tx END");

                for (int i = 0; i < Count; i++)
                    ClientSend(data);

            }
            catch (Exception e)
            {
                PostDebug("UdpUplinkTest2.SendEndPacket() - Exception: " + e.Message);
                PostStatus("An Error Occured Sending 'End' Packet : " + e.Message);
            }
        }

        void Test()
        {
            PostTrace("UdpUplinkTest.Test()");

            try
            {
                SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();
                connectArgs.RemoteEndPoint = mRemoteEndPoint;

                // Both buffers are sized for 1000 packets; for example, a packet size of 1024
                // gives 1,024,000 bytes.
                mClient.ReceiveBufferSize = 1000 * mUplinkPacketSize;
                mClient.SendBufferSize = 1000 * mUplinkPacketSize;

                // The connect is not awaited. Sends name the endpoint explicitly through SendTo.
                mClient.ConnectAsync(connectArgs);

                PostDebug("UdpUplinkTest2.Test() - Connected to server");

                if (SendStartCommand())
                {
                    PostDebug("UdpUplinkTest2.Test() - Test starting");

                    PerformUplinkThroughputMeasurement();

                    // An Abort during sending becomes OperationCanceledException here, which skips
                    // the completion command.
                    mTokenSource.Token.ThrowIfCancellationRequested();

                    if (SendCompleteCommand())
                        PostDebug("UdpUplinkTest2.Test() - Server has acknowledged test complete");
                    else
                        PostDebug("UdpUplinkTest2.Test() - Server failed to acknowledged test complete");
                }
                else
                {
                    PostDebug("UdpUplinkTest2.Test() - Test failed to start");
                    PostStatus("UDP Uplink Test Failed To Start");
                }
            }
            catch (OperationCanceledException e)
            {
                PostDebug("UdpUplinkTest2.Test() OperationCanceledException: " + e.Message);
                PostStatus("UDP Uplink Test Aborted");
            }
            catch (Exception e)
            {
                PostDebug("UdpUplinkTest2.Test() Exception: " + e.Message);
                PostStatus("UDP Uplink Test Error : " + e.Message);
            }

            // Every exception is caught above, so this always runs: the socket is released and
            // Complete is raised with the uplink direction.
            mClient.Dispose();

            PostComplete((int)ThroughputDirection.Uplink);
        }

        void PostComplete(int Direction)
        {
            // Raises the event only when it has subscribers. Handlers raised from Test run on the
            // pool thread.
            if (Complete != null)
                Complete(Direction);
        }

        void PostStatus(String Messsage)
        {
            if (Status != null)
                Status(Messsage);
        }

        void PostDebug(String Messsage)
        {
            if (Debug != null)
                Debug(Messsage);
        }

        void PostTrace(String Messsage)
        {
            if (Trace != null)
                Trace(Messsage);
        }
    }
}

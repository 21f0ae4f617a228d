/*
 * Runs the client side of a UDP downlink throughput test. Start resolves the host and runs Test on
 * a pool thread. Test gets an acknowledged start command through to the server, then counts the
 * server's TRAFFIC datagrams until an END marker, a deadline or cancellation, and reports the
 * count in an acknowledged completion command. All reception goes through ClientReceive, which
 * polls the single socket and hands each datagram to ProcessCommands; that method sets mAcked,
 * mRunning and mPacketCount, which the waiting loops read. Setters must be called before Start,
 * and Complete is raised when Test finishes, on every path.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DorteRa.UniversalAthenaClient
{
    sealed partial class UdpDownlinkTest
    {
        public event StatusEventHandler Status;
        public event StatusEventHandler Debug;
        public event StatusEventHandler Trace;
        public event CompleteEventHandler Complete;

        /// <summary>
        /// Cancelled by Abort. Start also passes its token to Task.Run, and the measurement loops
        /// poll it so they can stop early.
        /// </summary>
        private CancellationTokenSource mTokenSource = new CancellationTokenSource();
        static AutoResetEvent mClientDone;

        /// <summary>
        /// Each flag is set once by ProcessCommands, so START, TRAFFIC and END are each logged only
        /// on their first datagram. Test clears all three before the exchange begins.
        /// </summary>
        bool mInStartMode;
        bool mInTrafficMode;
        bool mInEndMode;

        public int PacketSize { set { mDownlinkPacketSize = value; } }

        IPEndPoint mLocalEndPoint;
        IPEndPoint mRemoteEndPoint;

        /// <summary>
        /// One UDP socket serves both sending and receiving on the worker thread. Test disposes it
        /// at the end, so an instance runs a single test.
        /// </summary>
        Socket mClient = new Socket(SocketType.Dgram, ProtocolType.Udp);
        SocketAsyncEventArgs mSendArgs = new SocketAsyncEventArgs();
        SocketAsyncEventArgs mReceiveArgs = new SocketAsyncEventArgs();

        int mActivityId;
        int mPortDL;
        Windows.Networking.HostName mHostName;
        ThroughputProtocol mProtocol;
        ThroughputDirection mDirection = ThroughputDirection.Downlink;
        int mDuration;
        ThroughputRate mDownlinkTrafficMode = ThroughputRate.Maximum;
        int mDownlinkPacketSize = 1024;
        BurstDuration mDownlinkBurstDuration;
        TrafficToPauseRatio mDownlinkTrafficToPauseRatio;
        /// <summary>
        /// Snapshot of mPacketCount taken when the measurement ends. The completion command sends
        /// this value, so traffic counted afterwards is not reported.
        /// </summary>
        long mDLPacketCount;
        long mPacketCount;
        /// <summary>
        /// mLastCommandKey holds the key of the last valid control message handled, so an immediate
        /// repeat of it is skipped. mWaitForAckKey is the key of the command now awaiting
        /// acknowledgment.
        /// </summary>
        int mLastCommandKey;
        int mWaitForAckKey;
        bool mAcked;
        private bool mRunning;
        private Task mTask;
        /// <summary>
        /// Reused receive buffer of 65536 bytes, which is large enough for any single UDP datagram
        /// payload.
        /// </summary>
        byte[] mBuffer = new byte[65536];

        public int ActivityID { set { mActivityId = value; } }
        public int PortDL { set { mPortDL = value; } }
        public Windows.Networking.HostName HostName { set { mHostName = value; } }
        public ThroughputProtocol Protocol { set { mProtocol = value; } }
        public ThroughputDirection Direction { set { mDirection = value; } }
        public int Duration { set { mDuration = value; } }
        public ThroughputRate DownlinkTrafficMode { set { mDownlinkTrafficMode = value; } }
        public BurstDuration DownlinkBurstDuration { set { mDownlinkBurstDuration = value; } }
        public TrafficToPauseRatio DownlinkTrafficToPauseRatio { set { mDownlinkTrafficToPauseRatio = value; } }

        public UdpDownlinkTest()
        {
            // No handlers can be attached during construction, so this trace is never delivered.
            PostTrace("UdpDownlinkTest()");
        }

        public void Start()
        {
            PostTrace("UdpDownlinkTest.Start()");
            // Uses the first resolved address, whatever its family. Resolution runs on the
            // caller's thread, so a lookup failure throws from Start instead of reaching Test's
            // handlers.
            mRemoteEndPoint = new IPEndPoint(Dns.GetHostAddresses(mHostName.RawName)[0], mPortDL);
            // If the token is already cancelled at this point, Task.Run does not run Test, and
            // Complete is not raised.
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
                // Poll waits at most 100000 microseconds (100 ms), so the calling loops re-check
                // their deadlines at least that often. The range slice copies only the received
                // bytes; for example, a 1024-byte datagram yields a 1024-byte array.
                if (mClient.Poll(100000, SelectMode.SelectRead))
                    ProcessCommands(mBuffer[..mClient.Receive(mBuffer)]);
            }
            catch (SocketException e)
            {
                // Socket errors are logged and swallowed so one failed receive does not end the
                // waiting loops. Other exceptions propagate to the caller.
                PostDebug("UdpDownlinkTest.ClientReceive() Exception: " + e.Message);
            }
        }

        public void Abort()
        {
            try
            {
                PostTrace("UdpDownlinkTest.Abort()");
                // Only requests cancellation. The worker sees it at its next loop check, and Test
                // then reports the abort.
                mTokenSource.Cancel();
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.Abort() Exception: " + e.Message);
            }
        }

        IPEndPoint GetLocalIPEndPoint(int port, AddressFamily addressFamily)
        {
            PostTrace("UdpDownlinkTest.GetLocalIPEndPoint()");

            IPEndPoint localEndPoint = null;

            try
            {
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
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.GetLocalIPEndPoint() Exception: " + e.Message);
            }

            return localEndPoint;
        }

        bool SendTestStartCommand()
        {
            PostTrace("UdpDownlinkTest.SendTestStartCommand()");

            try
            {
                // A fresh key for each command lets ProcessCommands match the acknowledgment to
                // this command.
                int key = KeyGenerator.NewKey();

                ByteArrayBuilder cmdBuffer = new ByteArrayBuilder();
                // The payload is the test type followed by the activity id, both as 16-bit values.
                // CmdBuilder wraps it with the key and the Started command id.
                cmdBuffer.Add((Int16)AthenaCmdType.ThroughputTest);
                cmdBuffer.Add((Int16)mActivityId);

                byte[] data = CmdBuilder.Construct(key, AthenaCmdType.Started, cmdBuffer.GetBytes());

                int count = 0;

                // Set before the first send, so an Ack that arrives during WaitForAck is matched
                // against this key.
                mWaitForAckKey = key;
                mAcked = false;

                // Up to 10 send-and-wait rounds of at least 400 ms each give the server about 4 to
                // 5 seconds to acknowledge. For example, an Ack in the third round leaves count at
                // 3 and the method returns true.
                do
                {
                    ClientSend(data);

                    count++;

                    WaitForAck();

                    if (!mAcked && count >= 10)
                    {
                        PostDebug("UdpDownlinkTest.SendStartCommand() - Server did not respond to command");
                        return false;
                    }

                } while (!mAcked && count < 10);

                if (mAcked)
                    PostDebug("UdpDownlinkTest.SendStartCommand() - Command Sent");
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.SendStartCommand() Exception: " + e.Message);
                PostStatus("Send Command Error: " + e.Message);
                return false;
            }

            return true;
        }

        bool SendCompleteCommand()
        {
            try
            {
                PostTrace("UdpDownlinkTest.SendCompleteCommand()");

                int key = KeyGenerator.NewKey();

                ByteArrayBuilder cmdBuffer = new ByteArrayBuilder();
                cmdBuffer.Add((Int16)AthenaCmdType.ThroughputTest);
                cmdBuffer.Add((Int16)mActivityId);
                // Adds the received count as a 64-bit value and a 16-bit zero after the same
                // header fields as the start command.
                cmdBuffer.Add(mDLPacketCount);
                cmdBuffer.Add((Int16)0);

                byte[] data = CmdBuilder.Construct(key, AthenaCmdType.Complete, cmdBuffer.GetBytes());

                int count = 0;

                mWaitForAckKey = key;
                mAcked = false;

                do
                {
                    ClientSend(data);

                    count++;

                    WaitForAck();

                    if (!mAcked && count >= 10)
                    {
                        PostDebug("UdpDownlinkTest.SendCompleteCommand() - Server did not respond to command");
                        return false;
                    }

                } while (!mAcked && count < 10);

                if (mAcked)
                    PostDebug("UdpDownlinkTest.SendCompleteCommand() - Command Sent");
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.SendCompleteCommand() Exception: " + e.Message);
                PostStatus("Send Command Error: " + e.Message);
                return false;
            }

            return true;
        }

        bool WaitForAck()
        {
            try
            {
                PostTrace("UdpDownlinkTest.WaitForAck()");

                // Wait window of 400 ms. Each ClientReceive can block for up to 100 ms, so one
                // wait may run slightly past it.
                DateTime expire = DateTime.Now.AddMilliseconds(400);

                do
                {
                    ClientReceive();

                } while (DateTime.Now < expire && !mAcked);
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.WaitForAck() Exception: " + e.Message);
            }

            return mAcked;
        }

        void ProcessCommands(byte[] cmdBuffer)
        {
            try
            {
                // Datagrams starting with 'A' are parsed as control messages; other datagrams are
                // identified by their first three bytes. A short non-'A' datagram throws
                // IndexOutOfRangeException, which the catch below reports as a status.
                if (cmdBuffer[0] == 'A')
                {
                    PostTrace("UdpDownlinkTest.ProcessCommands() - Athena Control Command");

                    CmdParser responseCmd = new CmdParser(cmdBuffer);
                    if (responseCmd.IsValid)
                    {
                        // Skips a message whose key equals the last one handled, so a duplicated
                        // Ack is not processed twice.
                        if (responseCmd.MessageKey != mLastCommandKey)
                        {
                            switch (responseCmd.CommandID)
                            {
                                case (int)AthenaCmdType.Ack:
                                    PostTrace("UdpDownlinkTest.ProcessCommands() - Ack Received");
                                    // An Ack for another key is only logged and leaves mAcked
                                    // false, so the sender keeps retrying.
                                    if (responseCmd.MessageKey == mWaitForAckKey)
                                    {
                                        mAcked = true;
                                        mLastCommandKey = responseCmd.MessageKey;
                                        PostDebug("UdpDownlinkTest.ProcessCommands() - Command acked");
                                    }
                                    else
                                        PostDebug("UdpDownlinkTest.ProcessCommands() - Command not acked");
                                    break;

                                default:
                                    PostTrace("UdpDownlinkTest.ProcessCommands() - Unkown Command: " + responseCmd.CommandID);
                                    break;
                            }

                            // Every valid new message, whether or not it matched, becomes the
                            // last-seen key.
                            mLastCommandKey = responseCmd.MessageKey;
                        }
                    }
                    else
                        PostDebug("UdpDownlinkTest.ProcessCommands() - Invalid command received");
                }
                else if (cmdBuffer[0] == 'S' && cmdBuffer[1] == 'T' && cmdBuffer[2] == 'A')
                {
                    if (!mInStartMode)
                    {
                        mInStartMode = true;
                        PostDebug("UdpDownlinkTest.ProcessCommands() - Rx START");
                    }
                }
                else if (cmdBuffer[0] == 'T' && cmdBuffer[1] == 'R' && cmdBuffer[2] == 'A')
                {
                    // Counts every TRAFFIC datagram, including ones that arrive while waiting for
                    // an Ack. PerformDownlinkThroughputMeasurement resets the counter when the
                    // measurement starts.
                    mPacketCount++;

                    if (!mInTrafficMode)
                    {
                        mInTrafficMode = true;
                        PostDebug("UdpDownlinkTest.ProcessCommands() - Rx TRAFFIC");
                    }
                }
                else if (cmdBuffer[0] == 'E' && cmdBuffer[1] == 'N' && cmdBuffer[2] == 'D')
                {
                    if (!mInEndMode)
                    {
                        mInEndMode = true;
                        PostDebug("UdpDownlinkTest.ProcessCommands() - Rx END");
                    }
                    // Clearing mRunning ends the measurement loop at its next check.
                    if (mRunning)
                    {
                        mRunning = false;
                    }
                }
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.ProcessCommands() - Exception: " + e.Message);
                PostStatus("Process Command Error: " + e.Message);
            }
        }

        void PerformDownlinkThroughputMeasurement()
        {
            try
            {
                PostTrace("UdpDownlinkTest.PerformDownlinkThroughputMeasurement()");

                mRunning = true;
                // Resets the counter so traffic received before the measurement is not reported.
                mPacketCount = 0;

                DateTime end = DateTime.Now;

                // Any other traffic mode skips both loops, so the reported count stays 0.
                if (mDownlinkTrafficMode == ThroughputRate.FixedDataRate || mDownlinkTrafficMode == ThroughputRate.Maximum)
                {
                    PostTrace("UdpDownlinkTest.PerformDownlinkThroughputMeasurement() - Fixed Rate / Blast");

                    // The deadline is ten times the configured duration in seconds; for example, a
                    // duration of 10 gives 100 seconds. An END marker from the server ends the
                    // loop sooner.
                    end = DateTime.Now.AddSeconds(mDuration * 10);

                    do
                    {
                        ClientReceive();

                        if (DateTime.Now > end)
                            break;
                    } while (mRunning && !mTokenSource.IsCancellationRequested);
                }
                else if (mDownlinkTrafficMode == ThroughputRate.Burst)
                {
                    PostTrace("UdpDownlinkTest.PerformDownlinkThroughputMeasurement() - Burst Mode");

                    // The burst deadline is twice the duration multiplied by one plus the ratio's
                    // numeric value. For example, a duration of 10 and a ratio that casts to 3
                    // give 40, so the deadline is 80 seconds.
                    int duration = mDuration * (1 + (int)mDownlinkTrafficToPauseRatio);
                    end = DateTime.Now.AddSeconds(duration * 2);

                    do
                    {
                        ClientReceive();

                    } while (DateTime.Now < end && mRunning && !mTokenSource.IsCancellationRequested);
                }

                if (mRunning)
                    PostDebug("UDP Downlink Test mRunning = TRUE");
                else
                    PostDebug("UDP Downlink Test mRunning = FALSE");

                mDLPacketCount = mPacketCount;
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.PerformDownlinkThroughputMeasurement() Exception: " + e.Message);
                PostStatus("An Unexpected Problem Occured During The UDP Downlink Test" + e.Message);
            }
        }

        void Test()
        {
            PostTrace("UdpDownlinkTest.Test()");

            try
            {
                mInStartMode = false;
                mInTrafficMode = false;
                mInEndMode = false;

                SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();
                connectArgs.RemoteEndPoint = mRemoteEndPoint;

                // 209715200 bytes is 200 MiB, which holds incoming traffic that arrives between
                // reads. The send buffer fits 1000 packets; for example, a packet size of 1024
                // gives 1,024,000 bytes.
                mClient.ReceiveBufferSize = 209715200;
                mClient.SendBufferSize = 1000 * mDownlinkPacketSize;

                // The connect is not awaited. Later sends name the endpoint explicitly through
                // SendTo.
                mClient.ConnectAsync(connectArgs);

                PostDebug("UdpDownlinkTest.Test() - Connected to server");

                if (SendTestStartCommand())
                {
                    PostDebug("UdpDownlinkTest.Test() - Test starting");

                    PerformDownlinkThroughputMeasurement();

                    // Turns an Abort during measurement into OperationCanceledException. That
                    // skips the completion command and reports the test as aborted.
                    mTokenSource.Token.ThrowIfCancellationRequested();

                    PostDebug("UdpDownlinkTest.Test() - Received Packet Count: " + mDLPacketCount);

                    if (SendCompleteCommand())
                        PostDebug("UdpDownlinkTest.Test() - Server has acknowledged test complete");
                    else
                        PostDebug("UdpDownlinkTest.Test() - Server failed to acknowledged test complete");
                }
                else
                {
                    PostDebug("UdpDownlinkTest.Test() - Test failed to start");
                    PostStatus("UDP Downlink Test Failed To Start");
                }
            }
            catch (OperationCanceledException e)
            {
                PostDebug("UdpDownlinkTest.Test() OperationCanceledException: " + e.Message);
                PostStatus("UDP Downlink Test Aborted");
            }
            catch (Exception e)
            {
                PostDebug("UdpDownlinkTest.Test() Exception: " + e.Message);
                PostStatus("UDP Downlink Test Error: " + e.Message);
            }
            finally
            {
                // Runs on every path, so the socket is released and Complete is raised once with
                // the downlink direction.
                mRunning = false;
                mClient.Dispose();

                PostComplete((int)ThroughputDirection.Downlink);
            }
        }

        void PostComplete(int Direction)
        {
            // Raises the event only when it has subscribers. Handlers raised from Test run on the
            // pool thread, not on the thread that called Start.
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

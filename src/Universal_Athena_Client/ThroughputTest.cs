using System;
using System.Threading;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace DorteRa.UniversalAthenaClient
{
    internal sealed partial class ThroughputTest
    {
        /// <summary>
        /// Unlike the per-leg completion, this carries no direction.
        /// </summary>
        public delegate void CompleteEventHandler();

        public event StatusEventHandler Status;
        public event StatusEventHandler Trace;
        public event StatusEventHandler Debug;
        public event CompleteEventHandler Complete;

        private int mPortDL;
        private int mPortUL;
        private HostName mHostName;

        private ThroughputDirection mDirection = ThroughputDirection.Downlink;
        private int mActivityId;
        private ThroughputProtocol mProtocol;
        private int mDuration;
        // CancellationTokenSource used to cancel the scenario
        private CancellationTokenSource mTokenSource = new CancellationTokenSource();

        private ThroughputRate mDownlinkTrafficMode = ThroughputRate.Maximum;
        private ThroughputRate mUplinkTrafficMode = ThroughputRate.Maximum;

        private int mDownlinkInterval;
        private int mDownlinkPacketSize;
        private BurstDuration mDownlinkBurstDuration;
        private TrafficToPauseRatio mDownlinkTrafficToPauseRatio;

        private int mUplinkInterval;
        private int mUplinkPacketSize;
        private BurstDuration mUplinkBurstDuration;
        private TrafficToPauseRatio mUplinkTrafficToPauseRatio;

        private bool mUplinkComplete;
        private bool mDownlinkComplete;

        public int ActivityID { set { mActivityId = value; } }
        public int PortDL { set { mPortDL = value; } }
        public int PortUL { set { mPortUL = value; } }
        public HostName HostName { set { mHostName = value; } }
        public ThroughputProtocol Protocol { set { mProtocol = value; } }
        public ThroughputDirection Direction { set { mDirection = value; } }
        public int Duration { set { mDuration = value; } }
        public ThroughputRate DownlinkTrafficMode { set { mDownlinkTrafficMode = value; } }
        public ThroughputRate UplinkTrafficMode { set { mUplinkTrafficMode = value; } }
        public BurstDuration DownlinkBurstDuration { set { mDownlinkBurstDuration = value; } }
        public BurstDuration UplinkBurstDuration { set { mUplinkBurstDuration = value; } }
        public TrafficToPauseRatio DownlinkTrafficToPauseRatio { set { mDownlinkTrafficToPauseRatio = value; } }
        public TrafficToPauseRatio UplinkTrafficToPauseRatio { set { mUplinkTrafficToPauseRatio = value; } }
        public int DownlinkInterval { set { mDownlinkInterval = value; } }
        public int UplinkInterval { set { mUplinkInterval = value; } }
        public int DownlinkPacketSize { set { mDownlinkPacketSize = value; } }
        public int UplinkPacketSize { set { mUplinkPacketSize = value; } }

        public ThroughputTest()
        {
            PostTrace("ThroughputTest()");
        }

        // A ThroughputTest command's content: every setting but HostName, in the order declared, each an Int16 (the ports UInt16).
        public static ThroughputTest Read(byte[] Content)
        {
            // Expects 32 bytes, sixteen 2-byte fields. Short content throws EndOfStreamException
            // to the caller, since nothing here catches it. HostName is not in the content and
            // must be set before Start.
            ByteArrayParser Parser = new ByteArrayParser(Content);
            ThroughputTest Test = new ThroughputTest();
            Test.ActivityID = Parser.ReadInt16();
            // The ports are read unsigned, so values up to 65535 fit. Every other field is signed,
            // so a value above 32767 arrives negative.
            Test.PortDL = Parser.ReadUInt16();
            Test.PortUL = Parser.ReadUInt16();
            Test.Protocol = (ThroughputProtocol)Parser.ReadInt16();
            Test.Direction = (ThroughputDirection)Parser.ReadInt16();
            Test.Duration = Parser.ReadInt16();
            Test.DownlinkTrafficMode = (ThroughputRate)Parser.ReadInt16();
            Test.UplinkTrafficMode = (ThroughputRate)Parser.ReadInt16();
            Test.DownlinkBurstDuration = (BurstDuration)Parser.ReadInt16();
            Test.UplinkBurstDuration = (BurstDuration)Parser.ReadInt16();
            Test.DownlinkTrafficToPauseRatio = (TrafficToPauseRatio)Parser.ReadInt16();
            Test.UplinkTrafficToPauseRatio = (TrafficToPauseRatio)Parser.ReadInt16();
            Test.DownlinkInterval = Parser.ReadInt16();
            Test.UplinkInterval = Parser.ReadInt16();
            Test.DownlinkPacketSize = Parser.ReadInt16();
            Test.UplinkPacketSize = Parser.ReadInt16();
            return Test;
        }

        /// <summary>
        /// Returns true only when a UDP test launched without an exception. TCP, and any other
        /// protocol value, return false.
        /// </summary>
        public bool Start()
        {
            bool vRetVal = false;
            PostTrace("ThroughputTest.Start()");

            switch (mProtocol)
            {
                case ThroughputProtocol.UDP:
                    vRetVal = StartUdpTest();
                    break;
                case ThroughputProtocol.TCP:
                    vRetVal = StartTcpTest();
                    break;
            }
            return vRetVal;
        }

        /// <summary>
        /// Cancel runs the registered leg Abort callbacks on this thread. The source is never
        /// replaced, so after Abort any leg a later Start registers is aborted immediately.
        /// </summary>
        public void Abort()
        {
            PostTrace("ThroughputTest.Abort()");
            mTokenSource.Cancel();
        }

        private void LogDebug(String Message)
        {
            PostDebug(Message);
        }

        private void LogTrace(String Message)
        {
            PostTrace(Message);
        }

        /// <summary>
        /// The first switch records which leg reported. The second decides from the configured
        /// direction whether the whole test is done: a single-direction test completes on any
        /// report, a BiDirectional one only when both flags are set.
        /// </summary>
        private void Test_Complete(Int32 Direction)
        {
            switch (Direction)
            {
                case (Int32)ThroughputDirection.Uplink:
                    mUplinkComplete = true;
                    break;
                case (Int32)ThroughputDirection.Downlink:
                    mDownlinkComplete = true;
                    break;
            }

            switch (mDirection)
            {
                case ThroughputDirection.Uplink:
                    mUplinkComplete = true;
                    PostStatus("UDP Uplink Test Finished");
                    PostComplete();
                    break;
                case ThroughputDirection.Downlink:
                    mDownlinkComplete = false;
                    PostStatus("UDP Downlink Test Finished");
                    PostComplete();
                    break;
                case ThroughputDirection.BiDirectional:
                    // Both flags are reset in StartUdpTest, so this needs both legs of the current
                    // run.
                    if (mUplinkComplete && mDownlinkComplete)
                    {
                        PostStatus("UDP Bi-Directional Test Finished");
                        PostComplete();
                    }
                    break;
            }
        }

        private void UplinkTest_Status(string Message)
        {
            PostStatus(Message);
        }

        private void DownlinkTest_Status(string Message)
        {
            PostStatus(Message);
        }

        /// <summary>
        /// A direction other than Downlink starts the uplink leg, and one other than Uplink starts
        /// the downlink leg, so BiDirectional runs both. Each leg is fully configured before its
        /// Start.
        /// </summary>
        private bool StartUdpTest()
        {
            try
            {
                PostTrace("ThroughputTest.StartUdpTest()");
                // Reset before either leg starts, so earlier runs cannot satisfy the BiDirectional
                // check.
                mUplinkComplete = false;
                mDownlinkComplete = false;

                if (mDirection != ThroughputDirection.Downlink)
                {
                    UdpUplinkTest UplinkTest = new UdpUplinkTest();
                    UplinkTest.Status += UplinkTest_Status;
                    UplinkTest.Trace += LogTrace;
                    UplinkTest.Debug += LogDebug;
                    // Wired before Start so that a leg finishing quickly still reports.
                    UplinkTest.Complete += Test_Complete;
                    UplinkTest.ActivityID = mActivityId;
                    UplinkTest.PortUL = mPortUL;
                    UplinkTest.HostName = mHostName;
                    UplinkTest.Direction = mDirection;
                    UplinkTest.Duration = mDuration;
                    UplinkTest.UplinkTrafficMode = mUplinkTrafficMode;
                    UplinkTest.UplinkBurstDuration = mUplinkBurstDuration;
                    UplinkTest.UplinkTrafficToPauseRatio = mUplinkTrafficToPauseRatio;
                    UplinkTest.UplinkInterval = mUplinkInterval;
                    UplinkTest.UplinkPacketSize = mUplinkPacketSize;
                    // Registered before Start, so an Abort from this point on reaches the leg.
                    mTokenSource.Token.Register(UplinkTest.Abort);
                    UplinkTest.Start();
                }

                if (mDirection != ThroughputDirection.Uplink)
                {
                    UdpDownlinkTest DownlinkTest = new UdpDownlinkTest();
                    DownlinkTest.Status += DownlinkTest_Status;
                    DownlinkTest.Trace += LogTrace;
                    DownlinkTest.Debug += LogDebug;
                    DownlinkTest.Complete += Test_Complete;
                    DownlinkTest.ActivityID = mActivityId;
                    DownlinkTest.PortDL = mPortDL;
                    DownlinkTest.HostName = mHostName;
                    DownlinkTest.Protocol = mProtocol;
                    DownlinkTest.Direction = mDirection;
                    DownlinkTest.Duration = mDuration;
                    DownlinkTest.DownlinkTrafficMode = mDownlinkTrafficMode;
                    DownlinkTest.DownlinkBurstDuration = mDownlinkBurstDuration;
                    DownlinkTest.DownlinkTrafficToPauseRatio = mDownlinkTrafficToPauseRatio;
                    DownlinkTest.PacketSize = mDownlinkPacketSize;
                    mTokenSource.Token.Register(DownlinkTest.Abort);
                    DownlinkTest.Start();
                }
                // True means the legs were launched, not finished; the end arrives through
                // Complete.
                return true;
            }
            catch (Exception e)
            {
                // If the downlink setup throws, the uplink leg may already be running even though
                // false is returned.
                PostDebug("ThroughputTest.StartUdpTest() Exception: " + e.Message);
                return false;
            }
        }

        private bool StartTcpTest()
        {
            switch (mDirection)
            {
                case ThroughputDirection.Uplink:
                    break;
                case ThroughputDirection.Downlink:
                    break;
                case ThroughputDirection.BiDirectional:
                    break;
            }
            return false;
        }

        /// <summary>
        /// These raise events on the calling thread and do nothing with no subscribers.
        /// </summary>
        private void PostTrace(String Message)
        {
            if (Trace != null)
            {
                Trace(Message);
            }
        }

        private void PostDebug(String Message)
        {
            if (Debug != null)
            {
                Debug(Message);
            }
        }

        private void PostStatus(String Message)
        {
            if (Status != null)
            {
                Status(Message);
            }
        }

        private void PostComplete()
        {
            if (Complete != null)
            {
                Complete();
            }
        }
    }
}

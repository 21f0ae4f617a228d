/*
 * Runs a UDP client that registers this device with a remote server and answers the commands the
 * server sends back. Start resolves the server, binds a local socket and launches two background
 * loops: one receives datagrams and hands them to ProcessCommands, the other sends Attach messages
 * every ten seconds and retries until a matching Ack arrives. The loops share plain fields,
 * chiefly the awaited key, the acknowledged flag and the test flag, so an Ack seen on the receive
 * thread ends a retry loop on another thread. Every outcome is reported through string events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using System.Net;
using System.Net.Sockets;
using Windows.Storage.Streams;
using Windows.Networking;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFi;
using System.Threading;
using System.Runtime.CompilerServices;
using Windows.System.Profile;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace DorteRa.UniversalAthenaClient
{
    internal sealed partial class ActionManager2
    {
        /// <summary>
        /// Next key handed out by GenerateKey; it stays within 1 to 32000.
        /// </summary>
        private int mLastKey = 1;
        private string mDeviceName = "";
        private string mPhoneNumber = "";
        private string mSerialNumber = "";
        /// <summary>
        /// Set while a throughput test runs. It pauses the attach cycles and makes test and ping
        /// requests answer TestInProgress. Test_Complete or a failed start clears it.
        /// </summary>
        bool mTestInProgress = false;
        HostName mHostName = null;
        int mPort = 0;
        bool mIsResource = false;
        /// <summary>
        /// Key of the last command acted on. A datagram repeating it is only acknowledged again,
        /// not run again. It starts at 0.
        /// </summary>
        int mLastCommandKey = 0;
        /// <summary>
        /// Key of the Attach or Release now awaiting a reply; an Ack or NotLicensed with this key
        /// sets mAcked. The attach loop and Stop write it, and the receive thread reads it.
        /// </summary>
        int mWaitForAckKey = 0;
        bool mAcked = false;
        /// <summary>
        /// Makes the not-licensed notice appear once per instance; nothing resets it.
        /// </summary>
        bool mNotLicensedMessageDisplayed = false;

        public string SerialNumber { set { mSerialNumber = value; } }
        public string PhoneNumber { set { mPhoneNumber = value; } }
        public string DeviceName { set { mDeviceName = value; } }
        public bool IsResource { set { mIsResource = value; } }
        public HostName HostName { set { mHostName = value; } }
        public int Port { set { mPort = value; } }

        /// <summary>
        /// Receive buffer reused by every ClientReceive call. Only the received count is copied out
        /// before the next receive overwrites it.
        /// </summary>
        byte[] buffer = new byte[1024];
        int PACKET_SIZE = 4096;

        /// <summary>
        /// The single UDP socket shared by the receive loop, the attach loop and Stop; Start binds
        /// it.
        /// </summary>
        Socket mClient = new Socket(SocketType.Dgram, ProtocolType.Udp);
        SocketAsyncEventArgs mSendArgs = new SocketAsyncEventArgs();
        SocketAsyncEventArgs mReceiveArgs = new SocketAsyncEventArgs();
        IPEndPoint mLocalEndPoint = null;
        IPEndPoint mRemoteEndPoint = null;
        Task mReceiveTask;
        Task mConnectTask;

        bool mShutDownReceiveTask = false;
        bool mShutDownConnectTask = false;
        static AutoResetEvent mClientDone = new AutoResetEvent(false);
        public event AttachedEventHandler Attached;
        public event DelEventHandler CmdRecieved;
        public event StatusEventHandler Status;
        public event StatusEventHandler ConnectionStatus;
        public event StatusEventHandler Debug;
        public event StatusEventHandler Trace;
        public event NoAckEventHandler NoAck;

        WiFiAdapter mWiFiAdapter = null;

        public ActionManager2()
        {
            PostTrace("ActionManager2()");
        }

        public void Start()
        {
            PostTrace("ActionManager2.Start()");
            // OrderBy on a boolean key sorts false first, so IPv4 addresses come before IPv6 ones
            // and First picks IPv4 when one exists. First throws if resolution returns no address.
            IPAddress Address = Dns.GetHostAddresses(mHostName.RawName).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
            mRemoteEndPoint = new IPEndPoint(Address, mPort);
            // Port 0 lets the operating system choose a free local port, and the wildcard address
            // matches the socket's own address family.
            mLocalEndPoint = GetLocalIPEndPoint(0, mClient.AddressFamily);
            mClient.Bind(mLocalEndPoint);
            // Both flags are cleared before the loops start, or after an earlier Stop each loop
            // would exit at once.
            mShutDownReceiveTask = false;
            mShutDownConnectTask = false;
            mReceiveTask = Task.Run(() => ReceiveProcessTask());
            mConnectTask = Task.Run(() => ConnectProcessTask());
        }

        private void ClientSend(byte[] Data)
        {
            mClient.SendTo(Data, mRemoteEndPoint);
        }

        private void ClientReceive()
        {
            try
            {
                // Poll waits at most 400000 microseconds, 0.4 s, so the receive loop gets back to
                // its shutdown check at least that often even when nothing arrives.
                if (mClient.Poll(400000, SelectMode.SelectRead))
                {
                    // Sender only supplies an EndPoint of the right type; ReceiveFrom replaces it
                    // with the datagram's source.
                    EndPoint Sender = mLocalEndPoint;
                    int Count = mClient.ReceiveFrom(buffer, ref Sender);
                    // The range copies just the Count received bytes into a new array, so
                    // ProcessCommands never sees leftover bytes from an earlier, longer datagram.
                    ProcessCommands(buffer[..Count]);
                }
            }
            catch (SocketException Ex)
            {
                PostTrace("ActionManager2.ClientReceive() - EXCEPTION: " + Ex.Message);
            }
        }

        public bool Stop()
        {
            try
            {
                PostTrace("ActionManager2.Stop()");

                // Stopping the attach loop first keeps it from replacing mWaitForAckKey or
                // clearing mAcked while the Release retries below run. The receive loop must keep
                // running until those retries end, since only it can set mAcked.
                mShutDownConnectTask = true;

                // A fresh key keeps an Ack to an earlier Attach from counting as the Release
                // acknowledgement.
                mWaitForAckKey = GenerateKey();
                mAcked = false;

                // try 4 times to get an Ack
                int index = 0;
                // Up to four sends 400 ms apart, about 1.6 s at most, all with the same key; the
                // loop ends early once mAcked is set.
                do
                {
                    index++;
                    SendRelease(mWaitForAckKey);
                    Task.Delay(400).Wait();
                } while (!mAcked && index < 4);

                // now shut down the recieve task
                mShutDownReceiveTask = true;
                // Polls both tasks every 400 ms. The receive loop notices its flag within one 0.4
                // s poll. The attach loop may first finish an attach retry cycle already under
                // way.
                while (!mConnectTask.IsCompleted || !mReceiveTask.IsCompleted)
                {
                    Task.Delay(400).Wait();
                }
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager.Stop() Exception: " + Ex.Message);
            }
            if (mAcked)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Copies the whole message out of the reader and passes it to the same command handling
        /// that the UDP receive loop uses.
        /// </summary>
        private void Socket_MessageReceived(DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args)
        {
            DataReader dataReader = args.GetDataReader();
            byte[] response = new byte[dataReader.UnconsumedBufferLength];
            dataReader.ReadBytes(response);
            ProcessCommands(response);
        }

        /// <summary>
        /// Loops until Stop sets mShutDownReceiveTask, and each ClientReceive call blocks for at
        /// most 0.4 s. An exception other than SocketException ends the loop and is reported
        /// through Trace.
        /// </summary>
        private void ReceiveProcessTask()
        {
            try
            {
                while (!mShutDownReceiveTask)
                {
                    ClientReceive();
                }
                PostTrace("ActionManager2.ReceiveProcessTask() - FINISHED");
            }
            catch (System.Exception Ex)
            {
                PostTrace("ActionManager2.ReceiveProcessTask() - EXCEPTION: " + Ex.Message);
            }
        }

        private void ConnectProcessTask()
        {
            try
            {
                // Between cycles the loop waits 25 × 400 ms = 10 s in short steps, so Stop can end
                // the wait within 400 ms.
                while (!mShutDownConnectTask)
                {
                    if (!mTestInProgress)
                    {
                        // Each cycle takes a new key, so only an Ack to this cycle's Attach
                        // counts.
                        mAcked = false;
                        mWaitForAckKey = GenerateKey();

                        // try 4 times to get an Ack
                        int index = 0;
                        // Status is posted after every try. If the Ack answers the second send,
                        // subscribers see "Failed to Connected" once and then "Connected". After
                        // four unanswered tries the cycle gives up until the next one.
                        do
                        {
                            index++;
                            SendAttach(mWaitForAckKey);
                            Task.Delay(400).Wait();
                            if (mAcked)
                                PostConnectionStatus("Connected");
                            else
                                PostConnectionStatus("Failed to Connected");
                        } while (!mAcked && index < 4);
                    }
                    // wait ten seconds, cut short by Stop
                    for (int wait = 0; wait < 25 && !mShutDownConnectTask; wait++)
                        Task.Delay(400).Wait();
                }
                PostTrace("ActionManager2.ConnectProcessTask() - FINISHED");
            }
            catch (System.Exception Ex)
            {
                // An exception escaping here ends the attach loop, and no further Attach messages
                // are sent.
                PostStatus("Connect Exception: " + Ex.Message);
                PostTrace("ActionManager2.ConnectProcessTask() - EXCEPTION: " + Ex.Message);
            }
        }

        /// <summary>
        /// The NAck reuses the incoming command's key and passes the reason in the command-type
        /// position, with no content.
        /// </summary>
        private void SendNAck(int Key, AthenaCmdType Reason)
        {
            try
            {
                PostTrace("ActionManager2.SendNAck( Key: " + Key.ToString() + " )");
                byte[] Command = CmdBuilder.Construct(Key, Reason, null);
                ClientSend(Command);
            }
            catch (System.Exception Ex)
            {
                PostTrace("ActionManager2.SendNAck() - EXCEPTION: " + Ex.Message);
            }
        }

        /// <summary>
        /// An Ack echoes the key of the message it answers.
        /// </summary>
        private void SendAck(int Key)
        {
            try
            {
                PostTrace("ActionManager2.SendAck( Key: " + Key.ToString() + " )");
                byte[] Command = CmdBuilder.Construct(Key, AthenaCmdType.Ack, null);
                ClientSend(Command);
            }
            catch (System.Exception Ex)
            {
                PostTrace("ActionManager2.SendAck() - EXCEPTION: " + Ex.Message);
            }
        }

        /// <summary>
        /// Attach and Release carry the same client-info payload. It is rebuilt on each send, so
        /// changes made through the setters since the last try are included.
        /// </summary>
        private void SendAttach(int Key)
        {
            try
            {
                PostTrace("ActionManager2.SendAttach( Key: " + Key.ToString() + " )");
                byte[] ClientInfoBuffer = CreateClientInfo();
                byte[] Command = CmdBuilder.Construct(Key, AthenaCmdType.Attach, ClientInfoBuffer);
                ClientSend(Command);
            }
            catch (System.Exception Ex)
            {
                PostTrace("ActionManager2.SendAttach() - EXCEPTION: " + Ex.Message);
            }
        }

        private void SendRelease(int Key)
        {
            try
            {
                PostTrace("ActionManager2.SendRelease( Key: " + Key.ToString() + " )");
                byte[] ClientInfoBuffer = CreateClientInfo();
                byte[] Command = CmdBuilder.Construct(Key, AthenaCmdType.Release, ClientInfoBuffer);
                ClientSend(Command);
            }
            catch (System.Exception Ex)
            {
                PostTrace("ActionManager2.SendRelease() - EXCEPTION: " + Ex.Message);
            }
        }

        private void ProcessCommands(byte[] cmdBuffer)
        {
            try
            {
                CmdParser Parser = new CmdParser(cmdBuffer);
                // The trace casts CommandID even when the parse is invalid; the value only appears
                // in the message.
                PostTrace("ActionManager2.ProcessCommands(Valid Command: " + Parser.IsValid + ", Command: " + (AthenaCmdType)Parser.CommandID + ", Key: " + Parser.MessageKey + ")");
                if (Parser.IsValid)
                {
                    // A repeated key means a retransmission of a command already handled, so it is
                    // acknowledged again rather than run twice. Only the latest key is remembered:
                    // keys 5, 5, 6 run 5, re-ack 5 and then run 6, but 5, 6, 5 run all three.
                    if (Parser.MessageKey != mLastCommandKey)
                    {
                        switch ((AthenaCmdType)Parser.CommandID)
                        {
                            case AthenaCmdType.ThroughputTest:
                                ProcessThroughputTest(Parser.Content, Parser.MessageKey);
                                break;
                            case AthenaCmdType.Abort:
                                ProcessAbort(Parser.Content, Parser.MessageKey);
                                break;
                            case AthenaCmdType.Ping:
                                ProcessPing(Parser.Content, Parser.MessageKey);
                                break;
                            case AthenaCmdType.NotLicensed:
                                ProcessNotLicensed();
                                // NotLicensed also ends the wait for an Attach or Release reply,
                                // so the retry loops stop resending.
                                if (Parser.MessageKey == mWaitForAckKey)
                                    mAcked = true;
                                break;
                            case AthenaCmdType.Ack:
                                if (Parser.MessageKey == mWaitForAckKey)
                                    mAcked = true;
                                break;
                            default:
                                ProcessUnsupportedCommand(Parser.MessageKey);
                                break;
                        }
                        // Acks and unsupported commands also update the remembered key.
                        mLastCommandKey = Parser.MessageKey;
                    }
                    else
                    {
                        SendAck(Parser.MessageKey);
                    }
                }
                else
                {
                    // For invalid messages, version 0 is treated as garbage, and a version above
                    // the parser's own prompts an upgrade notice. Any other invalid message is
                    // dropped without a reply.
                    if (Parser.CommandVersion == 0)
                    {
                        PostStatus("Recieved an invalid command");
                        PostDebug("ActionManager2.ProcessCommands() - Recieved an invalid command");
                    }
                    else
                    {
                        if (Parser.CommandVersion > Parser.CurrentVersion)
                        {
                            PostStatus("Athena Client is out of date, please upgrade to the latest version");
                            PostDebug("ActionManager2.ProcessCommands() - Athena Client is out of date, please upgrade to the latest version");
                        }
                    }
                }
            }
            catch (System.Exception Ex)
            {
                PostStatus("Rx : Exception - " + Ex.Message);
                PostDebug("ActionManager2.ProcessCommands() Exception: " + Ex.Message);
            }
        }

        private void ProcessNotLicensed()
        {
            // The flag shows the notice only once, though every attach cycle can draw this reply
            // again.
            if (mNotLicensedMessageDisplayed == false)
            {
                PostStatus("Athena Server - UWP License Not Installed");
                PostConnectionStatus("Not Licensed");
                mNotLicensedMessageDisplayed = true;
            }
        }

        /// <summary>
        /// Abort is always answered with a CommandNotSupported NAck, and any running test is left
        /// alone.
        /// </summary>
        private void ProcessAbort(byte[] Command, int Key)
        {
            try
            {
                PostTrace("ActionManager2.ProcessAbort()");
                SendNAck(Key, AthenaCmdType.CommandNotSupported);
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.ProcessAbort() Exception: " + Ex.Message);
            }
        }

        /// <summary>
        /// A Ping only ever gets a NAck, and its reason tells whether a test is running.
        /// </summary>
        private void ProcessPing(byte[] Command, int Key)
        {
            try
            {
                PostTrace("ActionManager2.Ping()");
                if (!mTestInProgress)
                {
                    SendNAck(Key, AthenaCmdType.CommandNotSupported);
                }
                else
                {
                    SendNAck(Key, AthenaCmdType.TestInProgress);
                }
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.ProcessPing() Exception: " + Ex.Message);
            }
        }

        /// <summary>
        /// Runs for every valid command type the switch does not handle, and answers with an Error
        /// NAck.
        /// </summary>
        private void ProcessUnsupportedCommand(int Key)
        {
            try
            {
                PostTrace("ActionManager2.ProcessUnsupportedCommand()");
                SendNAck(Key, AthenaCmdType.Error);
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.ProcessUnsupportedCommand() Exception: " + Ex.Message);
            }
        }

        private void ProcessThroughputTest(byte[] Content, int Key)
        {
            try
            {
                PostTrace("ActionManager2.ProcessThroughputTest()");
                // Only one test runs at a time. A second request is refused with TestInProgress,
                // and the running test is untouched.
                if (mTestInProgress)
                {
                    SendNAck(Key, AthenaCmdType.TestInProgress);
                    return;
                }
                ThroughputTest Test = ThroughputTest.Read(Content);
                // The test is pointed at the same server host this client attaches to, and its
                // messages are forwarded through this class's events.
                Test.HostName = mHostName;
                Test.Trace += Test_Trace;
                Test.Debug += Test_Debug;
                Test.Status += Test_Status;
                Test.Complete += Test_Complete;

                // The flag is set before Start so the attach loop pauses and further requests are
                // refused while the test starts. A failed start, or an exception from Read or
                // Start, clears it again and answers TestFailedToStart.
                mTestInProgress = true;
                if (Test.Start())
                {
                    SendAck(Key);
                }
                else
                {
                    mTestInProgress = false;
                    SendNAck(Key, AthenaCmdType.TestFailedToStart);
                }
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.ProcessThroughputTest() Exception: " + Ex.Message);
                mTestInProgress = false;
                SendNAck(Key, AthenaCmdType.TestFailedToStart);
            }
        }

        private void Test_Trace(string Message)
        {
            PostTrace(Message);
        }

        private void Test_Debug(string Message)
        {
            PostDebug(Message);
        }

        /// <summary>
        /// Clears the flag, so the attach loop resumes and a new test can be accepted.
        /// </summary>
        private void Test_Complete()
        {
            mTestInProgress = false;
        }

        private void Test_Status(string Message)
        {
            PostStatus(Message);
        }

        /// <summary>
        /// Returns a wildcard endpoint on the given port for IPv4 or IPv6; any other family gives
        /// null.
        /// </summary>
        private IPEndPoint GetLocalIPEndPoint(int port, System.Net.Sockets.AddressFamily addressFamily)
        {
            IPEndPoint localEndPoint = null;
            try
            {
                PostTrace("ActionManager2.GetLocalIPEndPoint()");
                switch (addressFamily)
                {
                    case System.Net.Sockets.AddressFamily.InterNetwork:
                        {
                            localEndPoint = new IPEndPoint(IPAddress.Any, port);
                        }
                        break;
                    case System.Net.Sockets.AddressFamily.InterNetworkV6:
                        {
                            localEndPoint = new IPEndPoint(IPAddress.IPv6Any, port);
                        }
                        break;

                }
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.GetLocalIPEndPoint() Exception: " + Ex.Message);
            }
            return localEndPoint;
        }

        /// <summary>
        /// Synchronized locks the instance, so the attach loop and Stop, which run on different
        /// threads, never receive the same key.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private int GenerateKey()
        {
            try
            {
                PostTrace("ActionManager2.GenerateKey()");
                // When mLastKey is 32001 it is reset and 1 is returned. When it is 32000, 32000 is
                // returned and 32001 remains. Keys therefore run from 1 to 32000 and fit in 16
                // bits.
                if (mLastKey > 32000)
                    mLastKey = 1;
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.GenerateKey() Exception: " + Ex.Message);
            }
            return mLastKey++;
        }

        /// <summary>
        /// Parses the display name of the last host name that has IP information. Host names
        /// without it throw inside the inner try and are skipped. The method returns null when no
        /// name qualifies or the last one is not an address, because the throws from Last and Parse
        /// are caught.
        /// </summary>
        public IPAddress GetIPAddress()
        {
            PostTrace("ActionManager2.GetIPAddress()");

            IPAddress ipaddress = null;
            try
            {
                List<string> hostnames = new List<string>();

                foreach (HostName localHostName in Windows.Networking.Connectivity.NetworkInformation.GetHostNames().ToList())
                {
                    try
                    {
                        string name = localHostName.DisplayName;
                        var guid = localHostName.IPInformation.NetworkAdapter.NetworkItem.NetworkId;
                        // Each adapter's network id is posted to Status along the way.
                        PostStatus("ID: " + guid.ToString());
                        hostnames.Add(name);
                    }
                    catch { }
                }
                ipaddress = IPAddress.Parse(hostnames.Last());
            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.GetIPAddress() Exception: " + Ex.Message);
            }
            return ipaddress;
        }

        /// <summary>
        /// Requests Wi-Fi access, takes the first Wi-Fi adapter found and reports the connectivity
        /// level of its connected profile. Any failure, such as refused access or no adapter, is
        /// posted to Status and not thrown to the caller.
        /// </summary>
        private async Task InitializeFirstAdapter()
        {
            PostTrace("ActionManager.InitializeFirstAdapter()");

            try
            {
                // Just get the first adapter.
                if (await WiFiAdapter.RequestAccessAsync() != WiFiAccessStatus.Allowed)
                    throw new Exception("WiFiAccessStatus not allowed");
                else
                {
                    DeviceInformationCollection result = await DeviceInformation.FindAllAsync(WiFiAdapter.GetDeviceSelector());
                    if (result.Count >= 1)
                    {
                        mWiFiAdapter = await WiFiAdapter.FromIdAsync(result[0].Id);
                    }
                    else
                    {
                        throw new Exception("WiFi Adapter not found.");
                    }
                }

                var connectionProfile = await mWiFiAdapter.NetworkAdapter.GetConnectedProfileAsync();
                var level = connectionProfile.GetNetworkConnectivityLevel();
                PostStatus("Connectivity: " + level.ToString());
            }
            catch (Exception Ex)
            {
                PostStatus("Exception: " + Ex.Message);
            }
        }

        /// <summary>
        /// Builds the payload for Attach and Release: a 16-bit entry count, then for each entry a
        /// 16-bit tag, a 16-bit length and the string. The length is the string's character count.
        /// </summary>
        private byte[] CreateClientInfo()
        {
            PostTrace("ActionManager2.CreateClientInfo()");
            ByteArrayBuilder Info = new ByteArrayBuilder();
            try
            {
                // DeviceFamilyVersion is a decimal string holding a 64-bit number made of four
                // 16-bit fields, highest first. For example, major 10, minor 0, build 19041 and
                // revision 1 pack as (10 << 48) | (19041 << 16) | 1, which formats as
                // "10.0.19041.1".
                var version = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
                var major = (version & 0xFFFF000000000000L) >> 48;
                var minor = (version & 0x0000FFFF00000000L) >> 32;
                var build = (version & 0x00000000FFFF0000L) >> 16;
                var revision = (version & 0x000000000000FFFFL);
                var deviceFamilyVersion = String.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);

                //Use EasClientDeviceInformation to get different properties of device.
                EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();

                string isResource = mIsResource ? "true" : "false";
                string Version = "UWP 1.0.100";
                string IsOwner = "false";
                string IsEventReporting = "true";
                string Location = "N/A";
                string SSID = "N/A";

                // The two arrays pair by index, so they must keep the same length and order. An
                // insertion into only one shifts every later tag onto the wrong value.
                var ids = new[] { ClientInfoTag.DeviceName, ClientInfoTag.DeviceManufacturer, ClientInfoTag.DeviceModel, ClientInfoTag.DeviceID, ClientInfoTag.DeviceOS, ClientInfoTag.DeviceVersion, ClientInfoTag.DeviceSW, ClientInfoTag.DeviceHW, ClientInfoTag.DeviceIsResource, ClientInfoTag.ClientVersion, ClientInfoTag.DIDIntegrated, ClientInfoTag.DBSIntegrated, ClientInfoTag.SIM_MCC, ClientInfoTag.SIM_MNC, ClientInfoTag.SIM_MSISDN };
                var values = new[] { mDeviceName, deviceInfo.SystemManufacturer, deviceInfo.SystemProductName, mSerialNumber, deviceInfo.OperatingSystem, deviceFamilyVersion, "N/A", "", isResource, Version, IsOwner, IsEventReporting, Location, SSID, mPhoneNumber };

                // If any value is null, Length throws and the catch below handles it. The bytes
                // added up to that point are still returned, so a partial payload can be sent.
                Info.Add((short)ids.Length);
                for (int index = 0; index < ids.Length; index++)
                {
                    Info.Add((short)ids[index]);
                    Info.Add((short)values[index].Length);
                    Info.Add(values[index]);
                }

            }
            catch (System.Exception Ex)
            {
                PostDebug("ActionManager2.CreateClientInfo() Exception: " + Ex.Message);
            }

            return (Info.GetBytes());
        }

        private static string GetId()
        {
            // The result stays empty when the token API is missing or any step fails, because the
            // catch below swallows every exception.
            var id = "";

            try
            {
                if (Windows.Foundation.Metadata.ApiInformation.IsTypePresent("Windows.System.Profile.HardwareIdentification"))
                {
                    var packageSpecificToken = HardwareIdentification.GetPackageSpecificToken(null);
                    var hardwareId = packageSpecificToken.Id;

                    var dataReader = DataReader.FromBuffer(hardwareId);

                    byte[] bytes = new byte[hardwareId.Length];
                    dataReader.ReadBytes(bytes);

                    // BitConverter writes uppercase hex pairs joined by dashes; removing the
                    // dashes leaves one continuous hex string.
                    id = BitConverter.ToString(bytes).Replace("-", "");
                }

                throw new Exception("NO API FOR DEVICE ID PRESENT!");

            }
            catch (Exception)
            {
            }

            return id;
        }

        /// <summary>
        /// Each raiser checks for subscribers, so raising an event with none is a no-op. Handlers
        /// run synchronously on the calling thread, which is often a background loop, so UI
        /// subscribers must switch to their own thread.
        /// </summary>
        private void RaiseEvent(string Command)
        {
            if (CmdRecieved != null)
            {
                CmdRecieved.Invoke(Command);
            }
        }

        private void PostConnectionStatus(string Message)
        {
            if (ConnectionStatus != null)
            {
                ConnectionStatus.Invoke(Message);
            }
        }

        private void PostDebug(string Message)
        {
            if (Debug != null)
            {
                Debug.Invoke(Message);
            }
        }

        private void PostTrace(string Message)
        {
            if (Trace != null)
            {
                Trace.Invoke(Message);
            }
        }

        private void PostStatus(string Message)
        {
            if (Status != null)
            {
                Status.Invoke(Message);
            }
        }

        private void SendNoAck(string Message)
        {
            if (NoAck != null)
            {
                NoAck.Invoke(Message);
            }
        }

        private void PostAttached()
        {
            if (Attached != null)
            {
                Attached.Invoke();
            }
        }
    }
}

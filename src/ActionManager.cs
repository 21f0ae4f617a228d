using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Windows.Devices.WiFi;
using Windows.Devices.Enumeration;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage.Streams;
using Windows.System.Profile;

using System.Threading;
using System.Threading.Tasks;



namespace DorteRa.UniversalAthenaClient
{
    sealed internal partial class ActionManager
    {
        private bool mTestInProgress;
        private int mLastKey;
        private HostName mHostName;
        private int mPort;
        private string mDeviceName;
        private bool mIsResource;
        private string mPhoneNumber = "";
        private int mLastCommandKey;
        private byte[] buffer;
        private DatagramSocket mClient;
        private DataWriter  mWriter;
        private readonly SemaphoreSlim mSendLock = new SemaphoreSlim(1);
        private int mWaitForAckKey;
        private bool mAcked;
        private WiFiAdapter mWiFiAdapter;

        public bool IsBusy
        {
            get { return mTestInProgress; }
        }

        public string PhoneNumber
        {
            set { mPhoneNumber = value; }
        }

        public string DeviceName
        {
            set { mDeviceName = value; }
        }

        public bool IsResource
        {
            set { mIsResource = value; }
        }

        /// <summary>
        /// Address of the device to connect to.
        /// </summary>
        public HostName HostName
        {
            set { mHostName = value; }
        }

        /// <summary>
        /// Port of the device to connect to.
        /// </summary>
        public int Port
        {
            set { mPort = value; }
        }

        public  async Task<bool> Start()
        {
            PostTrace("ActionManager.Stop()");

            try
            {
                if(await Connect())
                {
                    mWaitForAckKey = GenerateKey();
                    mAcked = false;

                    int tries = 0;

                    do
                    {
                        tries += 1;
                        SendAttach(mWaitForAckKey);
                        await Task.Delay(400);
                    } while (!mAcked && tries < 4);

                    if (mAcked)
                    {
                        return (true);
                    }
                    else
                    {
                        return (false);
                    }
                }
                else
                { return (false);  }
            }
            catch (Exception ex)
            {
                PostDebug("ActionManager.Start() Exception:" + ex.Message);
                return (false);
            }


        }

        public bool Stop()
        {
            try
            {
                PostTrace("ActionManager.Stop()");

                mWaitForAckKey = GenerateKey();
                mAcked = false;

                int tries = 0;

                do
                {
                    tries += 1;
                    SendRelease(mWaitForAckKey);
                    Task.Delay(400).Wait();

                } while (!mAcked && tries < 4);
            }
            catch (Exception ex)
            {
                PostDebug("ActionManager.Stop() Exception: " +  ex.Message);
            }

            if (mAcked)
            { return (true);  }
            else
            { return (false); }
        }

        private void Socket_MessageReceived(DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args)
        {
            DataReader reader = args.GetDataReader();

            byte[] cmdBuffer = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(cmdBuffer);

            ProcessCommands(cmdBuffer);
        }

        private async void SendCommand(byte[] Command)
        {
            await mSendLock.WaitAsync();
            try
            {
                PostTrace("ActionManager.SendCommand()");

                mWriter.WriteBytes(Command);

                await mWriter.StoreAsync();
            }
            catch (Exception ex)
            {
                PostStatus("Send Command Exception: " + ex.Message);
                PostDebug("ActionManager.SendCommand() Exception: " + ex.Message);
            }
            finally
            {
                mSendLock.Release();
            }
        }

        private void SendNAck(int Key, AthenaCmdType Reason)
        {
            PostTrace("ActionManager.SendNAck( Key: " + Key.ToString() + " )");

            byte[] Command = CmdBuilder.Construct(Key, Reason, null);

            SendCommand(Command);
        }

        private void SendAck(int Key)
        {
            PostTrace("ActionManager.SendAck( Key: " + Key.ToString() + " )");

            byte[] Command = CmdBuilder.Construct(Key, AthenaCmdType.Ack, null);

            SendCommand(Command);
        }

        private void SendAttach(int Key)
        {
            PostTrace("ActionManager.SendAttach( Key: " + Key.ToString() + " )");

            byte[] Command = CmdBuilder.Construct(Key, AthenaCmdType.Attach, CreateClientInfo());

            SendCommand(Command);
        }

        private void SendRelease(int Key)
        {
            PostTrace("ActionManager.SendRelease( Key: " + Key.ToString() + " )");

            byte[] Command = CmdBuilder.Construct(Key, AthenaCmdType.Release, CreateClientInfo());

            SendCommand(Command);
        }

      
        private async Task<bool>  Connect()
        {
            PostTrace("ActionManager.Connect()");

            bool IsConnected = false;

            try
            {
                await mClient.ConnectAsync(mHostName, mPort.ToString());

                IsConnected = true;
                
            }
            catch (Exception ex)
            {
                PostStatus("Connect Exception: " + ex.Message);
                PostDebug("ActionManager.Connect() Exception: " + ex.Message);
            }

            return (IsConnected);
        }


        public event AttachedEventHandler Attached;
        public event DelEventHandler      CmdRecieved;
        public event StatusEventHandler   Status;
        public event StatusEventHandler   Debug;
        public event StatusEventHandler   Trace;
        public event NoAckEventHandler    NoAck;


        private void ProcessCommands( byte[] cmdBuffer )
        {
            try
            {
                PostTrace("ActionManager.ProcessCommands()");

                CmdParser parser = new CmdParser(cmdBuffer);

                if (parser.IsValid)
                {

                    if (parser.MessageKey != mLastCommandKey)
                    {
                        switch ((AthenaCmdType)parser.CommandID)
                        {
                            case AthenaCmdType.Ack:
                                {
                                    if (parser.MessageKey == mWaitForAckKey)
                                    {
                                        mAcked = true;
                                    }
                                    break;
                                }

                           

                            case AthenaCmdType.ThroughputTest:
                                {
                                    ProcessThroughputTest(parser.Content, parser.MessageKey);
                                    break;
                                }

                            case AthenaCmdType.Abort:
                                {
                                    ProcessAbort(parser.Content, parser.MessageKey);
                                    break;
                                }
                            case AthenaCmdType.Ping:
                                {
                                    ProcessPing(parser.Content, parser.MessageKey);
                                    break;
                                }
                            default:
                                {
                                    ProcessUnsupportedCommand(parser.MessageKey);
                                    break;
                                }
                        }

                        mLastCommandKey = parser.MessageKey;
                    }
                    else
                    {
                        SendAck(parser.MessageKey);
                    }

                    
                }
                else if(parser.CommandVersion != 0)
                {
                    if (parser.CommandVersion  > parser.CurrentVersion)
                    {
                        PostStatus("Athena Client is out of date, please upgrade to the latest version");
                        PostDebug("ActionManager.ProcessCommands() - Athena Client is out of date, please upgrade to the latest version");
                    }
                }
                else
                {
                    PostStatus("Recieved an invalid command");
                    PostDebug("ActionManager.ProcessCommands() - Recieved an invalid command");
                }

            }
            catch (Exception ex)
            {
                PostStatus("Rx : Exception - " + ex.Message);
                PostDebug("ActionManager.ProcessCommands() Exception: " + ex.Message);
            }
        }
        
        private void ProcessAbort(byte[] Command, int Key)
        {
            PostTrace("ActionManager.ProcessAbort()");

           

            SendNAck(Key, AthenaCmdType.CommandNotSupported);
        }

        private void ProcessPing(byte[] Command, int Key)
        {
            PostTrace("ActionManager.Ping()");

            if (mTestInProgress)
            {
                SendNAck(Key, AthenaCmdType.TestInProgress);
            }
            else
            {
                SendNAck(Key, AthenaCmdType.CommandNotSupported);
            }

        }

        private void ProcessUnsupportedCommand( int Key )
        {
            PostTrace("ActionManager.ProcessUnsupportedCommand()");

            SendNAck(Key, AthenaCmdType.Error);
        }


        private void ProcessThroughputTest(byte[] Content, int Key)
        {
            try
            {
                PostTrace("ActionManager.ProcessThroughputTest()");
                if (mTestInProgress)
                {
                    SendNAck(Key, AthenaCmdType.TestInProgress);
                    return;
                }
                ThroughputTest Test = ThroughputTest.Read(Content);
                Test.HostName = mHostName;
                Test.Trace += Test_Trace;
                Test.Debug += Test_Debug;
                Test.Status += Test_Status;
                Test.Complete += Test_Complete;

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
            catch (Exception Ex)
            {
                PostDebug("ActionManager.ProcessThroughputTest() Exception: " + Ex.Message);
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

        private void Test_Complete()
        {
            mTestInProgress = false;
        }

        private void Test_Status(string Message)
        {
            PostStatus(Message);
        }

        private int GenerateKey()
        {
            PostTrace("ActionManager.GenerateKey()");

            if(mLastKey > 32000)
            {
                mLastKey = 1;
            }

            return(mLastKey++);
        }

        public IPAddress GetIPAddress()
        {
            PostTrace("ActionManager.GetIPAddress()");

            var hostnames = new List<string>();

            foreach (var hostname in NetworkInformation.GetHostNames().ToList())
            {
                // IPInformation may be null
                try
                {
                    string name = hostname.DisplayName;
                    var netit = hostname.IPInformation.NetworkAdapter.NetworkItem;

                    Guid id = netit.NetworkId;

                    PostStatus("ID: " + id.ToString());

                    hostnames.Add(name);
                }
                catch { }
            }

            return hostnames.Count == 0 ? null : IPAddress.Parse(hostnames.Last());
        }

        private async Task InitializeFirstAdapter()
        {
            PostTrace("ActionManager.InitializeFirstAdapter()");

            try
            { 
                var access = await WiFiAdapter.RequestAccessAsync();

                if (access != WiFiAccessStatus.Allowed)
                {
                    throw new Exception("WiFiAccessStatus not allowed");
                }
                else
                {
                    var result = await DeviceInformation.FindAllAsync(WiFiAdapter.GetDeviceSelector());

                    if (result.Count >= 1)
                    {
                        mWiFiAdapter = await WiFiAdapter.FromIdAsync(result[0].Id);
                    }
                    else
                    {
                        throw new Exception("WiFi Adapter not found.");
                    }
                }

                var connectedProfile = await mWiFiAdapter.NetworkAdapter.GetConnectedProfileAsync();

                var level = connectedProfile.GetNetworkConnectivityLevel();

                PostStatus("Connectivity: " + level.ToString());


            }
            catch (Exception ex)
            {
                PostStatus("Exception: " + ex.Message);
            }



        }

        /// <summary>
        /// Constructs the buffer of client info.
        /// </summary>
        private byte[] CreateClientInfo()
        {
            PostTrace("ActionManager.CreateClientInfo()");

            ByteArrayBuilder builder = new ByteArrayBuilder();

            try
            {
                ulong version = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
                ulong major = (version & 0xFFFF000000000000L) >> 48;
                ulong minor = (version & 0x0000FFFF00000000L) >> 32;
                ulong build = (version & 0x00000000FFFF0000L) >> 16;
                ulong revision = (version & 0x000000000000FFFFL);
                string sysVersion = string.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
                EasClientDeviceInformation info = new EasClientDeviceInformation();

                builder.Add((short)ClientInfoTag.MessageVersion);  // Client_info message version

                PostStatus("Trying to get hardware ID: " + GetId());

                string Name = mDeviceName;
                string Manufacturer = info.SystemManufacturer;
                string Model = info.SystemProductName;
                string ID = GetId();
                string OS = info.OperatingSystem;
                string Version = sysVersion;
                string SW = "N/A";
                string HW = "";
                string Resource = "false";

                if(mIsResource)
                {
                    Resource = "true";
                }

                string AthenaVersion = "1.0.0";

                string DIDIntegratd = "false";
                string DBSIntegrated = "true";

                string MCC = "N/A";
                string MNC = "N/A";
                string MSISDN = mPhoneNumber;

                builder.Add((short)ClientInfoTag.DeviceName);
                builder.Add((short)Name.Length);
                builder.Add(Name);
                builder.Add((short)ClientInfoTag.DeviceManufacturer);
                builder.Add((short)Manufacturer.Length);
                builder.Add(Manufacturer);
                builder.Add((short)ClientInfoTag.DeviceModel);
                builder.Add((short)Model.Length);
                builder.Add(Model);
                builder.Add((short)ClientInfoTag.DeviceID);
                builder.Add((short)ID.Length);
                builder.Add(ID);
                builder.Add((short)ClientInfoTag.DeviceOS);
                builder.Add((short)OS.Length);
                builder.Add(OS);
                builder.Add((short)ClientInfoTag.DeviceVersion);
                builder.Add((short)Version.Length);
                builder.Add(Version);
                builder.Add((short)ClientInfoTag.DeviceSW);
                builder.Add((short)SW.Length);
                builder.Add(SW);
                builder.Add((short)ClientInfoTag.DeviceHW);
                builder.Add((short)HW.Length);
                builder.Add(HW);
                builder.Add((short)ClientInfoTag.DeviceIsResource);
                builder.Add((short)Resource.Length);
                builder.Add(Resource);
                builder.Add((short)ClientInfoTag.ClientVersion);
                builder.Add((short)AthenaVersion.Length);
                builder.Add(AthenaVersion);
                builder.Add((short)ClientInfoTag.DIDIntegrated);
                builder.Add((short)DIDIntegratd.Length);
                builder.Add(DIDIntegratd);
                builder.Add((short)ClientInfoTag.DBSIntegrated);
                builder.Add((short)DBSIntegrated.Length);
                builder.Add(DBSIntegrated);
                builder.Add((short)ClientInfoTag.SIM_MCC);
                builder.Add((short)MCC.Length);
                builder.Add(MCC);
                builder.Add((short)ClientInfoTag.SIM_MNC);
                builder.Add((short)MNC.Length);
                builder.Add(MNC);
                builder.Add((short)ClientInfoTag.SIM_MSISDN);
                builder.Add((short)MSISDN.Length);
                builder.Add(MSISDN);



            }
            catch (Exception ex)
            {
                PostDebug("ActionManager.CreateClientInfo() Exception: " + ex.Message);
            }

            return builder.GetBytes();


        }



        private static string GetId()
        {
            string id;

            if (Windows.Foundation.Metadata.ApiInformation.IsTypePresent(
                "Windows.System.Profile.HardwareIdentification"))
            {
                var token = HardwareIdentification.GetPackageSpecificToken(null);
                var hardwareId = token.Id;

                var dataReader = DataReader.FromBuffer(hardwareId);

                byte[] bytes = new byte[hardwareId.Length];
                dataReader.ReadBytes(bytes);

                id = BitConverter.ToString(bytes).Replace("-", "");


            }
            else
            {
                id = "";
            }

            return id;
        }



        private void RaiseEvent(string Command)
        {
            if (CmdRecieved != null)
            {
                CmdRecieved(Command);
            }
        }

        private void PostDebug(string Messsage)
        {
            if (Debug != null)
            {
                Debug(Messsage);
            }
        }

        private void PostTrace(string Messsage)
        {
            if (Trace != null)
            {
                Trace(Messsage);
            }
        }

        private void PostStatus(string Messsage)
        {
            if (Status != null)
            {
                Status(Messsage);
            }
        }

        private void SendNoAck(string Messsage)
        {
            if (NoAck != null)
            {
                NoAck(Messsage);
            }
        }

        private void PostAttached()
        {
            if (Attached != null)
            {
                Attached();
            }
        }

    }
}

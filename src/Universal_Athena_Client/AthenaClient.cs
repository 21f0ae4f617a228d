using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Connectivity;

namespace DorteRa.UniversalAthenaClient
{
    internal sealed partial class AthenaClient
    {
        public delegate void StatusEventHandler(Object sender, String Message);

        public event StatusEventHandler StatusUpdate;
        public event StatusEventHandler ConnectionUpdate;
        public event StatusEventHandler AthenaUpdate;
        public event StatusEventHandler DebugUpdate;
        public event StatusEventHandler TraceUpdate;

        private CancellationTokenSource mTokenSource = new CancellationTokenSource();
        private String mAddress = "";
        private int mPort;
        private ActionManager mActionManager;
        private System.Threading.Tasks.Task mTask;
        private bool mIsRunning;

        public String Address
        {
            get { return mAddress; }
            set { mAddress = value; }
        }

        public int Port
        {
            get { return mPort; }
            set { mPort = value; }
        }

        public AthenaClient()
        {

        }

        /// <summary>
        /// Retries every 8 seconds until mTokenSource is cancelled or an exception escapes. It
        /// starts a new attempt only while the ActionManager is not busy, so attempts never
        /// overlap. Because it is async void, the catch blocks below are the only place its errors
        /// are seen.
        /// </summary>
        private async void StartConnectionAttempts()
        {
            PostTraceStatus("AthenaClient.StartConnectionAttempts()");

            try
            {
                CancellationToken aCancelationToken = this.mTokenSource.Token;

                while (true)
                {
                    // Cancellation is checked only here. The delay below takes no token, so a
                    // cancel can take up to 8 seconds plus the length of one attempt to take
                    // effect.
                    aCancelationToken.ThrowIfCancellationRequested();

                    if (!mActionManager.IsBusy)
                    {
                        Boolean IsConnected = await mActionManager.Start();

                        // Local wall-clock time, zero-padded as hours:minutes:seconds; for example
                        // 9:05:03 becomes "09:05:03".
                        String sTime = DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00");
                        if (IsConnected == true)
                        {
                            PostConnectionStatus("Connected @ " + sTime);
                        }
                        else
                        {
                            PostConnectionStatus("Unable To Connect @ " + sTime);
                        }
                    }
                    await Task.Delay(8000);
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is the normal way out of the loop, so it is reported as a
                // connection state rather than as an error.
                PostConnectionStatus("Not Connected");
                PostDebugStatus("AthenaClient.StartConnectionAttempts() OperationCanceledException: " + ex.Message);
            }
            catch (Exception ex)
            {
                PostDebugStatus("AthenaClient.StartConnectionAttempts() Exception: " + ex.Message);
                PostStatus("ERROR : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first IPv4 host name that has IP information. It returns "" when there is
        /// none or when the lookup throws.
        /// </summary>
        private String GetIpAddress()
        {
            PostTraceStatus("AthenaClient.GetIpAddress()");
            String ipAddress = "";

            try
            {
                var hostnames = NetworkInformation.GetHostNames();

                foreach (var hn in hostnames)
                {
                    if (hn.IPInformation != null && hn.Type == HostNameType.Ipv4)
                    {
                        ipAddress = hn.ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                PostDebugStatus("AthenaClient.GetIpAddress() Exception: " + ex.Message);
            }

            return ipAddress;
        }

        private void ActionManager_Trace(string Message)
        {
            PostTraceStatus(Message);
        }

        private void ActionManager_Debug(string Message)
        {
            PostDebugStatus(Message);
        }

        private void ActionManager_Status(string Message)
        {
            PostStatus(Message);
        }

        /// <summary>
        /// Each Post method raises its event on the calling thread and does nothing when no handler
        /// is attached.
        /// </summary>
        private void PostTraceStatus(String Message)
        {
            if (TraceUpdate != null)
            {
                TraceUpdate(this, Message);
            }
        }

        private void PostDebugStatus(String Message)
        {
            if (DebugUpdate != null)
            {
                DebugUpdate(this, Message);
            }
        }

        private void PostConnectionStatus(String Message)
        {
            if (ConnectionUpdate != null)
            {
                ConnectionUpdate(this, Message);
            }
        }

        private void PostAthenaStatus(String Message)
        {
            if (AthenaUpdate != null)
            {
                AthenaUpdate(this, Message);
            }
        }

        private void PostStatus(String Message)
        {
            if (StatusUpdate != null)
            {
                StatusUpdate(this, Message);
            }
        }
    }
}

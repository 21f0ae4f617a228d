using System;
using Windows.Networking;
using Windows.Storage;

namespace DorteRa.UniversalAthenaClient
{
    internal sealed partial class AthenaClient2
    {
        public delegate void StatusEventHandler(Object sender, String Message);

        private String mName = "";
        private String mSerialNumber = "";
        private String mAddress = "";
        private int mPort;
        private bool mAutoStart;
        private bool mSystemResource = false;
        private ApplicationDataContainer mLocalSettings = ApplicationData.Current.LocalSettings;
        public event StatusEventHandler StatusUpdate;
        public event StatusEventHandler ConnectionUpdate;
        public event StatusEventHandler AthenaUpdate;
        public event StatusEventHandler DebugUpdate;
        public event StatusEventHandler TraceUpdate;
        private ActionManager2 mActionManager;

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

        public String Name
        {
            get { return mName; }
            set { mName = value; }
        }

        /// <summary>
        /// Stored in mSystemResource and handed to the manager as IsResource on Start.
        /// </summary>
        public bool IsResource
        {
            get { return mSystemResource; }
            set { mSystemResource = value; }
        }

        public bool AutoStart
        {
            get { return mAutoStart; }
            set { mAutoStart = value; }
        }

        public String SerialNumber
        {
            get { return mSerialNumber; }
            set { mSerialNumber = value; }
        }

        public AthenaClient2()
        { }

        /// <summary>
        /// Replaces any running manager with a new one built from the current settings. The old one
        /// is stopped first so two never run at once. Handlers are attached before Start so that
        /// its first messages are delivered.
        /// </summary>
        public void Start()
        {
            try
            {
                PostTraceStatus("AthenaClient2.Start()");
                // On the first Start there is no manager yet, hence the null-conditional call.
                mActionManager?.Stop();
                mActionManager = new ActionManager2();
                mActionManager.Trace += ActionManager_Trace;
                mActionManager.Debug += ActionManager_Debug;
                mActionManager.ConnectionStatus += ActionManager_ConnectionStatus;
                mActionManager.Status += ActionManager_Status;
                // If HostName rejects mAddress, the exception is reported as an ERROR. The new
                // manager then stays assigned but is never started, and "Running" is not posted.
                mActionManager.HostName = new HostName(mAddress);
                mActionManager.Port = mPort;
                mActionManager.DeviceName = mName;
                mActionManager.SerialNumber = mSerialNumber;
                mActionManager.IsResource = mSystemResource;
                mActionManager.Start();
                // Posted only when every step above returned without throwing.
                PostAthenaStatus("Running");
            }
            catch (Exception ex)
            {
                PostDebugStatus("AthenaClient2.Start() Exception: " + ex.Message);
                PostStatus("ERROR : " + ex.Message);
            }
        }

        /// <summary>
        /// Calling Stop before any Start, or calling it twice, dereferences null. The exception is
        /// caught and posted as an ERROR.
        /// </summary>
        public void Stop()
        {
            try
            {
                PostTraceStatus("AthenaClient2.Stop()");
                mActionManager.Stop();
                // Cleared so that the next Start skips stopping an already stopped manager.
                mActionManager = null;
                PostAthenaStatus("Not Running");
            }
            catch (Exception ex)
            {
                PostDebugStatus("AthenaClient2.Stop() Exception: " + ex.Message);
                PostStatus("ERROR : " + ex.Message);
            }
        }

        private void ActionManager_Trace(string Message)
        {
            PostTraceStatus(Message);
        }

        private void ActionManager_Debug(string Message)
        {
            PostDebugStatus(Message);
        }

        private void ActionManager_ConnectionStatus(string Message)
        {
            PostConnectionStatus(Message);
        }

        private void ActionManager_Status(string Message)
        {
            PostStatus(Message);
        }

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

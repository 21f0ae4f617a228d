/*
 * Wires the main page together. The constructor loads settings, fills the UI and barcode, creates
 * the client, copies the settings to it and subscribes to its five events, posting each one to the
 * UI dispatcher before any control is touched. Coming back from Settings reloads the values and
 * pushes them to the client again, and auto-start connects only on a fresh navigation.
 */
using System;
using Windows.UI.Core;
using Windows.UI.Xaml.Navigation;

namespace DorteRa.UniversalAthenaClient.Views
{
    public sealed partial class Main
    {
        public Main()
        {
            InitializeComponent();
            // With the page cached, Back from Settings reuses this same instance, so the client,
            // the message history and the open log all survive the visit.
            NavigationCacheMode = NavigationCacheMode.Required;
            LoadSavedSettings();
            InitializeTextBoxes();
            DisplayBarcode();

            mAthenaClient = new AthenaClient2();
            SetClientSettings();
            mAthenaClient.StatusUpdate += (sender, Message) => RunOnDispatcher(() => DisplayCommand(Message));
            mAthenaClient.ConnectionUpdate += (sender, Message) => RunOnDispatcher(() => DisplayConnectionState(Message));
            mAthenaClient.AthenaUpdate += (sender, Message) => RunOnDispatcher(() => DisplayAthenaState(Message));
            mAthenaClient.DebugUpdate += (sender, Message) => RunOnDispatcher(() => LogDebug(Message));
            mAthenaClient.TraceUpdate += (sender, Message) => RunOnDispatcher(() => LogDebug(Message));
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Back from Settings, the kept page takes up the saved settings; its status and history stay.
            if (e.NavigationMode == NavigationMode.Back)
            {
                LoadSavedSettings();
                AddressTextBlock.Text = mAddress;
                PortTextBlock.Text = mPort.ToString();
                DisplayBarcode();
                SetClientSettings();
            }

            // Auto-start is limited to New navigations, so returning from Settings never calls
            // Connect a second time.
            if (mAutoStart && e.NavigationMode == NavigationMode.New)
            {
                ConnectButton_Click(this, null);
            }
        }

        private void SetClientSettings()
        {
            mAthenaClient.Address = mAddress;
            mAthenaClient.Port = mPort;
            mAthenaClient.Name = mName;
            mAthenaClient.SerialNumber = mSerialNumber;
            mAthenaClient.IsResource = mSystemResource;
            mAthenaClient.AutoStart = mAutoStart;
        }

        /// <summary>
        /// Queues the handler on the UI thread at normal priority without waiting for it. The
        /// returned operation is discarded, so the caller continues at once.
        /// </summary>
        private void RunOnDispatcher(DispatchedHandler Handler)
        {
            var Ignored = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, Handler);
        }
    }
}

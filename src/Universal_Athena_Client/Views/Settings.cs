/*
 * Settings page that saves each edit to the local app settings as soon as it changes, under the
 * keys name, address, port, autostart, systemresource and serialnumber. The main page reads these
 * keys back when the user returns. The constructor loads any saved values over the built-in
 * defaults and puts them into the controls, and the read-only properties return the controls'
 * current contents, converted where needed.
 */
using System;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DorteRa.UniversalAthenaClient.Views
{

    public sealed partial class Settings
    {

        #region Constructor and Class Members

        //Constructors and Members

        ApplicationDataContainer mLocalSettings = ApplicationData.Current.LocalSettings;
        /// <summary>
        /// These defaults are only shown in the controls. Only the change handlers write to local
        /// settings, so a default stays unsaved until its control reports a change.
        /// </summary>
        String mName = "Windows Device";
        String mAddress = "192.168.1.242";
        int mPort = 11005;
        string mSerialNumber = "";
        bool mAutoStart;
        bool mSystemResource;

        public Settings()
        {
            InitializeComponent();
            if (mLocalSettings.Values.ContainsKey("name"))
            {
                mName = (string)mLocalSettings.Values["name"];
            }

            if (mLocalSettings.Values.ContainsKey("address"))
            {
                mAddress = (string)mLocalSettings.Values["address"];
            }

            if (mLocalSettings.Values.ContainsKey("port"))
            {
                mPort = (int)mLocalSettings.Values["port"];
            }

            if (mLocalSettings.Values.ContainsKey("autostart"))
            {
                mAutoStart = (bool)mLocalSettings.Values["autostart"];
            }

            if (mLocalSettings.Values.ContainsKey("systemresource"))
            {
                mSystemResource = (bool)mLocalSettings.Values["systemresource"];
            }

            if (mLocalSettings.Values.ContainsKey("serialnumber"))
            {
                mSerialNumber = (string)mLocalSettings.Values["serialnumber"];
            }

            AddressTextBox.Text = mAddress;
            PortTextBox.Text = mPort.ToString();
            ClientNameTextBox.Text = mName;
            AutoStartCheckBox.IsChecked = mAutoStart;
            SystemResourceCheckBox.IsChecked = mSystemResource;
            ClientSerialNumberTextBox.Text = mSerialNumber;
        }
        #endregion

        #region Public Properties

        //Public Properties
        public string Address
        {
            get
            {
                return AddressTextBox.Text;
            }
        }

        public int Port
        {
            get
            {
                // Convert.ToInt32 throws FormatException on text that is not a number, whereas
                // PortTextBox_TextChanged simply skips such text.
                return System.Convert.ToInt32(PortTextBox.Text);
            }
        }

        public bool IsAutoStart
        {
            get
            {
                // IsChecked is nullable, and reading Value throws if the box is in the
                // indeterminate state.
                return AutoStartCheckBox.IsChecked.Value;
            }
        }

        public bool IsResource
        {
            get
            {
                return SystemResourceCheckBox.IsChecked.Value;
            }
        }
        #endregion

        #region Event Handlers

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // No save step is needed here, because every handler below has already written its
            // value. Main reloads the values in OnNavigatedTo.
            Frame.GoBack();
        }

        private void AddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            mLocalSettings.Values["address"] = AddressTextBox.Text;
        }

        private void PortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int port;
            // Only text that parses as an int is stored, so while the box is empty or holds
            // letters, the last valid port stays saved.
            if (!PortTextBox.Text.Equals("") && Int32.TryParse(PortTextBox.Text, out port))
            {
                mLocalSettings.Values["port"] = port;
            }
        }

        private void AutoStartCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the box's current state rather than a fixed true, and also keeps mAutoStart
            // in step with it.
            mAutoStart = AutoStartCheckBox.IsChecked.Value;
            mLocalSettings.Values["autostart"] = mAutoStart;
        }

        private void SystemResourceCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?. A non-null value boxes as a plain bool, which is the type
            // Main's (bool) cast reads.
            mLocalSettings.Values["systemresource"] = SystemResourceCheckBox.IsChecked;
        }

        private void ClientNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            mLocalSettings.Values["name"] = ClientNameTextBox.Text;
        }

        private void ClientSerialNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            mLocalSettings.Values["serialnumber"] = ClientSerialNumberTextBox.Text;
        }       
        #endregion

    }

}

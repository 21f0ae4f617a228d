/*
 * Backs the main page: it reads saved connection settings, shows a QR code describing the device,
 * keeps a rolling twelve-line history of client messages and writes debug text to timestamped log
 * files in the app's local folder. Connect closes any open log, opens a new one and then starts
 * the client, while Disconnect stops the client and then closes the log. The log state lives in
 * static fields, so every Main instance shares one open file and one write counter. LogDebug moves
 * to a new file once the current one grows past the size limit, and InitializeDebug prunes the
 * folder before each new file.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Windows.Foundation;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.System.Profile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace DorteRa.UniversalAthenaClient.Views
{
    public sealed partial class Main 
    {
        private static int MAX_NUMBER_DEBUG_FILES = 10;
        private static String mLogFilename = "";
        private static FileStream mFileStream = null;
        private static StreamWriter mStreamWriter = null;
        /// <summary>
        /// LogDebug asks for the file size only after the write counter passes this value, so the
        /// disk is queried about once per hundred lines rather than on every line.
        /// </summary>
        private static int LOG_FILE_CHECK_INTERVAL = 100;
        private static int mLogFileSizeCheckInterval;
        /// <summary>
        /// Size limit in bytes (1 MiB). Because the size is only checked periodically, a log can
        /// run somewhat past this before it is rotated.
        /// </summary>
        private static int MAX_FILE_SIZE = 1048576;

        /// <summary>
        /// The fields below are filled from the keys that the Settings page writes. A missing key
        /// leaves a field at its default, so on a first run the address is null and the port is 0.
        /// </summary>
        ApplicationDataContainer mLocalSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
        String mName;
        String mAddress;
        String mSerialNumber = "";
        int mPort;
        bool mAutoStart;
        bool mSystemResource;

        AthenaClient2 mAthenaClient;

        /// <summary>
        /// Closing the log before opening a new one gives each connection its own file and leaves
        /// no earlier writer open. Logging is set up before Start so that the client's first
        /// messages have a file to go to.
        /// </summary>
        private void ConnectButton_Click(Object sender, RoutedEventArgs e)
        {
            CloseDebug();
            InitializeDebug();
            mAthenaClient.Start();
        }

        /// <summary>
        /// The client is stopped before the log closes. Once mStreamWriter is null, LogDebug drops
        /// any later messages without error.
        /// </summary>
        private void DisconnectButton_Click(Object sender, RoutedEventArgs e)
        {
            mAthenaClient.Stop();
            CloseDebug();
        }

        private void SettingsButton_Click(Object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(Settings));
        }

        /// <summary>
        /// Builds a 200 by 200 QR code from the device make, model, saved serial number, OS version
        /// and firmware, recolours it and shows it in the Barcode image. Any exception leaves the
        /// image as it was.
        /// </summary>
        private void DisplayBarcode()
        {
            try
            {
                QRCodeWriter qRCodeWriter = new QRCodeWriter();
                
                String version = AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
                // DeviceFamilyVersion is a decimal string of a 64-bit number that packs four
                // 16-bit fields, highest first. For example, 0x000A00004A610001 splits into
                // 10.0.19041.1.
                UInt64 v = UInt64.Parse(version);
                UInt64 major = (v & 0xFFFF000000000000L) >> 48;
                UInt64 minor = (v & 0x0000FFFF00000000L) >> 32;
                UInt64 build = (v & 0x00000000FFFF0000L) >> 16;
                UInt64 revision = (v & 0x000000000000FFFFL);
                String BarcodeVersion = "V:" + String.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);

                EasClientDeviceInformation Info = new EasClientDeviceInformation();

                String BarcodeMake = "M:" + Info.SystemManufacturer.ToUpper();
                String BarcodeModel = "MO:" + Info.SystemProductName;
                String BarcodeFirmware = "BB:" + Info.SystemFirmwareVersion;
                String BarcodeSerialNumber = "SN:" + mSerialNumber;

                // The fields are joined with no separator, giving text such as
                // M:MAKEMO:MODELSN:123V:10.0.19041.1BB:FW, so a reader has to split it on the
                // prefixes.
                String BarcodeText = BarcodeMake + BarcodeModel + BarcodeSerialNumber + BarcodeVersion + BarcodeFirmware;

                BitMatrix bitMatrix = qRCodeWriter.encode(BarcodeText, ZXing.BarcodeFormat.QR_CODE, 200, 200);

                BarcodeWriter barcodeWriter = new BarcodeWriter();
                barcodeWriter.Format = ZXing.BarcodeFormat.QR_CODE;
                // The loop below reads this buffer as four bytes per pixel, in blue, green, red,
                // alpha order.
                var pixelData = barcodeWriter.Write(bitMatrix);

                byte[] cdata = new byte[pixelData.Length];
                // Yellow pixels become opaque white and pure black pixels get full alpha, so the
                // code shows as black on white. Every other colour is copied byte for byte.
                for (int i = 0; i < pixelData.Length; i += 4)
                {
                    byte B = pixelData[i];
                    byte G = pixelData[i + 1];
                    byte R = pixelData[i + 2];
                
                    // Yellow - Set background White
                    if (R == 255 && G == 255 && B == 0)
                    {
                        cdata[i] = 255;
                        cdata[i + 1] = 255;
                        cdata[i + 2] = 255;
                        cdata[i + 3] = 255;
                    }
                    // Black - Set Background as Black
                    else if (R == 0 && G == 0 && B == 0)
                    {
                        cdata[i] = 0;
                        cdata[i + 1] = 0;
                        cdata[i + 2] = 0;
                        cdata[i + 3] = 255;
                    }
                    else
                    {
                        cdata[i] = pixelData[i];
                        cdata[i + 1] = pixelData[i + 1];
                        cdata[i + 2] = pixelData[i + 2];
                        cdata[i + 3] = pixelData[i + 3];
                    }
                }

                // These dimensions repeat the ones given to encode, so that the 200 by 200 pixel
                // buffer lines up with the bitmap.
                var writableBitmap = new WriteableBitmap(200, 200);
                writableBitmap.FromByteArray(cdata);
                Barcode.Source = writableBitmap;
            }
            catch (System.Exception ) 
            {
            }
        }

        /// <summary>
        /// The casts expect the stored types. Settings writes name, address and serial number as
        /// strings, port as an int and both flags as bools.
        /// </summary>
        private void LoadSavedSettings()
        {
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
        }

        private void DisplayAthenaState(String Message)
        {
            AthenaStatusTextBlock.Text = Message;
        }

        private void DisplayConnectionState(String Message)
        {
            ConnectionStatusTextBlock.Text = Message;
        }

        /// <summary>
        /// Sets every history line to a dash, so DisplayCommand always has text to shift down even
        /// before any messages arrive.
        /// </summary>
        private void InitializeTextBoxes()
        {
            AthenaStatusTextBlock.Text = "Not Running";
            ConnectionStatusTextBlock.Text = "No Connection";
            AddressTextBlock.Text = mAddress;
            PortTextBlock.Text = mPort.ToString();
            string Empty = "-";
            Command12TextBlock.Text = Empty;
            Command11TextBlock.Text = Empty;
            Command10TextBlock.Text = Empty;
            Command9TextBlock.Text = Empty;
            Command8TextBlock.Text = Empty;
            Command7TextBlock.Text = Empty;
            Command6TextBlock.Text = Empty;
            Command5TextBlock.Text = Empty;
            Command4TextBlock.Text = Empty;
            Command3TextBlock.Text = Empty;
            Command2TextBlock.Text = Empty;
            Command1TextBlock.Text = Empty;
        }

        /// <summary>
        /// Stamps the message with the local time as HH:mm:ss and puts it on the top line. Each
        /// older entry moves down one line and the twelfth is discarded. Because this touches
        /// controls, it must run on the UI thread, which RunOnDispatcher provides.
        /// </summary>
        private void DisplayCommand(String Message)
        {
            String sMessage = System.DateTime.Now.Hour.ToString("00") + ":" + 
                              System.DateTime.Now.Minute.ToString("00") + ":" + 
                              System.DateTime.Now.Second.ToString("00") + " - " + Message;
            Command12TextBlock.Text = Command11TextBlock.Text;
            Command11TextBlock.Text = Command10TextBlock.Text;
            Command10TextBlock.Text = Command9TextBlock.Text;
            Command9TextBlock.Text = Command8TextBlock.Text;
            Command8TextBlock.Text = Command7TextBlock.Text;
            Command7TextBlock.Text = Command6TextBlock.Text;
            Command6TextBlock.Text = Command5TextBlock.Text;
            Command5TextBlock.Text = Command4TextBlock.Text;
            Command4TextBlock.Text = Command3TextBlock.Text;
            Command3TextBlock.Text = Command2TextBlock.Text;
            Command2TextBlock.Text = Command1TextBlock.Text;
            Command1TextBlock.Text = sMessage;
        }

        /// <summary>
        /// Prunes the local folder, then opens a new log file. If opening fails, the exception is
        /// swallowed and mStreamWriter is not set, so LogDebug writes nothing while it stays null.
        /// </summary>
        private static void InitializeDebug()
        {
            try
            {
                // Cleanup Debug File Path
                StorageFolder localFolder = Windows.Storage.ApplicationData.Current.LocalFolder;
                DirectoryInfo dir = new DirectoryInfo(localFolder.Path);
                
                // Get debug files
                FileInfo[] files = dir.GetFiles();
                
                // Check file limit before creating new file
                if (files.Length >= MAX_NUMBER_DEBUG_FILES)
                {
                    // We have reached the maximum number of debug files to save, Prune older ones
                    DateTime creation = DateTime.UtcNow;
                    // Starting from the current UTC time, the loop keeps the file with the
                    // earliest last-write time. On a tie, the file listed first wins.
                    FileInfo OldestFile = null;
                    foreach (FileInfo file in files)
                    {
                        DateTime CurrentFileCreation = file.LastWriteTimeUtc;
                        if(CurrentFileCreation < creation)
                        {
                            creation = CurrentFileCreation;
                            OldestFile = file;
                        }
                    }
                    if( OldestFile != null )
                    {
                        OldestFile.Delete();
                    }
                }
                
                // Create new Debug file
                DateTime st = DateTime.Now;
                // Names differ whenever the tick count differs. FileMode.Create overwrites any
                // file that already has the same name.
                mLogFilename = "AthenaLog_" + st.Ticks.ToString() + ".txt";
                mLogFilename = Path.Combine(localFolder.Path, mLogFilename);
                mFileStream = new FileStream(mLogFilename, FileMode.Create);
                mStreamWriter = new StreamWriter(mFileStream);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Flushes and disposes the writer and then the stream, and sets both to null. Repeated
        /// calls then skip them, and LogDebug stops writing. Exceptions are swallowed.
        /// </summary>
        private static void CloseDebug()
        {
            try
            {
                if (null != mStreamWriter)
                {
                    mStreamWriter.Flush();
                    mStreamWriter.Dispose();
                    mStreamWriter = null;
                }

                if (null != mFileStream)
                {
                    mFileStream.Flush();
                    mFileStream.Dispose();
                    mFileStream = null;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Appends a line stamped HH:mm:ss.fff and flushes both the writer and the stream every
        /// time, so the file stays current. Trace of the size check: after 101 lines the counter is
        /// 101, so the next call checks the size, resets the counter to 0, writes and raises it to
        /// 1; later checks then come every 100 lines. If the file is over the limit, a closing note
        /// is written and logging moves to a new file, and that new file may in turn prune the
        /// oldest one.
        /// </summary>
        public void LogDebug(String Message)
        {
            try
            {
                if (null != mStreamWriter)
                {
                    if (mLogFileSizeCheckInterval > LOG_FILE_CHECK_INTERVAL)
                    {
                        FileInfo fi = new FileInfo(mLogFilename);
                        if (fi.Length > MAX_FILE_SIZE)
                        {
                            mStreamWriter.WriteLine("Maximum File Size Exceeded - Log File Size: " + fi.Length.ToString() + ", MAX_FILE_SIZE: " + MAX_FILE_SIZE.ToString());
                            mStreamWriter.Flush();
                            mFileStream.Flush();
                            CloseDebug();
                            InitializeDebug();
                        }
                        mLogFileSizeCheckInterval = 0;
                    }
                    DateTime Now = DateTime.Now;
                    String dMessage = (Now.Hour.ToString("00") + ":" + Now.Minute.ToString("00") + ":" + Now.Second.ToString("00") + "." + Now.Millisecond.ToString("000"));
                    mStreamWriter.WriteLine(dMessage + " - " + Message);
                    mStreamWriter.Flush();
                    mFileStream.Flush();
                    mLogFileSizeCheckInterval++;
                }
            }
            catch (Exception e)
            {
                // A failed write is shown in the on-screen history instead. This is safe to do
                // from here only because the constructor routes LogDebug through the dispatcher.
                DisplayCommand("Error Writing Debug: " + Message + " - " + e.Message);
            }
        }
    }
}

using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation.Collections;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace DorteRa.UniversalAthenaClient.Tests
{
    public class PageTests
    {
        static readonly IPropertySet Values = ApplicationData.Current.LocalSettings.Values;

        static string Launch()
        {
            WindowlessHost.Launch(p => new App());
            return WindowlessHost.Screen();
        }

        static T Find<T>(string name) where T : class =>
            ((Page)((Frame)Window.Current.Content).Content).FindName(name) as T;

        [Fact]
        public void SettingsAreKeptAndAnInvalidPortIsNot()
        {
            Values.Clear();
            Launch();
            WindowlessHost.Input("SettingsButton");
            foreach (var line in new[] { "AddressTextBox=127.0.0.1", "PortTextBox=12345", "ClientNameTextBox=Bench 7",
                                         "ClientSerialNumberTextBox=SN-1", "AutoStartCheckBox", "SystemResourceCheckBox", "PortTextBox=abc" })
                WindowlessHost.Input(line);

            Assert.Equal(("127.0.0.1", 12345, "Bench 7", "SN-1", true, true),
                         ((string)Values["address"], (int)Values["port"], (string)Values["name"], (string)Values["serialnumber"],
                          (bool)Values["autostart"], (bool)Values["systemresource"]));

            WindowlessHost.Input("BackButton");
            var screen = WindowlessHost.Screen();
            Assert.Contains("AddressTextBlock: 127.0.0.1", screen);
            Assert.Contains("PortTextBlock: 12345", screen);
            // Auto start is for the launch, not for the way back from Settings.
            Assert.Contains("AthenaStatusTextBlock: Not Running", screen);
            Values.Clear();
        }

        [Fact]
        public void MainShowsSavedValuesAndTheDevicesQrCode()
        {
            Values.Clear();
            Values["address"] = "127.0.0.1";
            Values["port"] = 11999;
            Values["serialnumber"] = "SN-QR";
            var screen = Launch();

            Assert.Contains("AthenaStatusTextBlock: Not Running", screen);
            Assert.Contains("ConnectionStatusTextBlock: No Connection", screen);
            Assert.Contains("AddressTextBlock: 127.0.0.1", screen);
            Assert.Contains("PortTextBlock: 11999", screen);
            Assert.Equal(12, Regex.Matches(screen, @"Command\d+TextBlock: -\r?$", RegexOptions.Multiline).Count);

            var bitmap = Assert.IsType<WriteableBitmap>(Find<Image>("Barcode").Source);
            var pixels = new byte[bitmap.PixelBuffer.Length];
            DataReader.FromBuffer(bitmap.PixelBuffer).ReadBytes(pixels);
            var source = new RGBLuminanceSource(pixels, bitmap.PixelWidth, bitmap.PixelHeight, RGBLuminanceSource.BitmapFormat.BGRA32);
            var text = new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source))).Text;

            var device = new EasClientDeviceInformation();
            Assert.Matches("^" + Regex.Escape("M:" + device.SystemManufacturer.ToUpper() + "MO:" + device.SystemProductName + "SN:SN-QR")
                           + @"V:\d+\.\d+\.\d+\.\d+" + Regex.Escape("BB:" + device.SystemFirmwareVersion) + "$", text);
            Values.Clear();
        }

        [Fact]
        public void AutoStartConnectsAtLaunch()
        {
            using (var server = new TestSocket())
            using (var moved = new TestSocket())
            {
                Values.Clear();
                Values["address"] = "127.0.0.1";
                Values["port"] = server.Port;
                Values["name"] = "Bench 7";
                Values["autostart"] = true;
                Launch();
                var attach = server.Receive();
                Assert.Equal(AthenaCmdType.Attach, attach.Command);

                // With no serial number saved, the client information still holds all 15 fields, SERIAL_NUMBER empty.
                var info = new BinaryReader(new MemoryStream(attach.Content));
                Assert.Equal(15, info.ReadInt16());
                var fields = new Dictionary<short, string>();
                while (info.BaseStream.Position < info.BaseStream.Length)
                    fields[info.ReadInt16()] = Encoding.ASCII.GetString(info.ReadBytes(info.ReadInt16()));
                Assert.Equal(15, fields.Count);
                Assert.Equal("", fields[(short)ClientInfoEnum.SERIAL_NUMBER]);

                // Main is kept while Settings is shown: back on it, Disconnect still stops the running client,
                // and the next Connect goes to the port changed there.
                WindowlessHost.Input("SettingsButton");
                WindowlessHost.Input("PortTextBox=" + moved.Port);
                WindowlessHost.Input("BackButton");
                WindowlessHost.Input("DisconnectButton");
                server.Receive(AthenaCmdType.Release);
                var screen = WindowlessHost.Screen();
                Assert.Contains("AthenaStatusTextBlock: Not Running", screen);
                Assert.Contains("PortTextBlock: " + moved.Port, screen);
                WindowlessHost.Input("ConnectButton");
                moved.Receive(AthenaCmdType.Attach);
                WindowlessHost.Input("DisconnectButton");
                Values.Clear();
            }
        }

        [Fact]
        public void DebugLogIsWrittenRotatedAndPruned()
        {
            Values.Clear();
            var folder = new DirectoryInfo(ApplicationData.Current.LocalFolder.Path);
            foreach (var file in folder.GetFiles())
                file.Delete();
            for (int i = 0; i < 10; i++)
            {
                var path = Path.Combine(folder.FullName, "old" + i + ".txt");
                File.WriteAllText(path, "old");
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(i - 20));
            }
            Launch();

            // Disconnect before Connect, and Connect with no address, show an error and the app goes on.
            WindowlessHost.Input("DisconnectButton");
            WindowlessHost.Input("ConnectButton");
            Assert.Equal(2, Regex.Matches(WindowlessHost.Screen(), @"Command\dTextBlock: \d\d:\d\d:\d\d - ERROR : ").Count);

            Assert.False(File.Exists(Path.Combine(folder.FullName, "old0.txt")));
            var log = Assert.Single(folder.GetFiles("AthenaLog_*.txt"));
            Assert.Matches(@"(?m)^\d\d:\d\d:\d\d\.\d{3} - AthenaClient2.Start\(\)$", ReadShared(log.FullName));

            // The size is checked every hundred messages: 160 of 20 KB pass 1 MB at a check once or twice.
            var page = (Views.Main)((Frame)Window.Current.Content).Content;
            for (int i = 0; i < 160; i++)
                page.LogDebug(new string('x', 20000));
            Assert.InRange(folder.GetFiles("AthenaLog_*.txt").Length, 2, 3);
            Assert.Contains("Maximum File Size Exceeded", ReadShared(log.FullName));
            Assert.False(File.Exists(Path.Combine(folder.FullName, "old1.txt")));
            Assert.True(File.Exists(Path.Combine(folder.FullName, "old9.txt")));
            Assert.Equal(10, folder.GetFiles().Length);

            // Connect again closes the log it had open: one is open, not two.
            WindowlessHost.Input("ConnectButton");
            Assert.Single(new DirectoryInfo("/proc/self/fd").GetFiles(), fd => fd.LinkTarget?.Contains("AthenaLog_") == true);
            WindowlessHost.Input("DisconnectButton");
        }

        static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }
}

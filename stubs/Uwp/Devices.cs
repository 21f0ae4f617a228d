// Stand-in of the Windows platform (Windows.Devices) for running on Linux: this machine has no Wi-Fi adapter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace Windows.Devices.WiFi
{
    public enum WiFiAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

    public sealed class WiFiAdapter
    {
        WiFiAdapter() { }
        public NetworkAdapter NetworkAdapter { get; }
        public static Task<WiFiAccessStatus> RequestAccessAsync() => Task.FromResult(WiFiAccessStatus.Allowed);
        public static string GetDeviceSelector() => "System.Devices.InterfaceClass:=WiFi";
        public static Task<WiFiAdapter> FromIdAsync(string deviceId) =>
            Task.FromException<WiFiAdapter>(new ArgumentException("No Wi-Fi adapter with id " + deviceId));
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        DeviceInformation() { }
        public string Id { get; }

        // No device matches on this machine.
        public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter) =>
            Task.FromResult(new DeviceInformationCollection(new List<DeviceInformation>()));
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        readonly List<DeviceInformation> items;
        internal DeviceInformationCollection(List<DeviceInformation> items) { this.items = items; }
        public int Count => items.Count;
        public DeviceInformation this[int index] => items[index];
        public IEnumerator<DeviceInformation> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

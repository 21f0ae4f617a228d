// Stand-in of the Windows platform (Windows.Networking) for running on Linux, on System.Net.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public enum HostNameType { DomainName, Ipv4, Ipv6, Bluetooth }

    public sealed class HostName
    {
        public HostName(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) throw new ArgumentException("The host name is empty.", nameof(hostName));
            RawName = hostName;
            Type = !IPAddress.TryParse(hostName, out var address) ? HostNameType.DomainName
                : address.AddressFamily == AddressFamily.InterNetworkV6 ? HostNameType.Ipv6 : HostNameType.Ipv4;
        }

        public string RawName { get; }
        public string DisplayName => RawName;
        public string CanonicalName => RawName;
        public HostNameType Type { get; }
        public IPInformation IPInformation { get; internal set; }
        public override string ToString() => RawName;
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel { None, LocalAccess, ConstrainedInternetAccess, InternetAccess }

    public static class NetworkInformation
    {
        // The unicast IPv4 and IPv6 addresses of this machine's interfaces that are not down.
        public static IReadOnlyList<HostName> GetHostNames()
        {
            var names = new List<HostName>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Down) continue;
                var adapter = new NetworkAdapter(new NetworkItem(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(nic.Id)))));
                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        names.Add(new HostName(a.Address.ToString()) { IPInformation = new IPInformation(adapter) });
            }
            return names;
        }
    }

    public sealed class IPInformation
    {
        internal IPInformation(NetworkAdapter adapter) { NetworkAdapter = adapter; }
        public NetworkAdapter NetworkAdapter { get; }
    }

    public sealed class NetworkAdapter
    {
        internal NetworkAdapter(NetworkItem item) { NetworkItem = item; }
        public NetworkItem NetworkItem { get; }
        public Task<ConnectionProfile> GetConnectedProfileAsync() => Task.FromResult(new ConnectionProfile());
    }

    public sealed class NetworkItem
    {
        internal NetworkItem(Guid id) { NetworkId = id; }
        public Guid NetworkId { get; }
    }

    public sealed class ConnectionProfile
    {
        internal ConnectionProfile() { }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel() =>
            NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.LocalAccess;
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class DatagramSocket
    {
        Socket socket;

        // A UDP socket connected to the resolved address and port.
        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            int port = int.Parse(remoteServiceName);
            var address = IPAddress.TryParse(remoteHostName.RawName, out var a) ? a
                : (await Dns.GetHostAddressesAsync(remoteHostName.RawName))[0];
            socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            await socket.ConnectAsync(new IPEndPoint(address, port));
        }
    }

    public sealed class DatagramSocketMessageReceivedEventArgs
    {
        readonly byte[] datagram;
        internal DatagramSocketMessageReceivedEventArgs(byte[] datagram) { this.datagram = datagram; }
        public DataReader GetDataReader() => new DataReader(datagram);
    }
}

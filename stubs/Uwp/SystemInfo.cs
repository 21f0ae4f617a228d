// Stand-in of the Windows platform (Windows.System.Profile, EasClientDeviceInformation) for running on Linux: this machine's values.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed class AnalyticsVersionInfo
    {
        internal AnalyticsVersionInfo() { }

        // The OS version as four 16-bit parts (major, minor, build, revision) of one number, in decimal.
        public string DeviceFamilyVersion
        {
            get
            {
                var v = Environment.OSVersion.Version;
                ulong Part(int p) => (ulong)Math.Max(p, 0) & 0xFFFF;
                return (Part(v.Major) << 48 | Part(v.Minor) << 32 | Part(v.Build) << 16 | Part(v.Revision)).ToString();
            }
        }
    }

    public sealed class HardwareToken
    {
        HardwareToken() { }
        public IBuffer Id { get; }
    }

    public static class HardwareIdentification
    {
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce) =>
            throw new PlatformNotSupportedException("HardwareIdentification is not present on this machine.");
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public EasClientDeviceInformation()
        {
            SystemManufacturer = Dmi("sys_vendor");
            SystemProductName = Dmi("product_name");
            SystemFirmwareVersion = Dmi("bios_version");
            string os = RuntimeInformation.OSDescription.Trim();
            OperatingSystem = global::System.OperatingSystem.IsLinux() ? "Linux" : os.Length > 0 ? os : "Unknown";
        }

        public string OperatingSystem { get; }
        public string SystemManufacturer { get; }
        public string SystemProductName { get; }
        public string SystemFirmwareVersion { get; }

        static string Dmi(string name)
        {
            try
            {
                string value = File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
                return value.Length > 0 ? value : "Unknown";
            }
            catch (Exception) { return "Unknown"; }
        }
    }
}

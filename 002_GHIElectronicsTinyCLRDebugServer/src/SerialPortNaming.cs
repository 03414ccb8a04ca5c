using System.Text.RegularExpressions;

namespace GHIElectronics.TinyCLR.DebugServer
{
    /// <summary>
    /// Converts between a logical COM name ("COM12") and its Windows device path ("\\.\COM12");
    /// any other port name passes through unchanged.
    /// </summary>
    static class SerialPortNaming
    {
        private const string DevicePrefix = @"\\.\";

        public static string ToLogicalComName(string port)
        {
            return port.StartsWith(DevicePrefix) ? port.Substring(DevicePrefix.Length) : port;
        }

        public static string ToPhysicalPortPath(string device)
        {
            return Regex.IsMatch(device, "^COM[0-9]+$", RegexOptions.IgnoreCase) ? DevicePrefix + device : device;
        }
    }
}

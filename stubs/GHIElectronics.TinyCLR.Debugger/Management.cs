// Stand-in for the debugger library's board management: no board or debugger link can be had
// here, so a board is a folder. <TINYCLR_BOARDS>/usb/<name>/ is a USB board named <name>;
// <TINYCLR_BOARDS>/serial/<name>/ is a board on the serial port named in its file "port".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GHIElectronics.TinyCLR.Debugger.Management
{
    public enum TransportType { USB, Serial }

    public class MFPortDefinition
    {
        public MFPortDefinition(string name, string port)
        {
            Name = name;
            Port = port;
        }

        public string Name { get; }
        public string Port { get; }
    }

    public class MFUsbPort : MFPortDefinition
    {
        public MFUsbPort(string name) : base(name, name) { }
    }

    public class MFSerialPort : MFPortDefinition
    {
        public MFSerialPort(string name, string port) : base(name, port) { }
    }

    public class MFDevice : IDisposable
    {
        internal MFDevice(string boardDir) => DbgEngine = new Engine(boardDir);

        public Engine DbgEngine { get; }

        /// <summary>
        /// Does nothing here; the library's Dispose closes the debugger link to the board.
        /// </summary>
        public void Dispose() { }
    }

    public class MFDeploy : IDisposable
    {
        private static IEnumerable<(string Dir, MFPortDefinition Port)> Boards(TransportType transport)
        {
            string root = Environment.GetEnvironmentVariable("TINYCLR_BOARDS");
            string dir = string.IsNullOrEmpty(root) ? "" : Path.Combine(root, transport == TransportType.USB ? "usb" : "serial");
            if (!Directory.Exists(dir))
                yield break;
            foreach (string board in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(board);
                string portFile = Path.Combine(board, "port");
                if (transport == TransportType.USB)
                    yield return (board, new MFUsbPort(name));
                else
                    yield return (board, new MFSerialPort(name, File.Exists(portFile) ? File.ReadLines(portFile).FirstOrDefault()?.Trim() : null));
            }
        }

        /// <summary>
        /// Gives an empty list when TINYCLR_BOARDS is unset or empty, where the library lists the
        /// machine's actual USB devices or serial ports.
        /// </summary>
        public IEnumerable<MFPortDefinition> EnumPorts(TransportType transport) => Boards(transport).Select(b => b.Port).ToList();

        public MFDevice Connect(MFPortDefinition port)
        {
            var found = port is MFSerialPort
                ? Boards(TransportType.Serial).FirstOrDefault(b => string.Equals(b.Port.Port, port.Port, StringComparison.OrdinalIgnoreCase))
                : Boards(TransportType.USB).FirstOrDefault(b => b.Port.Name == port.Name);
            if (found.Dir == null)
                throw new IOException($"No board at {port.Port}");
            return new MFDevice(found.Dir);
        }

        public void Dispose() { }
    }
}

/*
 * Deploys compiled .pe assemblies to a board: it reads options, takes files from an explicit
 * semicolon list or from every .pe file in a directory, pads each file to a 4-byte multiple,
 * connects through the port built by CreatePort, and sends them all in one Deployment_Execute
 * call. It writes all progress and errors to stderr. It returns 0 only after a successful
 * deployment, and 1 for a missing option, an empty file set, a failed deployment or any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GHIElectronics.TinyCLR.Debugger;
using GHIElectronics.TinyCLR.Debugger.Management;

namespace GHIElectronics.TinyCLR.DebugServer
{
    /// <summary>
    /// Deploy runner: connects to device, sends PE data via DbgEngine.Deployment_Execute.
    /// Usage: --device COM6 --output-dir path/to/outdir
    /// Or:    --device COM6 --pe-files "a.pe;b.pe"
    /// </summary>
    static class DeployRunner
    {
        public static int Run(string[] args)
        {
            // An empty string stands for a missing option, and the transport defaults to "usb".
            var parsed = ArgParser.Parse(args);
            var device = ArgParser.GetValueOrDefault(parsed, "--device", "");
            var transport = ArgParser.GetValueOrDefault(parsed, "--transport", "usb");
            var outputDir = ArgParser.GetValueOrDefault(parsed, "--output-dir", "");
            var peFilesArg = ArgParser.GetValueOrDefault(parsed, "--pe-files", "");

            if (string.IsNullOrEmpty(device))
            {
                Console.Error.WriteLine("--device is required");
                return 1;
            }

            string[] filesToDeploy;
            // When both options are given, --pe-files wins. Empty entries are dropped, so
            // "a.pe;;b.pe;" gives two files.
            if (!string.IsNullOrEmpty(peFilesArg))
                filesToDeploy = peFilesArg.Split(';').Where(f => !string.IsNullOrEmpty(f)).ToArray();
            else if (!string.IsNullOrEmpty(outputDir))
                filesToDeploy = Directory.GetFiles(outputDir, "*.pe");
            else
            {
                Console.Error.WriteLine("Either --pe-files or --output-dir is required");
                return 1;
            }

            // This catches a directory with no .pe files, and a --pe-files value made only of
            // separators.
            if (filesToDeploy.Length == 0)
            {
                Console.Error.WriteLine("No .pe files found to deploy");
                return 1;
            }

            try
            {
                // Only a case-insensitive "serial" picks the serial port, so any other transport
                // value, including a misspelling, falls back to USB.
                MFPortDefinition port = CreatePort(device, transport);

                Console.Error.WriteLine($"Connecting to device: {device}");

                // The using declarations dispose the connection and then MFDeploy when the try
                // block ends, on early returns and exceptions too.
                using var deploy = new MFDeploy();
                using var mfd = deploy.Connect(port);

                var assemblies = new List<KeyValuePair<string, byte[]>>();
                foreach (var file in filesToDeploy)
                {
                    // The assembly name is the file name without its extension, with an "o" in
                    // front: "Foo.pe" becomes "oFoo".
                    var name = "o" + Path.GetFileNameWithoutExtension(file);
                    var bytes = File.ReadAllBytes(file);
                    // Rounds the length up to a multiple of 4, so 10 bytes gives (13/4)*4 = 12 and
                    // 8 stays 8. The new array starts zeroed, so the tail bytes are zero.
                    var padded = ((bytes.Length + 3) / 4) * 4;
                    var data = new byte[padded];
                    Array.Copy(bytes, data, bytes.Length);
                    assemblies.Add(new KeyValuePair<string, byte[]>(name, data));
                    Console.Error.WriteLine($"  -> {Path.GetFileName(file)} ({bytes.Length} bytes, padded to {padded})");
                }

                Console.Error.WriteLine($"Deploying {assemblies.Count} assembly/assemblies...");
                // A false result counts as failure. Each progress message from the engine is
                // echoed, indented, to stderr.
                if (!mfd.DbgEngine.Deployment_Execute(assemblies, true, msg => Console.Error.WriteLine($"  {msg}")))
                {
                    Console.Error.WriteLine("Deployment failed.");
                    return 1;
                }

                Console.Error.WriteLine("Deployment complete.");
                return 0;
            }
            catch (Exception ex)
            {
                // Errors from building the port, connecting, reading files or deploying all end
                // here, reported only by their message.
                Console.Error.WriteLine($"Deploy failed: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// The port a board is connected through; also used to list a board's assemblies.
        /// </summary>
        internal static MFPortDefinition CreatePort(string device, string transport)
        {
            // For serial, both the logical COM name and the physical path are derived from the
            // same device string.
            if (string.Equals(transport, "serial", StringComparison.OrdinalIgnoreCase))
                return new MFSerialPort(SerialPortNaming.ToLogicalComName(device), SerialPortNaming.ToPhysicalPortPath(device));
            return new MFUsbPort(device);
        }
    }
}

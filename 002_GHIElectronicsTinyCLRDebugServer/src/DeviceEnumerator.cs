/*
 * Lists attached ports and prints them to stdout as one JSON array of objects with name, port and
 * transport fields, with diagnostics on stderr. USB and serial enumeration each sit in their own
 * try block, so if one fails the other can still add entries. The exit code is 1 only when an
 * enumeration failed and nothing was found, or when MFDeploy itself threw, in which case "[]" is
 * printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GHIElectronics.TinyCLR.Debugger;
using GHIElectronics.TinyCLR.Debugger.Management;
using Newtonsoft.Json;

namespace GHIElectronics.TinyCLR.DebugServer
{
    /// <summary>
    /// Enumerates TinyCLR OS devices over USB and serial and outputs JSON.
    /// </summary>
    static class DeviceEnumerator
    {
        public static int Run()
        {
            var devices = new List<object>();
            bool hadEnumError = false;

            try
            {
                using (var deploy = new MFDeploy())
                {
                    try
                    {
                        // For USB, the port name fills both the name field and the port field.
                        foreach (var p in deploy.EnumPorts(TransportType.USB))
                            devices.Add(new { name = p.Name, port = p.Name, transport = "usb" });
                    }
                    catch (Exception ex)
                    {
                        hadEnumError = true;
                        Console.Error.WriteLine($"Enumerate USB failed: {ex.Message}");
                    }

                    try
                    {
                        // Ports whose name contains "GHI" come first, because true sorts before
                        // false when descending. The rest follow case-insensitively by name: "USB
                        // Serial", "GHI Board", "Another" become "GHI Board", "Another", "USB
                        // Serial".
                        foreach (var p in deploy.EnumPorts(TransportType.Serial)
                            .OrderByDescending(p => p.Name.IndexOf("GHI", StringComparison.OrdinalIgnoreCase) >= 0)
                            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            // A null Port is turned into an empty string before the COM-name
                            // conversion.
                            var logicalCom = SerialPortNaming.ToLogicalComName(p.Port ?? "");
                            devices.Add(new { name = p.Name, port = logicalCom, transport = "serial" });
                        }
                    }
                    catch (Exception ex)
                    {
                        hadEnumError = true;
                        Console.Error.WriteLine($"Enumerate serial failed: {ex.Message}");
                    }

                    Console.WriteLine(JsonConvert.SerializeObject(devices));
                    // A partial failure that still found devices exits 0. Exit 1 needs both an
                    // error and an empty list.
                    return hadEnumError && devices.Count == 0 ? 1 : 0;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Enumerate failed: {ex.Message}");
                // Printing "[]" keeps stdout valid JSON even when enumeration failed completely.
                Console.WriteLine("[]");
                return 1;
            }
        }
    }
}

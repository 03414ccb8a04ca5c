/*
 * Dispatches on the first argument to one of four commands, and turns any exception from them into
 * an "error: message" line on standard error with exit code 1. A missing or unknown command falls
 * through the switch to the usage text and exit code 2. ListAssemblies and ResolveBreakpoint read
 * the rest of the arguments through ArgParser and each prints one JSON value to standard output.
 * ListAssemblies connects to a board and lists its assemblies. ResolveBreakpoint maps a source
 * line to a TinyCLR method token and IL offset through a SymbolStore, then maps it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GHIElectronics.TinyCLR.Debugger.Management;
using Newtonsoft.Json;
using static GHIElectronics.TinyCLR.Debugger.WireProtocol.Commands;

namespace GHIElectronics.TinyCLR.DebugServer
{
    /// <summary>
    /// Command-line start of the debug server; the first argument names the command.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // ArgParser.Parse gets the whole array, so the command token is stored as a name
                // too, with an empty value unless a non-flag token follows; the lookups never ask
                // for it.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "--list-devices":
                        return DeviceEnumerator.Run();
                    case "--deploy":
                        return DeployRunner.Run(args);
                    case "--list-assemblies":
                        return ListAssemblies(ArgParser.Parse(args));
                    case "--resolve-breakpoint":
                        return ResolveBreakpoint(ArgParser.Parse(args));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }

            Console.Error.WriteLine("usage: GHIElectronics.TinyCLR.DebugServer --list-devices | --deploy --device D [--transport serial] (--pe-files \"a.pe;b.pe\" | --output-dir DIR)" +
                " | --list-assemblies --device D [--transport serial] | --resolve-breakpoint --output-dir DIR --source FILE --line N");
            // Exit code 2 marks bad usage, as in TinyResGen.
            return 2;
        }

        /// <summary>
        /// Connects as DeployRunner does and writes the board's assemblies as a JSON array.
        /// </summary>
        private static int ListAssemblies(Dictionary<string, string> parsed)
        {
            // A missing --device gives "", and a missing or empty --transport gives "usb".
            var device = ArgParser.GetValueOrDefault(parsed, "--device", "");
            var transport = ArgParser.GetValueOrDefault(parsed, "--transport", "usb");

            using var deploy = new MFDeploy();
            using var mfd = deploy.Connect(DeployRunner.CreatePort(device, transport));
            // A null result becomes an empty array, so the output is "[]" rather than "null".
            var rows = EngineAssemblyProbe.TryResolveAllAssembliesWhenEngineReturnsEmpty(mfd.DbgEngine) ?? new Debugging_Resolve_Assembly[0];
            // Each row becomes an object with index and name; name is null when the row has no
            // reply.
            Console.WriteLine(JsonConvert.SerializeObject(rows.Select(r => new { index = r.m_idx, name = r.m_reply?.m_szName })));
            return 0;
        }

        /// <summary>
        /// Writes the TinyCLR location of a source line, and the line that location maps back to.
        /// </summary>
        private static int ResolveBreakpoint(Dictionary<string, string> parsed)
        {
            var store = SymbolStore.Load(ArgParser.GetValueOrDefault(parsed, "--output-dir", "."));
            var source = SymbolStore.NormalizeDebuggerSourceFile(ArgParser.GetValueOrDefault(parsed, "--source", ""));
            // A missing or non-numeric --line leaves line at 0, because TryParse sets it to 0 on
            // failure.
            int.TryParse(ArgParser.GetValueOrDefault(parsed, "--line", ""), out int line);

            var location = store.SourceToBreakpoint(source, line);
            if (!location.HasValue)
            {
                Console.Error.WriteLine($"No code at {source}:{line}");
                return 1;
            }

            // Mapping the found location back lets a caller compare the line it asked for with the
            // line that token and offset resolve to.
            var back = store.BreakpointToSource(location.Value.TinyCLRMethodToken, location.Value.TinyCLRILOffset);
            // The token is printed as 0x plus 8 uppercase hex digits, e.g. 0x06000005; file and
            // line are null when the reverse lookup finds nothing.
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
                assembly = location.Value.AssemblyName,
                methodToken = $"0x{location.Value.TinyCLRMethodToken:X8}",
                ilOffset = location.Value.TinyCLRILOffset,
                file = back?.SourceFile,
                line = back?.Line
            }));
            return 0;
        }
    }
}

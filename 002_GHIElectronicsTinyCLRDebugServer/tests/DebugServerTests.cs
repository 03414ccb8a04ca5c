/*
 * Tests the debug server's commands by running Main through reflection against boards described by
 * folders under a temporary TINYCLR_BOARDS directory. They also test SymbolStore on a freshly
 * compiled assembly, and ArgParser and SerialPortNaming directly. CompiledSymbols compiles a real
 * app.dll and portable app.pdb with Roslyn and writes a matching app.pdbx mapping CLR tokens and
 * IL offsets to TinyCLR ones, so breakpoint, step-range and name lookups can be checked against
 * known source lines. Classes that touch the console or the environment join the non-parallel
 * "Console" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Xunit;

namespace GHIElectronics.TinyCLR.DebugServer.Tests
{
    /// <summary>
    /// Keeps tests that swap console writers or set TINYCLR_BOARDS from running at the same time.
    /// </summary>
    [CollectionDefinition("Console", DisableParallelization = true)]
    public class ConsoleCollection { }

    /// <summary>Runs the commands against boards in a folder: a USB board and two serial ones.</summary>
    [Collection("Console")]
    public class CommandTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("debugserver").FullName;

        /// <summary>
        /// One USB board, FEZ, is a bare folder; the two serial boards each get a port file with
        /// their device path.
        /// </summary>
        public CommandTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "boards", "usb", "FEZ"));
            Board("zeta", @"\\.\COM3");
            Board("GHI-SC20", @"\\.\COM6");
            Environment.SetEnvironmentVariable("TINYCLR_BOARDS", Path.Combine(_dir, "boards"));
        }

        public void Dispose()
        {
            // The variable is process-wide, so it is cleared before the folder it points at is
            // deleted.
            Environment.SetEnvironmentVariable("TINYCLR_BOARDS", null);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The port file holds the device path followed by a newline; returns the board's folder so
        /// a test can add more files to it.
        /// </summary>
        private string Board(string name, string port)
        {
            string dir = Directory.CreateDirectory(Path.Combine(_dir, "boards", "serial", name)).FullName;
            File.WriteAllText(Path.Combine(dir, "port"), port + "\n");
            return dir;
        }

        /// <summary>
        /// Captures standard output with its trailing newline trimmed and discards standard error;
        /// both writers are restored even if Main throws.
        /// </summary>
        internal static (int Exit, string Out) Run(params string[] args)
        {
            var (savedOut, savedError) = (Console.Out, Console.Error);
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(TextWriter.Null);
            try { return ((int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }), output.ToString().Trim()); }
            finally { Console.SetOut(savedOut); Console.SetError(savedError); }
        }

        /// <summary>
        /// app.pe is the 13 bytes 1 to 13 and lib.pe is 8 zero bytes; returned as the
        /// semicolon-separated list that --pe-files takes.
        /// </summary>
        private string PeFiles()
        {
            File.WriteAllBytes(Path.Combine(_dir, "app.pe"), Enumerable.Range(1, 13).Select(i => (byte)i).ToArray());
            File.WriteAllBytes(Path.Combine(_dir, "lib.pe"), new byte[8]);
            return Path.Combine(_dir, "app.pe") + ";" + Path.Combine(_dir, "lib.pe");
        }

        [Fact]
        public void ListDevices()
        {
            // Expected order is FEZ, GHI-SC20, zeta; serial ports appear as logical COM names, not
            // as the \\.\ paths in their port files.
            Assert.Equal((0, "[{\"name\":\"FEZ\",\"port\":\"FEZ\",\"transport\":\"usb\"},{\"name\":\"GHI-SC20\",\"port\":\"COM6\",\"transport\":\"serial\"}," +
                "{\"name\":\"zeta\",\"port\":\"COM3\",\"transport\":\"serial\"}]"), Run("--list-devices"));
        }

        [Fact]
        public void Deploy()
        {
            // The logical name COM6 selects the GHI-SC20 folder, whose port file holds \\.\COM6.
            Assert.Equal(0, Run("--deploy", "--device", "COM6", "--transport", "serial", "--pe-files", PeFiles()).Exit);

            string deployed = Path.Combine(_dir, "boards", "serial", "GHI-SC20", "deployment");
            // Each deployed file is named after its PE file with an "o" prefix.
            Assert.Equal(new[] { "oapp.pe", "olib.pe" }, Directory.GetFiles(deployed).Select(Path.GetFileName).Order());
            // app.pe's 13 bytes come back padded with three zero bytes to 16.
            Assert.Equal(Enumerable.Range(1, 13).Select(i => (byte)i).Concat(new byte[3]), File.ReadAllBytes(Path.Combine(deployed, "oapp.pe")));
        }

        [Fact]
        public void ListAssembliesAfterDeploy()
        {
            // No --transport, so the default "usb" selects the FEZ folder.
            Assert.Equal(0, Run("--deploy", "--device", "FEZ", "--pe-files", PeFiles()).Exit);
            // Assemblies are numbered from 1 in the order deployed and named after the PE files
            // with the "o" prefix; an unknown serial port fails with exit 1.
            Assert.Equal((0, "[{\"index\":1,\"name\":\"oapp\"},{\"index\":2,\"name\":\"olib\"}]"), Run("--list-assemblies", "--device", "FEZ"));
            Assert.Equal(1, Run("--list-assemblies", "--device", "COM9", "--transport", "serial").Exit);
        }

        [Fact]
        public void DeployErrors()
        {
            string files = PeFiles();
            // Without --device the deploy fails.
            Assert.Equal(1, Run("--deploy", "--pe-files", files).Exit);
            // An output folder with no PE files fails too.
            Assert.Equal(1, Run("--deploy", "--device", "FEZ", "--output-dir", Directory.CreateDirectory(Path.Combine(_dir, "empty")).FullName).Exit);
            Assert.Equal(1, Run("--deploy", "--device", "COM9", "--transport", "serial", "--pe-files", files).Exit);

            string small = Board("small", @"\\.\COM7");
            // A board whose capacity file says 16 can't take both files, and the failed deploy
            // leaves no deployment folder.
            File.WriteAllText(Path.Combine(small, "capacity"), "16");
            Assert.Equal(1, Run("--deploy", "--device", "COM7", "--transport", "serial", "--pe-files", files).Exit);
            Assert.False(Directory.Exists(Path.Combine(small, "deployment")));

            // An unknown command falls through to the usage text, exit 2.
            Assert.Equal(2, Run("--deploy-all").Exit);
        }

        [Fact]
        public void ResolveBreakpoint()
        {
            using var symbols = new CompiledSymbols();
            string source = Path.Combine(symbols.Dir, "a", "app.cs");
            Assert.Equal((0, "{\"assembly\":\"app\",\"methodToken\":\"0x06000005\",\"ilOffset\":3,\"file\":" +
                Newtonsoft.Json.JsonConvert.SerializeObject(source) + ",\"line\":6}"),
                Run("--resolve-breakpoint", "--output-dir", symbols.Dir, "--source", "file://" + source, "--line", "6"));
            Assert.Equal(1, Run("--resolve-breakpoint", "--output-dir", symbols.Dir, "--source", source, "--line", "2").Exit);
        }
    }

    /// <summary>
    /// Compiles a/app.cs and b/app.cs into app.dll with a portable app.pdb, and writes app.pdbx: A.Add
    /// (CLR 0x06000001) is TinyCLR 0x06000005 and B.Twice (CLR 0x06000003) is TinyCLR 0x06000007.
    /// </summary>
    internal sealed class CompiledSymbols : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("symbols").FullName;

        // Add's IL: nop (line 4) at 0, the sum (line 5) at 1, the return (line 6) at 5, '}' (line 7) at 9.
        private const string A = "class A\n{\n    static int Add(int a, int b)\n    {\n        int sum = a + b;\n        return sum;\n    }\n    static int count;\n}\n";
        private const string B = "class B\n{\n    static int Twice(int x)\n    {\n        int y = x * 2;\n        return y;\n    }\n}\n";

        public CompiledSymbols()
        {
            // Both trees are named app.cs but sit in the a and b folders, which the source-path
            // tests rely on.
            var trees = new[] { ("a", A), ("b", B) }.Select(s =>
                CSharpSyntaxTree.ParseText(s.Item2, path: Path.Combine(Dir, s.Item1, "app.cs"), encoding: Encoding.UTF8));
            // The Debug optimization level keeps the nop and local that the IL offsets noted above
            // assume.
            var compilation = CSharpCompilation.Create("app", trees, new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug));
            using (var pe = File.Create(Path.Combine(Dir, "app.dll")))
            using (var pdb = File.Create(Path.Combine(Dir, "app.pdb")))
                Assert.True(compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb)).Success);

            // Both methods use the same offset map: CLR 0, 1, 5, 9 become TinyCLR 0, 1, 3, 6.
            const string map = "<ILMap><IL><CLR>0x0</CLR><TinyCLR>0x0</TinyCLR></IL><IL><CLR>0x1</CLR><TinyCLR>0x1</TinyCLR></IL>" +
                "<IL><CLR>0x5</CLR><TinyCLR>0x3</TinyCLR></IL><IL><CLR>0x9</CLR><TinyCLR>0x6</TinyCLR></IL></ILMap>";
            // Besides the two method tokens, the only field, A.count (CLR 0x04000001), maps to
            // TinyCLR 0x04000002.
            File.WriteAllText(Path.Combine(Dir, "app.pdbx"), "<PdbxFile><Assembly><Classes><Class><Methods>" +
                "<Method><Token><CLR>0x06000001</CLR><TinyCLR>0x06000005</TinyCLR></Token>" + map + "</Method>" +
                "<Method><Token><CLR>0x06000003</CLR><TinyCLR>0x06000007</TinyCLR></Token>" + map + "</Method>" +
                "</Methods><Fields><Field><Token><CLR>0x04000001</CLR><TinyCLR>0x04000002</TinyCLR></Token></Field></Fields>" +
                "</Class></Classes></Assembly></PdbxFile>");
        }

        public void Dispose() => Directory.Delete(Dir, true);
    }

    [Collection("Console")]
    public class SymbolStoreTests
    {
        /// <summary>
        /// Returns the token as it is and ignores the assembly name, since only one assembly is
        /// loaded.
        /// </summary>
        private static uint? Pack(string assembly, uint token) => token;

        [Fact]
        public void StepRangeCoversTheStatement()
        {
            using var symbols = new CompiledSymbols();
            var store = SymbolStore.Load(symbols.Dir);

            // Line 6 runs from TinyCLR 3 up to line 7 at 6, from any IP inside it.
            Assert.True(store.TryGetStatementTinyClrHalfOpenRange(0x06000005, 4, Pack, out uint start, out uint end));
            Assert.Equal((3u, 6u), (start, end));
            // A TinyCLR token that app.pdbx doesn't contain has no range.
            Assert.False(store.TryGetStatementTinyClrHalfOpenRange(0x06000009, 4, Pack, out _, out _));
        }

        [Fact]
        public void LocalAndParameterNames()
        {
            using var symbols = new CompiledSymbols();
            var store = SymbolStore.Load(symbols.Dir);

            // At TinyCLR offset 3 in Add, local slot 0 is named sum and slot 1 gives null.
            Assert.Equal("sum", store.TryGetLocalDisplayName(0x06000005, 3, 0));
            Assert.Null(store.TryGetLocalDisplayName(0x06000005, 3, 1));
            // Parameters are looked up by index; index 2 is past Add's two parameters and gives
            // null.
            Assert.Equal(new[] { "a", "b", null }, new[] { 0, 1, 2 }.Select(i => store.TryGetParameterDisplayName(0x06000005, i)));
            // Field tokens map by assembly name and CLR token.
            Assert.True(store.TryGetTinyClrFieldToken("app", 0x04000001, out uint field) && field == 0x04000002);
        }

        [Fact]
        public void RootedSourcePathPicksItsFileAndBareNameTheFirst()
        {
            using var symbols = new CompiledSymbols();
            var store = SymbolStore.Load(symbols.Dir);

            Assert.Equal(0x06000007u, store.SourceToBreakpoint(Path.Combine(symbols.Dir, "b", "app.cs"), 5)?.TinyCLRMethodToken);
            Assert.Equal(0x06000005u, store.SourceToBreakpoint("app.cs", 5)?.TinyCLRMethodToken);
            // A rooted path that no sequence point has falls back to the first file-name match.
            Assert.Equal(0x06000005u, store.SourceToBreakpoint(Path.Combine(symbols.Dir, "c", "app.cs"), 5)?.TinyCLRMethodToken);
        }

        [Fact]
        public void NonPortablePdbIsSkipped()
        {
            using var symbols = new CompiledSymbols();
            // Replaces app.pdb with a file that isn't a portable PDB; Load still returns, with no
            // methods.
            File.WriteAllText(Path.Combine(symbols.Dir, "app.pdb"), "Microsoft C/C++ MSF 7.00\r\n");
            var saved = Console.Error;
            Console.SetError(TextWriter.Null);
            try { Assert.Equal(0, SymbolStore.Load(symbols.Dir).MethodCount); }
            finally { Console.SetError(saved); }
        }
    }

    public class NamingTests
    {
        [Fact]
        public void ArgParserTakesValuesAndFallbacks()
        {
            // "stray" is skipped, the repeated --device keeps COM7, and --empty (followed by a
            // flag) and --last (at the end) both get "".
            var parsed = ArgParser.Parse(new[] { "--deploy", "--device", "COM6", "stray", "--device", "COM7", "--empty", "--last" });
            Assert.Equal(new Dictionary<string, string> { ["--deploy"] = "", ["--device"] = "COM7", ["--empty"] = "", ["--last"] = "" }, parsed);
            // An empty value counts as absent and falls back.
            Assert.Equal("usb", ArgParser.GetValueOrDefault(parsed, "--empty", "usb"));
            Assert.Equal("usb", ArgParser.GetValueOrDefault(parsed, "--transport", "usb"));
            Assert.Equal("COM7", ArgParser.GetValueOrDefault(parsed, "--device", ""));
        }

        [Fact]
        public void SerialPortNames()
        {
            Assert.Equal("COM12", SerialPortNaming.ToLogicalComName(@"\\.\COM12"));
            // COM names match case-insensitively and keep their case when the prefix is added.
            Assert.Equal(@"\\.\com7", SerialPortNaming.ToPhysicalPortPath("com7"));
            // Paths that are already prefixed, non-Windows names and COM without digits all pass
            // through unchanged.
            foreach (var other in new[] { "/dev/ttyACM0", @"\\.\COM3", "COMX" })
                Assert.Equal(other, SerialPortNaming.ToPhysicalPortPath(other));
            Assert.Equal("/dev/ttyACM0", SerialPortNaming.ToLogicalComName("/dev/ttyACM0"));
        }
    }
}

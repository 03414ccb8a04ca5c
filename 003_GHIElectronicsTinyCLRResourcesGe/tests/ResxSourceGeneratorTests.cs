/*
 * Runs ResxSourceGenerator through a Roslyn generator driver over in-memory .resx texts and checks
 * the C# it emits. ResxText supplies an additional file's path and text. OptionsProvider returns
 * one set of global options for every tree and file: ProjectDir is fixed at "/proj/" and
 * RootNamespace is chosen per test. The assertions cover the namespace and ResourceManager name
 * built from the root namespace and the file's folder under the project, and one enum and accessor
 * per resource kind, with enum values equal to ResxEntryRules ids. They also cover the skipping of
 * entries that become no resource and of a file given twice.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;
using Xunit;
using static System.Environment;

namespace GHIElectronics.TinyCLR.Resources.Generator.Tests
{
    public class ResxSourceGeneratorTests
    {
        /// <summary>
        /// A minimal additional file: a fixed path and text, with no file on disk.
        /// </summary>
        private sealed class ResxText : AdditionalText
        {
            private readonly string _text;

            public ResxText(string path, string text)
            {
                Path = path;
                _text = text;
            }

            public override string Path { get; }

            public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(_text);
        }

        private sealed class GlobalOptions : AnalyzerConfigOptions
        {
            /// <summary>
            /// ProjectDir is "/proj/", so a file at /proj/Res/Strings.resx sits in the Res folder.
            /// </summary>
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>
            {
                ["build_property.ProjectDir"] = "/proj/",
            };

            public GlobalOptions(string rootNamespace) => _values["build_property.RootNamespace"] = rootNamespace;

            public override bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value);
        }

        private sealed class OptionsProvider : AnalyzerConfigOptionsProvider
        {
            /// <summary>
            /// The same global options are returned for every syntax tree and additional file.
            /// </summary>
            public OptionsProvider(string rootNamespace) => GlobalOptions = new GlobalOptions(rootNamespace);

            public override AnalyzerConfigOptions GlobalOptions { get; }
            public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => GlobalOptions;
            public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => GlobalOptions;
        }

        /// <summary>
        /// Runs the generator once over an empty compilation and returns each generated source as
        /// text.
        /// </summary>
        private static string[] Generate(string rootNamespace, params AdditionalText[] texts)
        {
            var driver = CSharpGeneratorDriver.Create(new[] { new ResxSourceGenerator().AsSourceGenerator() }, texts, optionsProvider: new OptionsProvider(rootNamespace));
            var result = driver.RunGenerators(CSharpCompilation.Create("test")).GetRunResult();
            return result.GeneratedTrees.Select(t => t.ToString()).ToArray();
        }

        /// <summary>
        /// One entry of each kind: an untyped string, a file-referenced byte array, an inline
        /// base64 bitmap with a mimetype, and an Int32 that Classify skips.
        /// </summary>
        private const string Resx = @"<root>
  <data name=""Greeting"" xml:space=""preserve""><value>Hello</value></data>
  <data name=""Blob"" type=""System.Resources.ResXFileRef, System.Windows.Forms""><value>data.bin;System.Byte[], mscorlib</value></data>
  <data name=""Logo"" type=""System.Drawing.Bitmap, System.Drawing"" mimetype=""application/x-microsoft.net.object.bytearray.base64""><value>R0lG</value></data>
  <data name=""Count"" type=""System.Int32, mscorlib""><value>4</value></data>
</root>";

        [Fact]
        public void EmitsResourceClass()
        {
            string code = Generate("App", new ResxText("/proj/Res/Strings.resx", Resx)).Single();

            // The Res folder under ProjectDir is added to the root namespace and to the manifest
            // name.
            Assert.Contains("namespace App.Res {", code);
            Assert.Contains("new System.Resources.ResourceManager(\"App.Res.Strings\", typeof(Strings).Assembly)", code);
            // Greeting's enum value is its GenerateId id, 3317, the same id TinyResGen writes for
            // it.
            Assert.Contains("internal enum StringResources : short {" + NewLine + "            Greeting = 3317,", code);
            Assert.Contains("internal static string GetString(Strings.StringResources id)", code);
            Assert.Contains("internal enum BinaryResources : short {" + NewLine + "            Blob = ", code);
            Assert.Contains("internal static byte[] GetBytes(Strings.BinaryResources id)", code);
            Assert.Contains("internal enum BitmapResources : short {" + NewLine + "            Logo = ", code);
            Assert.Contains("internal static System.Drawing.Bitmap GetBitmap(Strings.BitmapResources id)", code);
            // The skipped Int32 entry leaves no trace in the output.
            Assert.DoesNotContain("Count", code);
        }

        [Fact]
        public void EmitsGlobalClassWithoutRootNamespace()
        {
            // An empty root namespace with the file directly under ProjectDir.
            string code = Generate("", new ResxText("/proj/Strings.resx", Resx)).Single();

            // The code still parses without errors, and the manifest name is just the file name.
            Assert.Empty(CSharpSyntaxTree.ParseText(code).GetDiagnostics());
            Assert.Contains("new System.Resources.ResourceManager(\"Strings\", typeof(Strings).Assembly)", code);
        }

        [Fact]
        public void SkipsEmptyAndRepeatedFiles()
        {
            // A file whose only entry is skipped produces no source.
            Assert.Empty(Generate("App", new ResxText("/proj/Empty.resx", @"<root><data name=""Count"" type=""System.Int32, mscorlib""><value>4</value></data></root>")));
            // The same path given twice produces a single source.
            Assert.Single(Generate("App", new ResxText("/proj/Strings.resx", Resx), new ResxText("/proj/Strings.resx", Resx)));
        }
    }
}

/*
 * End-to-end tests for the TinyResGen entry point, run through reflection. Each test builds a
 * .resx in its own temporary directory holding two inline strings, a referenced binary file, a
 * referenced image and an Int32 entry. It then reads back the written .tinyresources file or
 * checks the exit code and whether an output file is left. Tests share the non-parallel "Console"
 * collection because Run swaps the process-wide Console.Error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TinyResGen.Tests
{
    /// <summary>
    /// Tests in this collection never run at the same time, so their Console.SetError calls can't
    /// interleave.
    /// </summary>
    [CollectionDefinition("Console", DisableParallelization = true)]
    public class ConsoleCollection { }

    [Collection("Console")]
    public class TinyResGenTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own temporary directory,
        /// deleted recursively in Dispose.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("tinyresgen").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Invokes Main with args as its single string[] argument and returns its int exit code;
        /// standard error is silenced for the call and restored even if Main throws.
        /// </summary>
        private static int Run(params string[] args)
        {
            var saved = Console.Error;
            Console.SetError(TextWriter.Null);
            try { return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetError(saved); }
        }

        /// <summary>
        /// The Pic entry references files\&lt;image&gt;, so the caller picks which image file the
        /// conversion reads.
        /// </summary>
        private string Resx(string image)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "files"));
            File.WriteAllBytes(Path.Combine(_dir, "files", "data.bin"), new byte[] { 1, 2, 3 });
            // A GIF header for a 5 x 7 image.
            File.WriteAllBytes(Path.Combine(_dir, "files", "pic.gif"), new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a', 5, 0, 7, 0, 0, 0, 0 });
            // Starts with a PNG signature rather than any of the JPEG, GIF or BMP headers
            // BitmapData recognizes, so referencing it makes the conversion fail.
            File.WriteAllBytes(Path.Combine(_dir, "files", "pic.png"), new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 0 });
            string path = Path.Combine(_dir, "r.resx");
            File.WriteAllText(path, @"<?xml version=""1.0"" encoding=""utf-8""?>
<root>
  <data name=""Greeting"" xml:space=""preserve""><value>Hello</value></data>
  <data name=""Farewell"" type=""System.String, mscorlib""><value>Bye</value></data>
  <data name=""Blob"" type=""System.Resources.ResXFileRef, System.Windows.Forms""><value>files\data.bin;System.Byte[], mscorlib</value></data>
  <data name=""Pic"" type=""System.Resources.ResXFileRef, System.Windows.Forms""><value>files\" + image + @";System.Drawing.Bitmap, System.Drawing</value></data>
  <data name=""Count"" type=""System.Int32, mscorlib""><value>4</value></data>
</root>");
            return path;
        }

        [Fact]
        public void ConvertsResxToTinyResources()
        {
            string output = Path.Combine(_dir, "out", "r.tinyresources");
            Assert.Equal(0, Run(Resx("pic.gif"), output));

            using var r = new BinaryReader(File.OpenRead(output));
            // Header: magic, version 2, header size 20, resource header size 8, and a count of 4
            // because the Int32 Count entry is skipped.
            Assert.Equal(new uint[] { 0xF995B0A8, 2, 20, 8, 4 }, new[] { r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32() });

            var ids = new short[4];
            for (int i = 0; i < 4; i++)
            {
                ids[i] = r.ReadInt16();
                byte kind = r.ReadByte();
                Assert.Equal(0, r.ReadByte());
                byte[] data = r.ReadBytes((int)r.ReadUInt32());
                // 3317 is the id of "Greeting", so that entry is found by id; the remaining
                // entries are told apart by kind, with only one of each left.
                if (ids[i] == 3317)
                    Assert.Equal((3, "Hello\0"), (kind, Encoding.UTF8.GetString(data)));
                else if (kind == 3)
                    Assert.Equal("Bye\0", Encoding.UTF8.GetString(data));
                else if (kind == 4)
                    Assert.Equal(new byte[] { 1, 2, 3 }, data);
                else
                {
                    Assert.Equal(1, kind);
                    // Width 5 and height 7 as little-endian uints, flags 0,0, then 1 bit per pixel
                    // and type 1 for GIF.
                    Assert.Equal(new byte[] { 5, 0, 0, 0, 7, 0, 0, 0, 0, 0, 1, 1 }, data[..12]);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "files", "pic.gif")), data[12..]);
                }
            }
            Assert.Contains((short)3317, ids);
            // Resources must be in ascending id order.
            Assert.Equal(ids, ids.Order());
            // Nothing may follow the last resource.
            Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        }

        [Fact]
        public void FailuresGiveExitCodesAndNoOutput()
        {
            string output = Path.Combine(_dir, "bad.tinyresources");
            // A stale output from an earlier build, which a failed run must remove.
            File.WriteAllText(output, "left by an earlier build");
            // The PNG-referencing entry fails the conversion with exit code 1.
            Assert.Equal(1, Run(Resx("pic.png"), output));
            Assert.False(File.Exists(output));

            // A lone path argument is bad usage, exit code 2.
            Assert.Equal(2, Run(output));
            // A missing .resx fails with exit code 1.
            Assert.Equal(1, Run(Path.Combine(_dir, "missing.resx"), output));
        }
    }
}

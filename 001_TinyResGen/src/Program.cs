/*
 * Converts one .resx file into a .tinyresources file from the command line. It checks the
 * arguments and the input, creates the output directory, calls ProcessResourceFiles.Run, then
 * checks that the output file exists. The exit code is 0 on success, 1 on failure and 2 on bad
 * usage.
 */
using System;
using System.IO;
using GHIElectronics.TinyCLR.VisualStudio.ProjectSystem;

namespace TinyResGen
{
    // Thin wrapper around ProcessResourceFiles.Run that converts a single
    // .resx into a .tinyresources file from the command line.
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TinyResGen <input.resx> <output.tinyresources>");
                // Exit code 2 is used only for a usage error, so callers can tell it apart from
                // the 1 returned for every failure.
                return 2;
            }

            string resx = args[0];
            string output = args[1];

            if (!File.Exists(resx))
            {
                Console.Error.WriteLine("error: input resx not found: " + resx);
                return 1;
            }

            try
            {
                // Make sure the output directory exists before generating.
                string dir = Path.GetDirectoryName(Path.GetFullPath(output));
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Run takes matching arrays of inputs and outputs, and here each holds one entry.
                new ProcessResourceFiles().Run(new[] { resx }, new[] { output });

                // Success depends on the output file existing after Run, not on Run returning.
                if (!File.Exists(output))
                {
                    Console.Error.WriteLine(
                        "error: failed to generate .tinyresources from " + resx +
                        " (check the .resx - image must be JPEG/GIF/BMP)");
                    return 1;
                }

                Console.WriteLine("TinyResGen: " + resx + " -> " + output);
                return 0;
            }
            catch (Exception ex)
            {
                // An exception from creating the directory or generating the file is reported by
                // its message only.
                Console.Error.WriteLine("error: " + resx + ": " + ex.Message);
                return 1;
            }
        }
    }
}

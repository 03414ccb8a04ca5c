/*
 * Converts each .resx file into a binary .tinyresources image held in memory, then writes it out.
 * ToTinyResources reads the root's data entries, classifies each with the shared ResxEntryRules
 * and derives its 16-bit id from the name. ReadData loads the entry's bytes, either inline (UTF-8
 * text or base64) or from a file referenced relative to the .resx. Entries are collected in a
 * SortedDictionary keyed by id, so resources are written in ascending id order and two names with
 * the same id abort that file. The output is a 20-byte header followed by each resource's 8-byte
 * header and data; bitmaps carry a 12-byte prefix from BitmapData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using static GHIElectronics.TinyCLR.Resources.Generator.ResxEntryRules;

namespace GHIElectronics.TinyCLR.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Turns .resx files into .tinyresources files: a header, then each resource sorted by id.
    /// </summary>
    public class ProcessResourceFiles
    {
        private const uint Magic = 0xF995B0A8;
        private const uint Version = 2;
        /// <summary>
        /// Size of the file header written in ToTinyResources: five 4-byte fields (magic, version,
        /// this size, ResourceHeaderSize, count), 5 × 4 = 20.
        /// </summary>
        private const uint HeaderSize = 20;
        /// <summary>
        /// Size of each resource's own header: short id (2) + kind byte (1) + pad byte (1) + uint
        /// length (4) = 8.
        /// </summary>
        private const uint ResourceHeaderSize = 8;

        /// <summary>
        /// Kind byte stored per resource; ReadData maps Kind.Bitmap, Kind.String and Kind.Bytes to
        /// these values.
        /// </summary>
        private const byte KindBitmap = 1;
        private const byte KindString = 3;
        private const byte KindBinary = 4;

        /// <summary>
        /// Writes resxFiles[i] to outputFiles[i]. A file that can't be converted gets its reason on
        /// standard error and no output file; the next pair is still converted.
        /// </summary>
        public void Run(string[] resxFiles, string[] outputFiles)
        {
            // Input and output are paired by index; whatever one pair throws is caught below, and
            // the loop goes on to the next pair.
            for (int i = 0; i < resxFiles.Length; i++)
            {
                try
                {
                    // The whole image is built in memory before the write, so a conversion error
                    // throws before anything is written.
                    File.WriteAllBytes(outputFiles[i], ToTinyResources(resxFiles[i]));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("error: " + resxFiles[i] + ": " + ex.Message);
                    // Removes output left by an earlier run, so a failed conversion never leaves a
                    // stale .tinyresources file behind.
                    File.Delete(outputFiles[i]);
                }
            }
        }

        private static byte[] ToTinyResources(string resxFile)
        {
            var doc = XDocument.Load(resxFile);
            // ResXFileRef paths are resolved against the absolute directory of the .resx, not the
            // working directory.
            string dir = Path.GetDirectoryName(Path.GetFullPath(resxFile));
            var resources = new SortedDictionary<short, (byte Kind, byte[] Data)>();

            // Only direct data children of the root are read; entries with no name, or classified
            // Skip (such as a System.Int32 entry), are dropped.
            foreach (var d in doc.Root?.Elements("data") ?? Enumerable.Empty<XElement>())
            {
                var name = (string)d.Attribute("name");
                if (string.IsNullOrEmpty(name)) continue;
                // A missing type becomes "", which Classify treats as a plain string.
                var type = (string)d.Attribute("type") ?? "";
                var value = d.Element("value")?.Value ?? "";
                var kind = Classify(type, (string)d.Attribute("mimetype") ?? "", value);
                if (kind == Kind.Skip) continue;

                // Dots become underscores before hashing, so "a.b" and "a_b" get the same id and
                // the second one is rejected.
                short id = GenerateId(Sanitize(name));
                if (resources.ContainsKey(id))
                    throw new InvalidDataException("resource '" + name + "' has the same id (" + id + ") as another");
                resources.Add(id, ReadData(value, type, kind, dir));
            }

            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(Magic);
            w.Write(Version);
            w.Write(HeaderSize);
            w.Write(ResourceHeaderSize);
            // The count covers only kept entries; a .resx with five entries, one of them an Int32,
            // gives 4.
            w.Write((uint)resources.Count);
            foreach (var r in resources)
            {
                // BinaryWriter writes little-endian: the id as 2 bytes, the kind, a zero pad byte,
                // then the data length as a uint.
                w.Write(r.Key);
                w.Write(r.Value.Kind);
                w.Write((byte)0);
                w.Write((uint)r.Value.Data.Length);
                w.Write(r.Value.Data);
            }
            // Flushes the writer so all buffered bytes reach the MemoryStream before ToArray
            // copies it.
            w.Flush();
            return ms.ToArray();
        }

        private static (byte Kind, byte[] Data) ReadData(string value, string type, Kind kind, string dir)
        {
            byte[] bytes;
            if (type.StartsWith("System.Resources.ResXFileRef", StringComparison.Ordinal))
            {
                // value = "path;System.Type, Assembly[;encoding]", the path relative to the .resx.
                string[] parts = value.Split(';');
                // Backslashes become the platform separator, so "files\data.bin" next to
                // /tmp/x/r.resx resolves to /tmp/x/files/data.bin.
                string file = Path.Combine(dir, parts[0].Trim().Replace('\\', Path.DirectorySeparatorChar));
                // A referenced text file is decoded with the encoding named in the optional third
                // field (UTF-8 if absent) and re-encoded as UTF-8; other kinds are copied byte for
                // byte.
                bytes = kind == Kind.String
                    ? Encoding.UTF8.GetBytes(File.ReadAllText(file, parts.Length > 2 ? Encoding.GetEncoding(parts[2].Trim()) : Encoding.UTF8))
                    : File.ReadAllBytes(file);
            }
            else
            {
                // Inline strings are stored as UTF-8; inline bitmaps and byte arrays must be
                // base64, and text that isn't base64 throws FormatException.
                bytes = kind == Kind.String ? Encoding.UTF8.GetBytes(value) : Convert.FromBase64String(value);
            }

            switch (kind)
            {
                case Kind.String:
                    // Strings get a trailing zero byte, so "Hello" is stored as 6 bytes.
                    return (KindString, bytes.Concat(new byte[] { 0 }).ToArray());
                case Kind.Bytes:
                    return (KindBinary, bytes);
                // Skip entries are filtered out by the caller, so only Kind.Bitmap arrives here.
                default:
                    return (KindBitmap, BitmapData(bytes));
            }
        }

        /// <summary>
        /// A 12-byte description (width, height, flags 0, 1 bit per pixel, image type: 1 GIF,
        /// 2 JPEG, 3 BMP) followed by the image file's bytes unchanged.
        /// </summary>
        private static byte[] BitmapData(byte[] image)
        {
            uint width, height;
            byte imageType;
            // BMP width and height are the signed 32-bit fields at offsets 18 and 22; reading both
            // needs 26 bytes, and the height is negative for top-down images, hence Math.Abs.
            if (image.Length >= 26 && image[0] == 'B' && image[1] == 'M')
            {
                imageType = 3;
                width = (uint)BitConverter.ToInt32(image, 18);
                height = (uint)Math.Abs(BitConverter.ToInt32(image, 22));
            }
            else if (image.Length >= 10 && image[0] == 'G' && image[1] == 'I' && image[2] == 'F')
            {
                imageType = 1;
                // The GIF width and height are little-endian 16-bit values at offsets 6 and 8; a 5
                // × 7 image has bytes 5,0,7,0 there.
                width = BitConverter.ToUInt16(image, 6);
                height = BitConverter.ToUInt16(image, 8);
            }
            else if (image.Length >= 4 && image[0] == 0xFF && image[1] == 0xD8)
            {
                imageType = 2;
                // Starts right after the 2-byte FF D8 marker; each segment is FF, its marker, then
                // a big-endian length that counts the length bytes themselves, so the next segment
                // begins 2 + length further on.
                int i = 2;
                // Walk the segments to the first SOFn marker (not DHT C4, JPG C8 or DAC CC).
                while (i + 8 < image.Length && image[i] == 0xFF
                    && (image[i + 1] < 0xC0 || image[i + 1] > 0xCF || image[i + 1] == 0xC4 || image[i + 1] == 0xC8 || image[i + 1] == 0xCC))
                    i += 2 + (image[i + 2] << 8 | image[i + 3]);
                // The walk stops early when fewer than 9 bytes remain or the bytes at i aren't a
                // marker; both cases mean no frame header was found.
                if (i + 8 >= image.Length || image[i] != 0xFF)
                    throw new InvalidDataException("JPEG image has no frame header");
                // In a SOFn segment, i+4 holds the sample precision, followed by the big-endian
                // height at i+5 and width at i+7.
                height = (uint)(image[i + 5] << 8 | image[i + 6]);
                width = (uint)(image[i + 7] << 8 | image[i + 8]);
            }
            else
            {
                throw new InvalidDataException("image must be JPEG, GIF or BMP");
            }

            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(width);
            w.Write(height);
            // Flags 0 as a ushort, then 1 bit per pixel and the image type: 4 + 4 + 2 + 1 + 1 = 12
            // bytes before the image.
            w.Write((ushort)0);
            w.Write((byte)1);
            w.Write(imageType);
            // The original image file follows unchanged.
            w.Write(image);
            w.Flush();
            return ms.ToArray();
        }
    }
}

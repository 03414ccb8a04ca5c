/*
 * Decides for each .resx data entry whether it becomes a string, byte-array or bitmap resource or
 * is skipped, and derives the 16-bit id that identifies it. The id is a hash of the name after
 * Sanitize turns dots into underscores, so equal names always get equal ids and different names
 * can still collide.
 */
using System;

namespace GHIElectronics.TinyCLR.Resources.Generator
{
    // Which .resx entries become resources, and their ids; shared with TinyResGen, so the
    // enum values emitted here address the resources it writes.
    internal static class ResxEntryRules
    {
        internal enum Kind { String, Bytes, Bitmap, Skip }

        /// <summary>
        /// File references are classified by the type named after the first ';' in the value, up to
        /// its first comma; "files\data.bin;System.Byte[], mscorlib" gives System.Byte[] and so
        /// Bytes.
        /// </summary>
        internal static Kind Classify(string type, string mimetype, string value)
        {
            if (type.StartsWith("System.Resources.ResXFileRef", StringComparison.Ordinal))
            {
                // value = "filename;System.Type, System.Private.CoreLib, ..."
                int semi = value.IndexOf(';');
                string t = semi >= 0 ? value.Substring(semi + 1) : value;
                int comma = t.IndexOf(',');
                if (comma >= 0) t = t.Substring(0, comma);
                t = t.Trim();
                if (t == "System.Drawing.Bitmap") return Kind.Bitmap;
                if (t == "System.Byte[]") return Kind.Bytes;
                if (t == "System.String") return Kind.String;
                return Kind.Skip;
            }
            // An inline entry with a mimetype is kept only when its type is a Bitmap.
            if (!string.IsNullOrEmpty(mimetype))
            {
                if (type.StartsWith("System.Drawing.Bitmap", StringComparison.Ordinal)) return Kind.Bitmap;
                return Kind.Skip;
            }
            // An entry with no type, such as a data element holding only a value, is a plain
            // string.
            if (string.IsNullOrEmpty(type) || type.StartsWith("System.String", StringComparison.Ordinal))
                return Kind.String;
            return Kind.Skip;
        }

        // Stable 16-bit id derived from the resource name; used as the enum value.
        internal static short GenerateId(string s)
        {
            // Two hashes run over the even- and odd-indexed characters; + binds tighter than ^, so
            // each step is ((h << 5) + h) ^ c, and int overflow wraps in the default unchecked
            // context.
            int hash1 = 352654597;
            int hash2 = hash1;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if ((i & 1) == 0)
                    hash1 = (hash1 << 5) + hash1 ^ c;
                else
                    hash2 = (hash2 << 5) + hash2 ^ c;
                i++;
            }
            int hash = hash1 + hash2 * 1566083941;
            // Folds the high half onto the low half with XOR and keeps the low 16 bits, so
            // "Greeting" gives 3317.
            return (short)(hash >> 16 ^ hash);
        }

        internal static string Sanitize(string name)
        {
            return name.Replace('.', '_');
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using static GHIElectronics.TinyCLR.Resources.Generator.ResxEntryRules;

namespace GHIElectronics.TinyCLR.Resources.Generator
{
    [Generator(LanguageNames.CSharp)]
    public sealed class ResxSourceGenerator : IIncrementalGenerator
    {
        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider
                .Where(a => a.Path.EndsWith(".resx", StringComparison.OrdinalIgnoreCase))
                .Collect();

            var combined = files.Combine(context.AnalyzerConfigOptionsProvider);

            context.RegisterSourceOutput(combined, (spc, pair) =>
            {
                var texts = pair.Item1;
                var opts = pair.Item2.GlobalOptions;
                opts.TryGetValue("build_property.RootNamespace", out var rootNs);
                opts.TryGetValue("build_property.ProjectDir", out var projectDir);
                rootNs = string.IsNullOrEmpty(rootNs) ? "" : rootNs;

                // Dedupe by resolved full path; don't let duplicates abort the whole build.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var a in texts)
                {
                    string full;
                    try { full = Path.GetFullPath(a.Path); } catch { full = a.Path; }
                    if (!seen.Add(full))
                        continue;

                    var text = a.GetText(spc.CancellationToken);
                    if (text == null)
                        continue;

                    List<Entry> entries;
                    try { entries = Parse(text.ToString(), out _); }
                    catch { continue; }

                    // Drop files with no usable entries so we don't emit an empty class.
                    if (entries.Count == 0)
                        continue;

                    var (nsPart, className) = ComputeName(a.Path, projectDir ?? "", rootNs);
                    var code = Emit(nsPart, className, entries);

                    string fileName = (nsPart + "." + className).Replace('.', '_') + ".g.cs";
                    int n = 1;
                    while (!emitted.Add(fileName))
                        fileName = (nsPart + "." + className).Replace('.', '_') + "_" + (n++) + ".g.cs";

                    spc.AddSource(fileName, SourceText.From(code, Encoding.UTF8));
                }
            });
        }

        private static (string ns, string className) ComputeName(string resxPath, string projectDir, string rootNs)
        {
            var className = Path.GetFileNameWithoutExtension(resxPath);
            string ns = rootNs;
            try
            {
                if (!string.IsNullOrEmpty(projectDir))
                {
                    var full = Path.GetFullPath(resxPath);
                    var proj = Path.GetFullPath(projectDir).TrimEnd('\\', '/');
                    if (full.StartsWith(proj, StringComparison.OrdinalIgnoreCase))
                    {
                        var rel = full.Substring(proj.Length).TrimStart('\\', '/');
                        var dir = Path.GetDirectoryName(rel) ?? "";
                        if (dir.Length > 0)
                        {
                            var relNs = dir.Replace('\\', '.').Replace('/', '.');
                            ns = ns.Length > 0 ? ns + "." + relNs : relNs;
                        }
                    }
                }
            }
            catch { }
            return (ns, className);
        }

        private sealed class Entry
        {
            public string Name = "";
            public Kind Kind;
        }

        private static List<Entry> Parse(string xml, out bool hasBitmap)
        {
            hasBitmap = false;
            var doc = XDocument.Parse(xml);
            var list = new List<Entry>();
            foreach (var d in doc.Root?.Elements("data") ?? Enumerable.Empty<XElement>())
            {
                var name = (string?)d.Attribute("name");
                if (string.IsNullOrEmpty(name)) continue;
                var type = (string?)d.Attribute("type") ?? "";
                var mimetype = (string?)d.Attribute("mimetype") ?? "";
                var value = d.Element("value")?.Value ?? "";

                var kind = Classify(type, mimetype, value);
                if (kind == Kind.Skip) continue;
                if (kind == Kind.Bitmap) hasBitmap = true;

                list.Add(new Entry { Name = name, Kind = kind });
            }
            return list;
        }

        private static string Emit(string ns, string className, List<Entry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine("// <auto-generated/> TinyCLR resources (source-generated)");
            sb.AppendLine("#pragma warning disable");
            // No root namespace and a resx in the project root: the class goes in the global namespace.
            if (ns.Length > 0) sb.AppendLine("namespace " + ns + " {");
            sb.AppendLine("    internal partial class " + className + " {");
            sb.AppendLine("        private static System.Resources.ResourceManager manager;");
            sb.AppendLine("        internal static System.Resources.ResourceManager ResourceManager {");
            sb.AppendLine("            get {");
            sb.AppendLine("                if (" + className + ".manager == null)");
            sb.AppendLine("                    " + className + ".manager = new System.Resources.ResourceManager(\"" + (ns.Length > 0 ? ns + "." : "") + className + "\", typeof(" + className + ").Assembly);");
            sb.AppendLine("                return " + className + ".manager;");
            sb.AppendLine("            }");
            sb.AppendLine("        }");

            EmitKind(sb, className, entries, Kind.String, "StringResources", "string", "GetString", "string");
            EmitKind(sb, className, entries, Kind.Bytes, "BinaryResources", "byte[]", "GetBytes", "byte[]");
            EmitKind(sb, className, entries, Kind.Bitmap, "BitmapResources", "System.Drawing.Bitmap", "GetBitmap", "System.Drawing.Bitmap");

            sb.AppendLine("    }");
            if (ns.Length > 0) sb.AppendLine("}");
            return sb.ToString();
        }

        private static void EmitKind(StringBuilder sb, string className, List<Entry> entries, Kind kind, string enumName, string retType, string method, string castType)
        {
            var list = entries.Where(e => e.Kind == kind).ToList();
            if (list.Count == 0) return;

            sb.AppendLine("        internal static " + retType + " " + method + "(" + className + "." + enumName + " id) {");
            sb.AppendLine("            try {");
            sb.AppendLine("                var __rm = ResourceManager;");
            sb.AppendLine("                var __t = typeof(System.Resources.ResourceManager);");
            // Look up ResourceManager.GetObject(short), falling back to GetObject(string) with the
            // resource's own name (the enum member has '_' for each '.'), via reflection.
            string name = "id.ToString()";
            foreach (var e in list.Where(e => e.Name != Sanitize(e.Name)))
                name = "id == " + className + "." + enumName + "." + Sanitize(e.Name) + " ? \"" + e.Name + "\" : " + name;
            sb.AppendLine("                var __short = __t.GetMethod(\"GetObject\", new System.Type[] { typeof(short) });");
            sb.AppendLine("                if (__short != null) return (" + castType + ")(__short.Invoke(__rm, new object[] { (short)id }));");
            sb.AppendLine("                var __str = __t.GetMethod(\"GetObject\", new System.Type[] { typeof(string) });");
            sb.AppendLine("                if (__str != null) return (" + castType + ")(__str.Invoke(__rm, new object[] { " + name + " }));");
            sb.AppendLine("            }");
            sb.AppendLine("            catch { }");
            sb.AppendLine("            return default(" + castType + ");");
            sb.AppendLine("        }");

            sb.AppendLine("        [System.SerializableAttribute()]");
            sb.AppendLine("        internal enum " + enumName + " : short {");
            foreach (var e in list)
            {
                string nameRef = Sanitize(e.Name);
                sb.AppendLine("            " + nameRef + " = " + GenerateId(nameRef) + ",");
            }
            sb.AppendLine("        }");
        }
    }
}

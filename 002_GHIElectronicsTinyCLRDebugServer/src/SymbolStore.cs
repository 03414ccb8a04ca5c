/*
 * Loads debug symbols for TinyCLR assemblies and answers debugger queries that translate between
 * source lines, CLR IL offsets and TinyCLR IL offsets. Load pairs each .pdbx XML file with the
 * portable PDB and PE image of the same base name. LoadAssembly joins the PDBX method token and IL
 * map with PDB sequence points and local scopes and with metadata parameters, declaring type and
 * static flag into one MethodSymbols entry per method, and it also indexes fields. Every query
 * scans those entries by TinyCLR token, or by a packed index supplied through a caller callback,
 * and converts offsets with the piecewise-linear MapCLRToTinyCLR and MapTinyCLRToCLR before
 * searching sequence points. The method list and field maps are filled only through Load; a
 * static, lock-guarded temp log records load outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Xml;

namespace GHIElectronics.TinyCLR.DebugServer
{
    internal class SymbolStore
    {
        /// <summary>
        /// One entry per method that has a PDBX record and at least one sequence point, in load
        /// order; every lookup scans this list linearly and takes the first match, so when two
        /// assemblies share a TinyCLR method token the earlier-loaded one answers token-only
        /// queries.
        /// </summary>
        private readonly List<MethodSymbols> _methods = new List<MethodSymbols>();

        // Non-literal static fields per declaring type, keyed by (AssemblyName, declaring type CLR token).
        private readonly Dictionary<(string AssemblyName, uint DeclaringTypeClrToken), List<StaticFieldDesc>> _staticFieldsByType =
            new Dictionary<(string, uint), List<StaticFieldDesc>>();

        /// <summary>
        /// Instance-field counterpart of the static index above, filled in the same metadata pass;
        /// const fields are excluded here too, and types with no qualifying fields get no entry, so
        /// lookups return null rather than an empty list.
        /// </summary>
        private readonly Dictionary<(string AssemblyName, uint DeclaringTypeClrToken), List<StaticFieldDesc>> _instanceFieldsByType =
            new Dictionary<(string, uint), List<StaticFieldDesc>>();

        /// <summary>
        /// CLR field token to TinyCLR field token, read from each PDBX Fields section; the assembly
        /// part of the key is the exe or dll file name and is compared case-sensitively by the
        /// tuple key; only pairs where both tokens parse non-zero are stored.
        /// </summary>
        private readonly Dictionary<(string AssemblyName, uint ClrFieldToken), uint> _clrFieldTokenToTinyClr =
            new Dictionary<(string, uint), uint>();

        /// <summary>CLR field token plus field name.</summary>
        public readonly struct StaticFieldDesc
        {
            public readonly uint ClrFieldToken;
            public readonly string Name;

            public StaticFieldDesc(uint clrFieldToken, string name)
            {
                ClrFieldToken = clrFieldToken;
                Name = name;
            }
        }

        /// <summary>
        /// Serializes appends from Log across threads of this process.
        /// </summary>
        private static readonly object s_logSync = new object();
        /// <summary>
        /// Shared per-user temp file; each Log call appends one timestamped line and nothing here
        /// truncates it.
        /// </summary>
        private static readonly string s_logPath = Path.Combine(Path.GetTempPath(), "TinyCLR.DebugServer.log");

        /// <summary>
        /// Result of SourceToBreakpoint: the TinyCLR method token and TinyCLR IL offset to arm on
        /// the device, plus the assembly whose symbols produced them.
        /// </summary>
        public struct BreakpointLocation
        {
            public uint TinyCLRMethodToken;
            public uint TinyCLRILOffset;
            public string AssemblyName;
        }

        /// <summary>
        /// Per-method record joined from three sources: PDBX (TinyCLR token and IL map), portable
        /// PDB (sequence points and local scopes) and PE metadata (parameters, declaring type and
        /// static flag).
        /// </summary>
        private class MethodSymbols
        {
            public string AssemblyName = "";
            public uint CLRMethodToken;
            public uint TinyCLRMethodToken;
            public uint DeclaringTypeClrToken;
            public bool IsStatic;
            /// <summary>
            /// Sorted ascending by CLR offset in ParsePdbx; the binary searches and offset mapping
            /// depend on that order.
            /// </summary>
            public List<ILMapEntry> ILMap = new List<ILMapEntry>();
            /// <summary>
            /// Kept in PDB order and includes hidden points, whose SourceFile is null and lines
            /// zero; this is why every query skips IsHidden before reading them.
            /// </summary>
            public List<SequencePoint> SequencePoints = new List<SequencePoint>();
            /// <summary>
            /// One entry per variable per scope, so a slot reused in several scopes appears several
            /// times with different ranges and possibly different names.
            /// </summary>
            public List<LocalSlotInfo> LocalSlots = new List<LocalSlotInfo>();

            /// <summary>CLR method parameter names in metadata sequence (no implicit <c>this</c>).</summary>
            public List<string> ParameterNames = new List<string>();
        }

        /// <summary>
        /// C# compiler local scope entry. Index is the CLR local-variable-table slot;
        /// StartOffset/EndOffset come from Portable PDB LocalScope rows.
        /// </summary>
        private readonly struct LocalSlotInfo
        {
            public readonly int Index;
            /// <summary>
            /// StartOffset is inclusive and EndOffset exclusive, both in CLR IL offsets, as
            /// TryGetLocalDisplayName tests them.
            /// </summary>
            public readonly int StartOffset;
            public readonly int EndOffset;
            public readonly string Name;

            public LocalSlotInfo(int index, int startOffset, int endOffset, string name)
            {
                Index = index;
                StartOffset = startOffset;
                EndOffset = endOffset;
                Name = name;
            }
        }

        /// <summary>
        /// Parse result for one PDBX Method element, keyed in ParsePdbx by its CLR method token.
        /// </summary>
        private struct PdbxEntry
        {
            public uint TinyCLRToken;
            public List<ILMapEntry> ILMap;
        }

        /// <summary>
        /// One anchor pair of the IL map: a CLR offset and the TinyCLR offset that corresponds to
        /// it; offsets between anchors are derived by applying the lower anchor's shift.
        /// </summary>
        private struct ILMapEntry
        {
            public uint CLR;
            public uint TinyCLR;
        }

        /// <summary>
        /// Reduced copy of a PDB sequence point holding only what the queries use; columns are
        /// dropped and only the start and end lines remain.
        /// </summary>
        private struct SequencePoint
        {
            public string SourceFile;
            public int StartLine;
            public int EndLine;
            public uint CLRILOffset;
            public bool IsHidden;
        }

        /// <summary>
        /// Result of reverse mapping; Line is the StartLine of the chosen sequence point.
        /// </summary>
        public struct SourceLocation
        {
            public string SourceFile;
            public int Line;
        }

        public int MethodCount => _methods.Count;

        /// <summary>PDBX assemblies attempted, loaded, or skipped.</summary>
        private int _assembliesAttempted;
        private int _assembliesLoaded;
        private int _assembliesSkippedMissingFiles;
        private int _assembliesSkippedNonPortablePdb;
        private int _assembliesFailedLoad;

        /// <summary>
        /// One-line counter dump that Load writes to stderr after scanning the directory.
        /// </summary>
        public string DiagnosticsSummary =>
            $"attempted={_assembliesAttempted}, loaded={_assembliesLoaded}, " +
            $"missing={_assembliesSkippedMissingFiles}, nonPortablePdb={_assembliesSkippedNonPortablePdb}, " +
            $"failed={_assembliesFailedLoad}, methods={_methods.Count}";

        /// <summary>
        /// VS Code sends breakpoint paths as file:// URIs. PDB sequence points use filesystem paths.
        /// </summary>
        public static string NormalizeDebuggerSourceFile(string path)
        {
            // Null and whitespace-only input both come back as the empty string.
            string pathValue = path ?? "";
            if (string.IsNullOrWhiteSpace(pathValue))
                return "";

            string trimmed = pathValue.Trim();
            if (trimmed.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    trimmed = new Uri(trimmed).LocalPath;
                }
                catch
                {
                    return pathValue.Trim();
                }
            }

            try
            {
                // Only rooted paths are expanded with GetFullPath, which resolves . and ..
                // segments; relative input is returned trimmed so the comparisons fall back to
                // file-name matching.
                if (Path.IsPathRooted(trimmed))
                    return Path.GetFullPath(trimmed);
            }
            catch
            {
                // GetFullPath rejects some strings such as ones with invalid characters; the
                // trimmed text is then used as it is.
                return trimmed;
            }

            return trimmed;
        }

        /// <summary>
        /// Collects the trimmed assembly names of stored methods without regard to case; the
        /// returned order follows HashSet enumeration and carries no meaning.
        /// </summary>
        public IReadOnlyList<string> DistinctAssemblyNamesWithSymbols()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MethodSymbols m in _methods)
            {
                if (!string.IsNullOrWhiteSpace(m.AssemblyName))
                    names.Add(m.AssemblyName.Trim());
            }

            return names.ToList();
        }

        /// <summary>
        /// Finds the TinyCLR location for a source line. With a rooted path, an exact path match wins;
        /// otherwise the first file-name match is used.
        /// </summary>
        public BreakpointLocation? SourceToBreakpoint(string sourceFile, int line)
        {
            // fileName is compared as a case-insensitive suffix of each PDB document path,
            // ignoring directories; normSource is only consulted when the request path is rooted.
            string fileName = Path.GetFileName(sourceFile);
            string normSource = NormalizePath(sourceFile);
            bool pathRooted = Path.IsPathRooted(sourceFile);
            BreakpointLocation? fallback = null;

            // Walks every method and every sequence point in load and PDB order; the requested
            // line must lie within StartLine..EndLine, both ends inclusive.
            foreach (MethodSymbols m in _methods)
            {
                foreach (SequencePoint sp in m.SequencePoints)
                {
                    if (sp.IsHidden)
                        continue;
                    if (!sp.SourceFile.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (line < sp.StartLine || line > sp.EndLine)
                        continue;

                    // The sequence point's CLR offset goes through the method's IL map so the
                    // device receives a TinyCLR offset.
                    uint tinyclrOffset = MapCLRToTinyCLR(m.ILMap, sp.CLRILOffset);
                    var location = new BreakpointLocation
                    {
                        TinyCLRMethodToken = m.TinyCLRMethodToken,
                        TinyCLRILOffset = tinyclrOffset,
                        AssemblyName = m.AssemblyName
                    };

                    // Relative request: the first suffix match wins at once.
                    if (!pathRooted)
                        return location;

                    // Rooted request: an exact normalized path match returns immediately, while
                    // the first suffix-only match is held as fallback; e.g. request
                    // C:\a\Program.cs with candidates D:\b\Program.cs then C:\a\Program.cs returns
                    // the second, and with only the first present returns the first.
                    if (PathsEqual(sp.SourceFile, normSource))
                        return location;

                    if (!fallback.HasValue)
                        fallback = location;
                }
            }

            // Null when no non-hidden point in any matching file covers the line.
            return fallback;
        }

        /// <summary>
        /// Computes the half-open TinyCLR offset range spanning every sequence point on the source
        /// lines of the statement that holds the IP; the method is located by passing each entry's
        /// assembly and token to tryPackMethodIndex and comparing the result with
        /// packedMethodIndex, and both outputs are zero when false is returned.
        /// </summary>
        public bool TryGetStatementTinyClrHalfOpenRange(uint packedMethodIndex, uint tinyClrIpOffsetInMethod, Func<string, uint, uint?> tryPackMethodIndex, out uint rangeStart,
            out uint rangeEndExclusive)
        {
            rangeStart = 0;
            rangeEndExclusive = 0;

            foreach (MethodSymbols m in _methods)
            {
                uint? packed = tryPackMethodIndex(m.AssemblyName, m.TinyCLRMethodToken);
                if (!packed.HasValue || packed.Value != packedMethodIndex)
                    continue;

                // The device IP is first translated back to CLR space, where sequence points live.
                uint ipCLR = MapTinyCLRToCLR(m.ILMap, tinyClrIpOffsetInMethod);

                SequencePoint? bestLine = null;
                foreach (SequencePoint sp in m.SequencePoints)
                {
                    if (sp.IsHidden)
                        continue;
                    // Picks the non-hidden sequence point with the greatest CLR offset at or
                    // before the IP, i.e. the statement currently executing.
                    if (sp.CLRILOffset <= ipCLR && (!bestLine.HasValue || sp.CLRILOffset > bestLine.Value.CLRILOffset))
                        bestLine = sp;
                }

                // An IP before the method's first sequence point yields no range, and other
                // entries are not tried.
                if (!bestLine.HasValue)
                    return false;

                int lineStart = bestLine.Value.StartLine;
                int lineEnd = bestLine.Value.EndLine;
                var spStarts = new List<uint>();
                foreach (SequencePoint sp in m.SequencePoints)
                {
                    if (sp.IsHidden)
                        continue;
                    if (sp.StartLine <= lineEnd && sp.EndLine >= lineStart)
                        spStarts.Add(sp.CLRILOffset);
                }

                if (spStarts.Count == 0)
                    return false;

                spStarts.Sort();
                uint clrFirstInLine = spStarts[0];
                uint clrLastInLine = spStarts[spStarts.Count - 1];
                // Default end one past the last start, kept when no later point exists.
                uint clrAfterLine = clrLastInLine + 1;
                foreach (SequencePoint sp in m.SequencePoints)
                {
                    if (sp.IsHidden)
                        continue;
                    if (sp.CLRILOffset > clrLastInLine)
                    {
                        clrAfterLine = sp.CLRILOffset;
                        break;
                    }
                }

                uint tinyClrStart = MapCLRToTinyCLR(m.ILMap, clrFirstInLine);
                uint tinyClrEnd = MapCLRToTinyCLR(m.ILMap, clrAfterLine);

                // Keeps the range non-empty when both ends map onto the same anchor or invert
                // after mapping.
                if (tinyClrEnd <= tinyClrStart)
                    tinyClrEnd = tinyClrStart + 1;

                // Map is sparse between CLR/Tiny anchors; CLR IL before the next sequence point
                // often maps close to the line start, yielding a range of at most one byte. Probe a few CLR
                // offsets for the first distinct TinyCLR address after this line.
                if (tinyClrEnd <= tinyClrStart + 1u)
                {
                    const uint probeSpan = 32u;
                    // Probes CLR offsets clrAfterLine+1 through clrAfterLine+31; the first probe
                    // mapping beyond start+1 ends the search, and otherwise the end still rises to
                    // the largest probe seen.
                    for (uint p = clrAfterLine + 1, n = clrAfterLine + probeSpan; p < n; p++)
                    {
                        uint tcProbe = MapCLRToTinyCLR(m.ILMap, p);
                        if (tcProbe > tinyClrStart + 1u)
                        {
                            tinyClrEnd = tcProbe;
                            break;
                        }

                        if (tcProbe > tinyClrEnd)
                            tinyClrEnd = tcProbe;
                    }
                }

                // The probes can leave the end where it was, so the non-empty rule is enforced
                // again.
                if (tinyClrEnd <= tinyClrStart)
                    tinyClrEnd = tinyClrStart + 1;

                // The range is then stretched to contain the IP itself, so on success start <= IP
                // < end holds; e.g. start 8, end 9 and IP 12 become [8,13).
                if (tinyClrIpOffsetInMethod < tinyClrStart)
                    tinyClrStart = tinyClrIpOffsetInMethod;
                if (tinyClrEnd <= tinyClrIpOffsetInMethod)
                    tinyClrEnd = tinyClrIpOffsetInMethod + 1;
                if (tinyClrEnd <= tinyClrStart)
                    tinyClrEnd = tinyClrStart + 1;

                rangeStart = tinyClrStart;
                rangeEndExclusive = tinyClrEnd;
                return true;
            }

            // No stored method packs to packedMethodIndex.
            return false;
        }

        private static uint MaxClrProbeLimit(MethodSymbols m)
        {
            uint maxClr = 0;
            foreach (SequencePoint sp in m.SequencePoints)
            {
                if (!sp.IsHidden && sp.CLRILOffset > maxClr)
                    maxClr = sp.CLRILOffset;
            }

            foreach (ILMapEntry e in m.ILMap)
            {
                if (e.CLR > maxClr)
                    maxClr = e.CLR;
            }

            return maxClr + 64u;
        }

        /// <summary>
        /// Some hosts pass breakpoint GetMethodMD() values as raw metadata row ids (e.g. 0xA3) instead of
        /// ECMA-335 method tokens (0x060000A3).
        /// </summary>
        public static uint TinyClrMethodTokenFromDeviceMd(uint deviceMethodMd)
        {
            // The top byte of an ECMA-335 token names its table, and 0x06 is the MethodDef table,
            // so real method tokens pass through unchanged.
            uint tbl = deviceMethodMd >> 24;
            if (tbl == 0x06)
                return deviceMethodMd;
            // Anything else is treated as a row id: only the low 16 bits are kept and given the
            // MethodDef table, so 0xA3 and 0x0A0000A3 both become 0x060000A3.
            return 0x06000000u | (deviceMethodMd & 0xFFFFu);
        }

        /// <summary>
        /// Builds a half-open TinyCLR range starting at <paramref name="tinyClrIpOffsetInMethod"/>, probing the
        /// following CLR offsets until the range covers more than one TinyCLR byte, bridging sparse IL maps.
        /// </summary>
        public bool TryWidenTinyClrStepRangeFromIp(uint packedMethodIndex, uint tinyClrIpOffsetInMethod, Func<string, uint, uint?> tryPackMethodIndex, out uint rangeStart,
            out uint rangeEndExclusive)
        {
            // These defaults, [IP, IP+1), remain in the outputs when no method matches and false
            // is returned.
            rangeStart = tinyClrIpOffsetInMethod;
            rangeEndExclusive = tinyClrIpOffsetInMethod + 1;

            foreach (MethodSymbols m in _methods)
            {
                uint? packed = tryPackMethodIndex(m.AssemblyName, m.TinyCLRMethodToken);
                if (!packed.HasValue || packed.Value != packedMethodIndex)
                    continue;

                // Round trip IP to CLR, then the next CLR offset back to TinyCLR for the first
                // end; e.g. anchors (0,0) and (10,4) map IP 6 to CLR 12, and CLR 13 maps to 7,
                // which is only one byte past the IP.
                uint ipCLR = MapTinyCLRToCLR(m.ILMap, tinyClrIpOffsetInMethod);
                rangeStart = tinyClrIpOffsetInMethod;
                rangeEndExclusive = MapCLRToTinyCLR(m.ILMap, ipCLR + 1);
                if (rangeEndExclusive <= rangeStart)
                    rangeEndExclusive = rangeStart + 1;

                const uint probeSpan = 32u;
                // Runs while the range covers at most one byte and p is below ipCLR+32; each pass
                // overwrites the end with the mapping of p+1, so in the example p 13 maps CLR 14
                // to 8 and the range becomes [6,8).
                for (uint p = ipCLR + 1, n = ipCLR + probeSpan; rangeEndExclusive <= rangeStart + 1 && p < n; p++)
                    rangeEndExclusive = MapCLRToTinyCLR(m.ILMap, p + 1);

                // A probe can map at or below the start, so the end is pushed back to one past it.
                if (rangeEndExclusive <= rangeStart)
                    rangeEndExclusive = rangeStart + 1;

                return true;
            }

            return false;
        }

        /// <summary>
        /// True if the source location mapped from this TinyCLR method and IP is the given source file
        /// (exact path when rooted, file name otherwise).
        /// </summary>
        public bool BreakpointMatchesSource(uint tinyclrMethodTokenOrPackedMd, uint tinyclrIP, string sourceFile)
        {
            // Normalizes the debugger path and accepts either a real method token or a raw row id
            // before reverse mapping the IP.
            sourceFile = NormalizeDebuggerSourceFile(sourceFile);
            uint tinyclrMethodToken = TinyClrMethodTokenFromDeviceMd(tinyclrMethodTokenOrPackedMd);
            SourceLocation? mapped = BreakpointToSource(tinyclrMethodToken, tinyclrIP);
            if (!mapped.HasValue)
                return false;

            string normSource = NormalizePath(sourceFile);
            // Rooted paths must equal the mapped document after normalization, ignoring case;
            // relative ones match by file-name suffix only.
            if (Path.IsPathRooted(sourceFile))
                return PathsEqual(mapped.Value.SourceFile, normSource);

            return mapped.Value.SourceFile.EndsWith(Path.GetFileName(sourceFile), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True if this TinyCLR method contributes any sequence points mapping to the debugged file.
        /// </summary>
        public bool BreakpointMayBelongToSourceFile(uint tinyclrMethodTokenOrPackedMd, uint tinyclrIP, string sourceFile)
        {
            // The mapped statement is the direct case; otherwise the method still qualifies when
            // any of its non-hidden sequence points lies in the file, even if the IP maps to
            // another document or to no line.
            if (BreakpointMatchesSource(tinyclrMethodTokenOrPackedMd, tinyclrIP, sourceFile))
                return true;

            uint tinyclrMethodToken = TinyClrMethodTokenFromDeviceMd(tinyclrMethodTokenOrPackedMd);
            string normDbg = NormalizeDebuggerSourceFile(sourceFile);
            string fileName = Path.GetFileName(normDbg);
            // A path with no file-name part, such as one that is empty or ends in a separator,
            // never matches.
            if (string.IsNullOrEmpty(fileName))
                return false;
            bool pathRooted = Path.IsPathRooted(normDbg);
            foreach (MethodSymbols m in _methods)
            {
                // Every entry with the token is examined, so a token present in two assemblies can
                // match through either of them.
                if (m.TinyCLRMethodToken != tinyclrMethodToken)
                    continue;
                foreach (SequencePoint sp in m.SequencePoints)
                {
                    if (sp.IsHidden)
                        continue;
                    if (pathRooted)
                    {
                        if (!PathsEqual(sp.SourceFile, normDbg))
                            continue;
                        return true;
                    }

                    if (sp.SourceFile.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        public SourceLocation? BreakpointToSourceFromDeviceMd(uint deviceMethodMd, uint tinyclrIP)
        {
            // Lets device-reported values that may be raw row ids go straight to reverse mapping.
            return BreakpointToSource(TinyClrMethodTokenFromDeviceMd(deviceMethodMd), tinyclrIP);
        }

        /// <summary>
        /// Resolves an argument slot to its C# parameter name. Slot 0 of an instance method is <c>this</c>.
        /// </summary>
        public string TryGetParameterDisplayName(uint tinyclrMethodToken, int argIndex)
        {
            // Negative slots have no name.
            if (argIndex < 0)
                return null;

            foreach (MethodSymbols m in _methods)
            {
                // The first entry with the token decides; a missing or empty name gives null and
                // no other assembly is tried.
                if (m.TinyCLRMethodToken != tinyclrMethodToken)
                    continue;

                if (!m.IsStatic && argIndex == 0)
                    return "this";

                // Instance methods shift metadata parameters by the implicit this, e.g. argIndex 2
                // reads ParameterNames[1] for an instance method and ParameterNames[2] for a
                // static one.
                int paramIndex = m.IsStatic ? argIndex : argIndex - 1;
                if (paramIndex < 0 || paramIndex >= m.ParameterNames.Count)
                    return null;

                string name = m.ParameterNames[paramIndex];
                return string.IsNullOrEmpty(name) ? null : name;
            }

            return null;
        }

        /// <summary>
        /// Resolves a local slot to its C# name using the narrowest LocalScope that contains the CLR IL offset
        /// mapped from the TinyCLR IP.
        /// </summary>
        public string TryGetLocalDisplayName(uint tinyclrMethodToken, uint tinyclrIpOffset, int localSlotIndex)
        {
            if (localSlotIndex < 0)
                return null;

            foreach (MethodSymbols m in _methods)
            {
                if (m.TinyCLRMethodToken != tinyclrMethodToken)
                    continue;

                // Methods without LocalScope rows have no local names at all.
                if (m.LocalSlots.Count == 0)
                    return null;

                // Scopes are recorded in CLR offsets, so the TinyCLR IP is mapped first.
                uint ipCLR = MapTinyCLRToCLR(m.ILMap, tinyclrIpOffset);

                LocalSlotInfo? matched = null;
                int minSpan = int.MaxValue;
                foreach (LocalSlotInfo slot in m.LocalSlots)
                {
                    if (slot.Index != localSlotIndex)
                        continue;
                    // The scope end is exclusive, so an offset equal to EndOffset falls outside.
                    if (ipCLR < (uint)slot.StartOffset || ipCLR >= (uint)slot.EndOffset)
                        continue;
                    int span = slot.EndOffset - slot.StartOffset;
                    if (span < 0)
                        continue;
                    // Only a strictly smaller span replaces the match, so the first of equal-width
                    // scopes is kept; e.g. slot 1 declared in [0,40) as a and in [10,20) as b
                    // resolves to b at CLR 12 and to a at CLR 25.
                    if (span < minSpan)
                    {
                        minSpan = span;
                        matched = slot;
                    }
                }

                if (!matched.HasValue)
                    return null;

                string name = matched.Value.Name;
                return string.IsNullOrEmpty(name) ? null : name;
            }

            return null;
        }

        /// <summary>True when Roslyn emitted LocalScope rows for this TinyCLR method.</summary>
        public bool MethodHasLocalScopeSymbols(uint tinyclrMethodToken)
        {
            // Only the first entry with the token is consulted.
            foreach (MethodSymbols m in _methods)
            {
                if (m.TinyCLRMethodToken == tinyclrMethodToken)
                    return m.LocalSlots.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// Asks TryGetLocalDisplayName for slots 0 to numLocals-1 and counts the named ones; each
        /// call rescans the method list, so cost grows with numLocals times the method count.
        /// </summary>
        public int CountNamedLocalsAtTinyClrIp(uint tinyclrMethodToken, uint tinyclrIpOffset, int numLocals)
        {
            if (numLocals <= 0)
                return 0;
            int n = 0;
            for (int slot = 0; slot < numLocals; slot++)
            {
                if (!string.IsNullOrEmpty(TryGetLocalDisplayName(tinyclrMethodToken, tinyclrIpOffset, slot)))
                    n++;
            }

            return n;
        }

        public bool IsInstanceMethod(uint tinyclrMethodToken)
        {
            // Unknown tokens report false, the same answer as a static method.
            foreach (MethodSymbols m in _methods)
            {
                if (m.TinyCLRMethodToken == tinyclrMethodToken)
                    return !m.IsStatic;
            }

            return false;
        }

        /// <summary>
        /// Same symbol assembly as a declarer in PDBX provides CLR field token → TinyCLR field token (for resolving
        /// ldsfld rows to ILFieldReference). Never falls back globally across assemblies.
        /// </summary>
        public bool TryGetTinyClrFieldToken(string assemblyName, uint clrFieldToken, out uint tinyClrFieldToken)
        {
            tinyClrFieldToken = 0;
            // Without an assembly name there is no lookup; the name must match the stored key
            // exactly, case included, because the tuple key compares strings ordinally.
            if (string.IsNullOrEmpty(assemblyName))
                return false;

            return _clrFieldTokenToTinyClr.TryGetValue((assemblyName, clrFieldToken), out tinyClrFieldToken);
        }

        public IReadOnlyList<StaticFieldDesc> TryGetStaticFieldsForType(string assemblyName, uint declaringTypeClrToken)
        {
            // Returns the stored list itself; null means the type has no non-const static fields
            // or was never indexed under this exact assembly name.
            if (string.IsNullOrEmpty(assemblyName))
                return null;

            if (_staticFieldsByType.TryGetValue((assemblyName, declaringTypeClrToken), out List<StaticFieldDesc> list))
                return list;
            return null;
        }

        public IReadOnlyList<StaticFieldDesc> TryGetInstanceFieldsForType(string assemblyName, uint declaringTypeClrToken)
        {
            // Same contract as the static lookup, reading the instance-field index.
            if (string.IsNullOrEmpty(assemblyName))
                return null;

            if (_instanceFieldsByType.TryGetValue((assemblyName, declaringTypeClrToken), out List<StaticFieldDesc> list))
                return list;
            return null;
        }

        public bool TryGetDeclaringTypeForMethod(uint tinyClrMethodToken, string assemblyNameHint, out string assemblyName, out uint declaringTypeClrToken)
        {
            assemblyName = "";
            declaringTypeClrToken = 0;

            MethodSymbols firstMatch = null;
            foreach (MethodSymbols m in _methods)
            {
                if (m.TinyCLRMethodToken != tinyClrMethodToken)
                    continue;
                // An entry whose assembly matches the hint, ignoring case, wins at once; otherwise
                // the first entry with the token is returned, so the hint only disambiguates and
                // never causes a miss.
                if (!string.IsNullOrEmpty(assemblyNameHint) && m.AssemblyName.Equals(assemblyNameHint, StringComparison.OrdinalIgnoreCase))
                {
                    assemblyName = m.AssemblyName;
                    declaringTypeClrToken = m.DeclaringTypeClrToken;
                    return true;
                }

                if (firstMatch == null)
                    firstMatch = m;
            }

            if (firstMatch != null)
            {
                assemblyName = firstMatch.AssemblyName;
                declaringTypeClrToken = firstMatch.DeclaringTypeClrToken;
                return true;
            }

            return false;
        }

        public SourceLocation? BreakpointToSource(uint tinyclrMethodToken, uint tinyclrIP)
        {
            foreach (MethodSymbols m in _methods)
            {
                if (m.TinyCLRMethodToken != tinyclrMethodToken)
                    continue;

                // The IP is mapped to CLR space where the sequence points are recorded.
                uint clrOffset = MapTinyCLRToCLR(m.ILMap, tinyclrIP);

                SequencePoint? best = null;
                foreach (SequencePoint sp in m.SequencePoints)
                {
                    if (sp.IsHidden)
                        continue;
                    // Keeps the non-hidden point with the greatest CLR offset not past the mapped
                    // IP.
                    if (sp.CLRILOffset <= clrOffset)
                    {
                        if (!best.HasValue || sp.CLRILOffset > best.Value.CLRILOffset)
                            best = sp;
                    }
                }

                // If this entry has no such point, the loop moves on to any other entry with the
                // same token before giving up with null.
                if (best.HasValue)
                    return new SourceLocation {SourceFile = best.Value.SourceFile, Line = best.Value.StartLine};
            }

            return null;
        }

        public static SymbolStore Load(string outputDir)
        {
            var store = new SymbolStore();

            // Only the top directory is searched; a missing outputDir throws from
            // Directory.GetFiles before any counting.
            foreach (string pdbxFile in Directory.GetFiles(outputDir, "*.pdbx"))
            {
                store._assembliesAttempted++;
                string baseName = Path.GetFileNameWithoutExtension(pdbxFile);
                string pdbFile = Path.Combine(outputDir, baseName + ".pdb");

                // A base name needs a .pdb and an .exe or .dll; the .exe takes precedence when
                // both exist.
                string exeFile = Path.Combine(outputDir, baseName + ".exe");
                if (!File.Exists(exeFile))
                    exeFile = Path.Combine(outputDir, baseName + ".dll");

                if (!File.Exists(pdbFile) || !File.Exists(exeFile))
                {
                    store._assembliesSkippedMissingFiles++;
                    continue;
                }

                // Failures in one assembly are caught and counted so the remaining pdbx files
                // still load; entries an assembly added before its exception stay in the store.
                try
                {
                    // Only PDBs that pass the signature check are opened; others are reported with
                    // a rebuild hint and counted separately.
                    if (!IsPortablePdb(pdbFile))
                    {
                        store._assembliesSkippedNonPortablePdb++;
                        Console.Error.WriteLine($"[DAP] Skipping non-portable PDB: {Path.GetFileName(pdbFile)} (set <DebugType>portable</DebugType> and rebuild).");
                        Log("Skipping non-portable PDB: " + pdbFile);
                        continue;
                    }

                    store.LoadAssembly(exeFile, pdbFile, pdbxFile);
                    store._assembliesLoaded++;
                    Log($"Loaded symbols: exe={exeFile} pdb={pdbFile} pdbx={pdbxFile}");
                }
                catch (Exception ex)
                {
                    store._assembliesFailedLoad++;
                    Console.Error.WriteLine($"[DAP] Symbol load failed for {baseName}: {ex.Message}");
                    Log($"Symbol load failed for {baseName}: {ex}");
                }
            }

            // The summary is printed even when the directory holds no pdbx files.
            Console.Error.WriteLine("[DAP] SymbolStore summary: " + store.DiagnosticsSummary);
            return store;
        }

        private void LoadAssembly(string exePath, string pdbPath, string pdbxPath)
        {
            // Parsing the PDBX first means malformed XML or bad hex throws before any stream is
            // opened, and Load counts it as failed.
            Dictionary<uint, PdbxEntry> pdbx = ParsePdbx(pdbxPath);

            // The file name, not the metadata assembly name, keys every map for this assembly.
            string assemblyName = Path.GetFileNameWithoutExtension(exePath);

            using (var exeStream = File.OpenRead(exePath))
            using (var pdbStream = File.OpenRead(pdbPath))
            using (var peReader = new PEReader(exeStream))
            using (var mdProvider = MetadataReaderProvider.FromPortablePdbStream(pdbStream))
            {
                var pdbReader = mdProvider.GetMetadataReader();
                var exeReader = peReader.GetMetadataReader();

                // Field maps are built before the method loop and do not depend on it, so an
                // exception among the methods leaves them filled.
                MergePdbxFieldTokens(pdbxPath, assemblyName);
                IndexStaticFieldsFromMetadata(exeReader, assemblyName);
                IndexInstanceFieldsFromMetadata(exeReader, assemblyName);

                foreach (MethodDefinitionHandle methodHandle in exeReader.MethodDefinitions)
                {
                    int methodRowId = exeReader.GetRowNumber(methodHandle);
                    // Rebuilds the MethodDef token from the row id to match the Token/CLR keys
                    // parsed from the PDBX, e.g. row 0xA3 gives 0x060000A3.
                    uint clrToken = (uint)(0x06000000 | methodRowId);

                    // Methods absent from the PDBX have no TinyCLR token and are skipped.
                    if (!pdbx.TryGetValue(clrToken, out PdbxEntry pdbxEntry))
                        continue;

                    // Portable PDB MethodDebugInformation rows parallel MethodDef rows one to one,
                    // so the same row id addresses this method's debug data.
                    MethodDebugInformationHandle debugHandle = MetadataTokens.MethodDebugInformationHandle(methodRowId);
                    MethodDebugInformation debugInfo = pdbReader.GetMethodDebugInformation(debugHandle);

                    var seqPoints = new List<SequencePoint>();
                    // Hidden points keep only their offset; every query skips them, but they still
                    // count in the emptiness check of AddMethodSymbols.
                    foreach (System.Reflection.Metadata.SequencePoint sp in debugInfo.GetSequencePoints())
                    {
                        if (sp.IsHidden)
                        {
                            seqPoints.Add(new SequencePoint
                            {
                                IsHidden = true,
                                CLRILOffset = (uint)sp.Offset
                            });
                        }
                        else
                        {
                            // The document name is the path recorded at compile time; the path
                            // comparisons normalize it later.
                            string doc = pdbReader.GetString(pdbReader.GetDocument(sp.Document).Name);
                            seqPoints.Add(new SequencePoint
                            {
                                SourceFile = doc,
                                StartLine = sp.StartLine,
                                EndLine = sp.EndLine,
                                CLRILOffset = (uint)sp.Offset,
                                IsHidden = false
                            });
                        }
                    }

                    var localSlots = new List<LocalSlotInfo>();
                    try
                    {
                        // All scopes of the method, nested ones included, are flattened; each
                        // variable takes the offsets of the scope that declares it.
                        foreach (LocalScopeHandle scopeHandle in pdbReader.GetLocalScopes(debugHandle))
                        {
                            LocalScope scope = pdbReader.GetLocalScope(scopeHandle);
                            int s = scope.StartOffset;
                            int e = scope.EndOffset;
                            foreach (LocalVariableHandle varHandle in scope.GetLocalVariables())
                            {
                                LocalVariable v = pdbReader.GetLocalVariable(varHandle);
                                localSlots.Add(new LocalSlotInfo(v.Index, s, e, pdbReader.GetString(v.Name)));
                            }
                        }
                    }
                    catch
                    {
                        /* Unreadable LocalScopes: the method gets no local names. */
                    }

                    List<string> paramNames = ReadOrderedParameterNames(exeReader, methodHandle);
                    MethodDefinition md = exeReader.GetMethodDefinition(methodHandle);
                    // The static flag decides whether argument slot 0 is this in
                    // TryGetParameterDisplayName.
                    bool isStatic = (md.Attributes & MethodAttributes.Static) != 0;
                    // The declaring type becomes a TypeDef token, the same form used as key in
                    // both field indexes.
                    uint declTypeToken = (uint)MetadataTokens.GetToken(md.GetDeclaringType());
                    AddMethodSymbols(assemblyName, clrToken, pdbxEntry, seqPoints, localSlots, paramNames, declTypeToken, isStatic);
                }
            }
        }

        private void MergePdbxFieldTokens(string pdbxPath, string assemblyName)
        {
            // Reloads the PDBX separately from ParsePdbx; any error, bad hex included, is
            // swallowed so missing field data never stops method loading.
            try
            {
                var doc = new XmlDocument();
                doc.Load(pdbxPath);

                // Selects Token elements under Fields/Field at any depth of the document.
                XmlNodeList fieldTokenNodes = doc.SelectNodes("//Fields/Field/Token");
                if (fieldTokenNodes == null)
                    return;

                foreach (XmlNode node in fieldTokenNodes)
                {
                    uint clrToken = ParseHex(node.SelectSingleNode("CLR")?.InnerText);
                    uint tinyToken = ParseHex(node.SelectSingleNode("TinyCLR")?.InnerText);
                    // Zero tokens are dropped, and a later entry for the same key overwrites an
                    // earlier one.
                    if (clrToken != 0 && tinyToken != 0)
                        _clrFieldTokenToTinyClr[(assemblyName, clrToken)] = tinyToken;
                }
            }
            catch
            {
                /* Malformed or empty Fields section: no field token mappings for this assembly. */
            }
        }

        private void IndexStaticFieldsFromMetadata(MetadataReader reader, string assemblyName)
        {
            foreach (TypeDefinitionHandle tdef in reader.TypeDefinitions)
            {
                TypeDefinition td = reader.GetTypeDefinition(tdef);
                uint typeClrToken = (uint)MetadataTokens.GetToken(tdef);

                var list = new List<StaticFieldDesc>();
                foreach (FieldDefinitionHandle fdef in td.GetFields())
                {
                    FieldDefinition fd = reader.GetFieldDefinition(fdef);
                    // Instance fields go to the other index.
                    if ((fd.Attributes & FieldAttributes.Static) == 0)
                        continue;
                    // Literal fields are const values with no storage to read, so they are left
                    // out.
                    if ((fd.Attributes & FieldAttributes.Literal) != 0)
                        continue;

                    uint clrFieldToken = (uint)MetadataTokens.GetToken(fdef);
                    string name = reader.GetString(fd.Name);
                    list.Add(new StaticFieldDesc(clrFieldToken, name));
                }

                // Types without qualifying fields get no entry, which is why the lookups return
                // null.
                if (list.Count > 0)
                    _staticFieldsByType[(assemblyName, typeClrToken)] = list;
            }
        }

        private void IndexInstanceFieldsFromMetadata(MetadataReader reader, string assemblyName)
        {
            foreach (TypeDefinitionHandle tdef in reader.TypeDefinitions)
            {
                TypeDefinition td = reader.GetTypeDefinition(tdef);
                uint typeClrToken = (uint)MetadataTokens.GetToken(tdef);

                var list = new List<StaticFieldDesc>();
                foreach (FieldDefinitionHandle fdef in td.GetFields())
                {
                    FieldDefinition fd = reader.GetFieldDefinition(fdef);
                    // Static fields belong to the static index.
                    if ((fd.Attributes & FieldAttributes.Static) != 0)
                        continue;
                    if ((fd.Attributes & FieldAttributes.Literal) != 0)
                        continue;

                    uint clrFieldToken = (uint)MetadataTokens.GetToken(fdef);
                    string name = reader.GetString(fd.Name);
                    list.Add(new StaticFieldDesc(clrFieldToken, name));
                }

                if (list.Count > 0)
                    _instanceFieldsByType[(assemblyName, typeClrToken)] = list;
            }
        }

        private static List<string> ReadOrderedParameterNames(MetadataReader reader, MethodDefinitionHandle methodHandle)
        {
            MethodDefinition md = reader.GetMethodDefinition(methodHandle);
            var pairs = new List<(ushort Seq, string Name)>();
            foreach (ParameterHandle ph in md.GetParameters())
            {
                Parameter p = reader.GetParameter(ph);
                // Sequence number 0 is the return-value row in ECMA-335, not an argument.
                if (p.SequenceNumber == 0)
                    continue;
                pairs.Add(((ushort)p.SequenceNumber, reader.GetString(p.Name)));
            }

            // Sorting by sequence number puts names in declaration order, e.g. rows with sequence
            // 2 then 1 yield the name of parameter 1 first.
            pairs.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            var names = new List<string>(pairs.Count);
            foreach ((ushort _, string n) in pairs)
                names.Add(n);
            return names;
        }

        private void AddMethodSymbols(string assemblyName, uint clrToken, PdbxEntry pdbxEntry, List<SequencePoint> seqPoints, List<LocalSlotInfo> localSlots,
            List<string> parameterNames, uint declaringTypeClrToken, bool isStatic)
        {
            // Methods with no sequence points at all, hidden ones included, are dropped, so every
            // stored method has at least one point.
            if (seqPoints.Count == 0)
                return;

            _methods.Add(new MethodSymbols
            {
                AssemblyName = assemblyName,
                CLRMethodToken = clrToken,
                TinyCLRMethodToken = pdbxEntry.TinyCLRToken,
                ILMap = pdbxEntry.ILMap,
                SequencePoints = seqPoints,
                LocalSlots = localSlots,
                ParameterNames = parameterNames,
                DeclaringTypeClrToken = declaringTypeClrToken,
                IsStatic = isStatic
            });
        }

        private static Dictionary<uint, PdbxEntry> ParsePdbx(string pdbxPath)
        {
            var result = new Dictionary<uint, PdbxEntry>();

            var doc = new XmlDocument();
            doc.Load(pdbxPath);

            // Matches Method elements at any depth of the document.
            XmlNodeList methodNodes = doc.SelectNodes("//Method");
            if (methodNodes == null)
                return result;

            foreach (XmlNode node in methodNodes)
            {
                // Missing Token elements parse as 0.
                uint clrToken = ParseHex(node.SelectSingleNode("Token/CLR")?.InnerText);
                uint tinyToken = ParseHex(node.SelectSingleNode("Token/TinyCLR")?.InnerText);

                var map = new List<ILMapEntry>();
                XmlNodeList ilNodes = node.SelectNodes("ILMap/IL");
                if (ilNodes != null)
                {
                    foreach (XmlNode ilNode in ilNodes)
                    {
                        uint clr = ParseHex(ilNode.SelectSingleNode("CLR")?.InnerText);
                        uint tinyclr = ParseHex(ilNode.SelectSingleNode("TinyCLR")?.InnerText);
                        map.Add(new ILMapEntry {CLR = clr, TinyCLR = tinyclr});
                    }
                }

                // Defensive: reproject XML maps into CLR-ascending order. PDBX is normally already
                // ascending CLR, and MapCLRToTinyCLR / MapTinyCLRToCLR use binary search.
                if (map.Count > 1)
                    map.Sort((a, b) => a.CLR.CompareTo(b.CLR));

                // Entries whose CLR token is 0 are discarded, and a repeated CLR token overwrites
                // the earlier entry.
                if (clrToken != 0)
                    result[clrToken] = new PdbxEntry {TinyCLRToken = tinyToken, ILMap = map};
            }

            return result;
        }

        /// <summary>
        /// Null or empty gives 0; whitespace and an optional 0x prefix are stripped, e.g. " 0x1A "
        /// gives 26; non-hex text throws FormatException and more than eight digits throw
        /// OverflowException, which ParsePdbx passes up and MergePdbxFieldTokens swallows.
        /// </summary>
        private static uint ParseHex(string s)
        {
            if (string.IsNullOrEmpty(s))
                return 0;
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(2);
            return uint.Parse(s, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Compares the first four bytes with a fixed signature; a shorter file or any I/O error
        /// counts as not portable.
        /// </summary>
        private static bool IsPortablePdb(string pdbPath)
        {
            try
            {
                using (var fs = File.OpenRead(pdbPath))
                {
                    byte[] sig = new byte[4];
                    if (fs.Read(sig, 0, 4) != 4)
                        return false;
                    return sig[0] == 0x42 && sig[1] == 0x53 && sig[2] == 0x4A && sig[3] == 0x42;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void Log(string message)
        {
            try
            {
                // Local time with milliseconds prefixes every line.
                string line = $"{DateTime.Now:HH:mm:ss.fff} [SymbolStore] {message}{Environment.NewLine}";
                lock (s_logSync)
                {
                    File.AppendAllText(s_logPath, line);
                }
            }
            catch
            {
                // Logging must never affect debugging behavior.
            }
        }

        /// <summary>
        /// Search over CLR keys that returns the index of an exact match, otherwise the bitwise
        /// complement of the insertion point, e.g. keys 0, 10, 20 searched for 13 give ~2.
        /// </summary>
        private static int BinarySearchClr(List<ILMapEntry> map, uint clrOffset)
        {
            int lo = 0, hi = map.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                ILMapEntry e = map[mid];
                int cmp = e.CLR.CompareTo(clrOffset);
                if (cmp < 0)
                    lo = mid + 1;
                else if (cmp > 0)
                    hi = mid;
                else
                    return mid;
            }
            return ~lo;
        }

        /// <summary>
        /// Same search on TinyCLR keys; since the list is sorted by CLR only, it relies on TinyCLR
        /// offsets rising together with CLR offsets.
        /// </summary>
        private static int BinarySearchTinyClr(List<ILMapEntry> map, uint tinyclrOffset)
        {
            int lo = 0, hi = map.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                ILMapEntry e = map[mid];
                int cmp = e.TinyCLR.CompareTo(tinyclrOffset);
                if (cmp < 0)
                    lo = mid + 1;
                else if (cmp > 0)
                    hi = mid;
                else
                    return mid;
            }
            return ~lo;
        }

        /// <summary>
        /// Piecewise-linear mapping: an exact anchor maps directly, otherwise the nearest lower
        /// anchor's shift applies; e.g. anchors (0,0), (10,6), (20,14) map CLR 13 to 13-10+6 = 9
        /// and CLR 25 to 19.
        /// </summary>
        private static uint MapCLRToTinyCLR(List<ILMapEntry> map, uint clrOffset)
        {
            // Without a map the offset is returned unchanged.
            if (map.Count == 0)
                return clrOffset;

            int idx = BinarySearchClr(map, clrOffset);

            if (idx >= 0)
                return map[idx].TinyCLR;

            idx = ~idx;
            // Offsets below the first anchor are also returned unchanged.
            if (idx == 0)
                return clrOffset;

            idx--;
            // The lower anchor's CLR offset is below clrOffset, so the subtraction cannot wrap.
            return clrOffset - map[idx].CLR + map[idx].TinyCLR;
        }

        /// <summary>
        /// Inverse of MapCLRToTinyCLR with the same rules; with the anchors above, TinyCLR 9 maps
        /// back to 9-6+10 = 13.
        /// </summary>
        private static uint MapTinyCLRToCLR(List<ILMapEntry> map, uint tinyclrOffset)
        {
            if (map.Count == 0)
                return tinyclrOffset;

            int idx = BinarySearchTinyClr(map, tinyclrOffset);

            if (idx >= 0)
                return map[idx].CLR;

            idx = ~idx;
            if (idx == 0)
                return tinyclrOffset;

            idx--;
            return tinyclrOffset - map[idx].TinyCLR + map[idx].CLR;
        }

        private static string NormalizePath(string path)
        {
            try
            {
                // Full path with trailing separators removed, so C:\src\ and C:\src compare equal;
                // relative input resolves against the process current directory.
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                // Paths GetFullPath rejects are compared as given.
                return path;
            }
        }

        private static bool PathsEqual(string a, string b)
        {
            // Case is ignored even on file systems that distinguish it.
            return string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}

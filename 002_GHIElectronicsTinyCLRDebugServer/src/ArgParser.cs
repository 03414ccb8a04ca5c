using System.Collections.Generic;

namespace GHIElectronics.TinyCLR.DebugServer
{
    /// <summary>
    /// Reads "--name value" pairs; a "--name" followed by another "--name" or nothing has the value "".
    /// </summary>
    static class ArgParser
    {
        /// <summary>
        /// Tokens that aren't a "--name" or its value are skipped; a repeated name keeps the last value.
        /// </summary>
        public static Dictionary<string, string> Parse(string[] args)
        {
            var parsed = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                    continue;
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                parsed[args[i]] = hasValue ? args[++i] : "";
            }

            return parsed;
        }

        public static string GetValueOrDefault(Dictionary<string, string> parsed, string name, string fallback)
        {
            return parsed.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value) ? value : fallback;
        }
    }
}

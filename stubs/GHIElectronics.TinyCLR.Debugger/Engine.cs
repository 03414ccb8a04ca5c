// Stand-in for the debugger library's engine: the board's deployment area is the folder
// "deployment" in the board's folder, one <name>.pe per deployed image.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GHIElectronics.TinyCLR.Debugger.WireProtocol;

namespace GHIElectronics.TinyCLR.Debugger
{
    public class Engine
    {
        private readonly string _boardDir;

        internal Engine(string boardDir) => _boardDir = boardDir;

        private string DeploymentDir => Path.Combine(_boardDir, "deployment");

        private string[] Deployed() =>
            Directory.Exists(DeploymentDir) ? Directory.GetFiles(DeploymentDir, "*.pe").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];

        /// <summary>
        /// Refuses, writing nothing, an image whose length isn't a multiple of 4, or images larger
        /// together than the board's optional file "capacity".
        /// </summary>
        public bool Deployment_Execute(List<KeyValuePair<string, byte[]>> assemblies, bool rebootAfterDeploy, Action<string> progress)
        {
            string capacityFile = Path.Combine(_boardDir, "capacity");
            long capacity = File.Exists(capacityFile) ? long.Parse(File.ReadAllText(capacityFile).Trim()) : long.MaxValue;
            if (assemblies.Any(a => a.Value.Length % 4 != 0) || assemblies.Sum(a => (long)a.Value.Length) > capacity)
                return false;

            if (Directory.Exists(DeploymentDir))
                Directory.Delete(DeploymentDir, true);
            Directory.CreateDirectory(DeploymentDir);
            foreach (var a in assemblies)
            {
                File.WriteAllBytes(Path.Combine(DeploymentDir, a.Key + ".pe"), a.Value);
                progress?.Invoke($"Deployed {a.Key} ({a.Value.Length} bytes)");
            }

            // Only reports the reboot through progress and leaves the board folder as it is,
            // whereas the library restarts the connected device when rebootAfterDeploy is true.
            if (rebootAfterDeploy)
                progress?.Invoke("Rebooting board");
            return true;
        }

        public Commands.Debugging_Resolve_Assembly.Reply ResolveAssembly(uint idx)
        {
            string[] files = Deployed();
            if (idx < 1 || idx > files.Length)
                return null;
            return new Commands.Debugging_Resolve_Assembly.Reply { m_szName = Path.GetFileNameWithoutExtension(files[idx - 1]) };
        }

        /// <summary>
        /// Answers only the assemblies query, ignoring flags and payload, and gives null for any
        /// other command; the library sends every command to the board.
        /// </summary>
        private IncomingMessage SyncMessage(uint command, uint flags, object payload)
        {
            if (command != Commands.c_Debugging_TypeSys_Assemblies)
                return null;
            var reply = new Commands.Debugging_TypeSys_Assemblies.Reply
            {
                m_data = Enumerable.Range(1, Deployed().Length).Select(i => (uint)i).ToArray()
            };
            return new IncomingMessage(reply);
        }
    }
}

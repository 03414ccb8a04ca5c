/*
 * Gets the board's assemblies another way: it sends a raw Debugging_TypeSys_Assemblies request
 * through Engine's non-public SyncMessage by reflection, reads the returned assembly indexes from
 * the reply's Payload, and resolves each index with ResolveAssembly. If any step comes up empty,
 * the result is null: the method is not found, the invoke throws, the reply is null, or the
 * payload is missing, of another type or empty.
 */
using System;
using System.Reflection;
using GHIElectronics.TinyCLR.Debugger;
using GHIElectronics.TinyCLR.Debugger.WireProtocol;
using static GHIElectronics.TinyCLR.Debugger.WireProtocol.Commands;

namespace GHIElectronics.TinyCLR.DebugServer
{
    /// <summary>
    /// Fallback for when the engine returns no assemblies: sends Debugging_TypeSys_Assemblies
    /// through the non-public Engine.SyncMessage and resolves each returned assembly index.
    /// </summary>
    internal static class EngineAssemblyProbe
    {
        /// <summary>
        /// Lazy does the reflection lookup once. The overload must match (uint, uint, object)
        /// exactly, and GetMethod returns null when nothing matches.
        /// </summary>
        private static readonly Lazy<MethodInfo> s_syncMessage3 = new(() =>
            typeof(Engine).GetMethod(
                "SyncMessage",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(uint), typeof(uint), typeof(object) },
                null));

        public static Debugging_Resolve_Assembly[] TryResolveAllAssembliesWhenEngineReturnsEmpty(Engine engine)
        {
            var sync = s_syncMessage3.Value;
            if (sync is null)
                return null;

            var probe = new Debugging_TypeSys_Assemblies();
            object reply;
            try
            {
                // The arguments are the command code, a zero second uint, and the empty request
                // object.
                reply = sync.Invoke(
                    engine,
                    new object[] { c_Debugging_TypeSys_Assemblies, 0u, probe });
            }
            catch
            {
                return null;
            }

            if (reply is null)
                return null;

            // The Payload property is found by name on the reply's runtime type. If it is missing,
            // the ?. yields null and the type check below fails.
            var payload = reply.GetType().GetProperty("Payload")?.GetValue(reply);
            if (!(payload is Debugging_TypeSys_Assemblies.Reply assembliesReply) || assembliesReply.m_data is null || assembliesReply.m_data.Length == 0)
                return null;

            // There is one row per returned index, kept in reply order.
            var rows = new Debugging_Resolve_Assembly[assembliesReply.m_data.Length];
            for (var i = 0; i < assembliesReply.m_data.Length; i++)
            {
                var assemblyIdx = assembliesReply.m_data[i];
                // This code does not catch exceptions from ResolveAssembly, so one thrown for any
                // index reaches the caller.
                rows[i] = new Debugging_Resolve_Assembly
                {
                    m_idx = assemblyIdx,
                    m_reply = engine.ResolveAssembly(assemblyIdx),
                };
            }

            return rows;
        }
    }
}

// Stand-in for the debugger library's wire protocol: only the commands and replies that the
// debug server uses.
namespace GHIElectronics.TinyCLR.Debugger.WireProtocol
{
    public class IncomingMessage
    {
        public IncomingMessage(object payload) => Payload = payload;

        public object Payload { get; }
    }

    public static class Commands
    {
        public const uint c_Debugging_TypeSys_Assemblies = 0x00020040;

        public class Debugging_TypeSys_Assemblies
        {
            public class Reply
            {
                public uint[] m_data;
            }
        }

        public class Debugging_Resolve_Assembly
        {
            public uint m_idx;
            public Reply m_reply;

            public class Reply
            {
                public string m_szName;
            }
        }
    }
}

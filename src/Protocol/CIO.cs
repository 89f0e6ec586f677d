using System;

namespace Protocol
{
    //==============================================================================
    // The link to one module: where it is reached over Modbus TCP, and what it is
    //
    public class CIO
    {
        /// <summary>
        /// Never null, so callers set module fields directly.
        /// </summary>
        public CModule module = new CModule();
        public string host = "127.0.0.1";
        public int port = 502;
        public byte address = 1;     // unit id of the module
        /// <summary>
        /// Each exchange opens a new connection, so a host that does not answer costs up to this
        /// much on every call.
        /// </summary>
        public int timeout = 1000;   // ms, to connect and for each answer
    }

    public class CModule
    {
        public string ID = string.Empty;
        /// <summary>
        /// Count of discrete inputs read; ReadDI packs them into a uint, so only up to 32 fit.
        /// </summary>
        public int diCh = 0;
        public int doCh = 0;
        public bool hasDIActive = false;
    }

    //==============================================================================
    // One command to the module (cmdType 1 for a write)
    //
    public class CmdDebug
    {
        public string name;
        public int cmdType = 0;

        public CmdDebug(string cmdName)
        {
            name = cmdName;
        }
    }

    //==============================================================================
    // Messages for the host (message, source)
    //
    public static class EventCenter
    {
        public static event Action<string, string> Raised;

        public static void Raise(string message, string source)
        {
            // Copied to a local, so an unsubscribe between the null check and the call cannot
            // leave it null.
            Action<string, string> handler = Raised;
            if (handler != null)
                handler(message, source);
        }
    }
}

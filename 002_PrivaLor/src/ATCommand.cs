using System.Collections.Generic;

namespace PrivaLor
{
    /// <summary>
    /// One AT command on its way through the MBIM device service: the text sent, the request id
    /// the service gave it, and the reply lines once they arrive (null until then).
    /// </summary>
    public class ATCommand
    {
        public string cmd;
        public uint reqId;
        public List<string> response;
    }
}

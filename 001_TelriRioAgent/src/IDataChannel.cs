using System;

namespace TelriRio.Agent
{
    public interface IDataChannel
    {
        /// <summary>
        /// Callers can watch BufferedAmount to pace their sends.
        /// </summary>
        bool Send(byte[] data);

        // Bytes queued but not yet sent.
        long BufferedAmount { get; }
        bool IsOpen { get; }

        event Action<byte[]>? Message;
        event Action? Closed;
    }
}

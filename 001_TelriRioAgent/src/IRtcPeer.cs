using System;

namespace TelriRio.Agent
{
    // Abstracts the WebRTC stack behind a small interface.
    public interface IRtcPeer : IDisposable
    {
        /// <summary>
        /// The SDP text and its type together are what the remote side passes to
        /// SetRemoteDescription.
        /// </summary>
        event Action<string /*sdp*/, string /*type*/>? LocalDescription;
        // Trickle ICE: each local candidate as it's gathered.
        event Action<string /*candidate*/, string /*sdpMid*/>? LocalCandidate;
        event Action<IRtcChannel>? DataChannel;

        void SetRemoteDescription(string sdp, string type);
        /// <summary>
        /// mid ties the candidate to its media section, as sdpMid does in LocalCandidate.
        /// </summary>
        void AddRemoteCandidate(string candidate, string mid);
    }

    public interface IRtcChannel : IDataChannel
    {
        string Label { get; }
        event Action? Opened;
    }
}

using System.Net;

namespace FileSyncClient.Services.Fsu;

/// <summary>
/// The UDP endpoint a transfer rides — abstracted so the socket can be swapped out.
/// </summary>
public interface IFsuPort : IDisposable
{
    /// <summary>Send a datagram to the remote.</summary>
    void Send(byte[] buffer, int length);
    /// <summary>A datagram arrived: (bytes, length, sender endpoint).</summary>
    event Action<byte[], int, EndPoint>? Received;
    /// <summary>Remember <paramref name="from"/> as the current remote, so plain Send() reaches it without repeating the endpoint.</summary>
    void Learned(EndPoint from);
}

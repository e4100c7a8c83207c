/*
 * Runs two FsuConnection ends, PC and phone, over a pair of MemoryPort objects wired to each
 * other, with mirrored keys from FsuWire.DeriveKeys. Once the PC side reports Opened, it sends a
 * 100 000-byte message. One of its data datagrams is altered in transit, yet the phone must still
 * raise Message with the exact bytes, and both ends must stay open.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using FileSyncClient.Services.Fsu;
using Xunit;

namespace FileSyncClient.Tests;

public class FsuTests
{
    // One end of an in-memory datagram link. Delivery runs on its own thread, in order, as a
    // socket's receive thread would; Tamper may alter a datagram on its way.
    sealed class MemoryPort : IFsuPort
    {
        public MemoryPort? Peer;
        public Func<byte[], byte[]>? Tamper;
        readonly BlockingCollection<byte[]> _queue = new();
        public event Action<byte[], int, EndPoint>? Received;

        public MemoryPort()
        {
            // One consumer thread per port delivers datagrams one at a time in the order they were
            // queued; the loop ends when Dispose completes the queue.
            new Thread(() =>
            {
                foreach (var d in _queue.GetConsumingEnumerable())
                    Received?.Invoke(d, d.Length, new IPEndPoint(IPAddress.Loopback, 1));
            }) { IsBackground = true }.Start();
        }

        public void Send(byte[] buffer, int length)
        {
            // A copy, so the sender may reuse its buffer and Tamper never alters the sender's own
            // bytes.
            var copy = buffer[..length];
            if (Tamper != null) copy = Tamper(copy);
            Peer!._queue.Add(copy);
        }

        public void Learned(EndPoint from) { }
        public void Dispose() => _queue.CompleteAdding();
    }

    [Fact]
    public async Task LargeMessageArrivesWholeAndTamperedDatagramIsDropped()
    {
        var a = new MemoryPort();
        var b = new MemoryPort();
        a.Peer = b; b.Peer = a;
        int tampered = 0;
        // The first full data datagram from the PC side has one ciphertext byte flipped.
        a.Tamper = d =>
        {
            // Interlocked.Exchange lets exactly one datagram be altered even if sends come from
            // several threads; short datagrams pass untouched.
            if (d[0] != FsuWire.TypeData || d.Length < 1000 || Interlocked.Exchange(ref tampered, 1) == 1) return d;
            d[100] ^= 0x40;
            return d;
        };

        var (phoneKey, pcKey) = FsuWire.DeriveKeys(RandomNumberGenerator.GetBytes(32), [1, 2, 3]);
        using var pc = new FsuConnection(a, pcKey, phoneKey, false);
        using var phone = new FsuConnection(b, phoneKey, pcKey, true);
        // Continuations run asynchronously so the awaiting test does not resume on a port's
        // delivery thread.
        var got = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        phone.Message += m => got.TrySetResult(m);
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        pc.Opened += () => opened.TrySetResult();
        pc.Start();
        phone.Start();
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(5));

        var message = RandomNumberGenerator.GetBytes(100_000);
        Assert.True(pc.Send(message));
        var received = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, tampered);
        Assert.Equal(message, received);
        Assert.True(pc.IsOpen && phone.IsOpen);
    }
}

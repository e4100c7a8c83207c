using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace FileSyncClient.Services.Fsu;

/// <summary>One connected UDP socket looked after by the engine. <see cref="Received"/> is
/// raised on the receive thread; <see cref="Send"/> goes to the current remote.</summary>
public sealed class FsuUdpPort : IFsuPort, IDisposable
{
    private readonly Socket _socket;
    /// <summary>
    /// Volatile because Learned may run on the receive thread while Send runs elsewhere.
    /// </summary>
    private volatile EndPoint _remote;
    private readonly Thread _thread;
    private volatile bool _stop;

    public event Action<byte[], int, EndPoint>? Received;

    public FsuUdpPort(Socket socket, EndPoint remote)
    {
        _socket = socket;
        _remote = remote;
        // The default buffers would drop bursts of acknowledgements while a window of
        // data is still arriving.
        socket.ReceiveBufferSize = 4 * 1024 * 1024;
        socket.SendBufferSize = 1024 * 1024;
        _thread = new Thread(Loop) { IsBackground = true, Name = "FSU receive" };
        _thread.Start();
    }

    private void Loop()
    {
        var buffer = new byte[2048];
        // The timeout makes the loop check _stop at least every 300 ms, even when nothing arrives.
        _socket.ReceiveTimeout = 300;
        while (!_stop)
        {
            try
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = _socket.ReceiveFrom(buffer, ref from);
                // The same buffer is reused for every datagram, so a handler must copy what it
                // needs before returning.
                Received?.Invoke(buffer, n, from);
            }
            catch (SocketException) { /* timeouts and ICMP noise are normal here */ }
            catch (ObjectDisposedException) { break; }
        }
    }

    public void Send(byte[] buffer, int length) =>
        _socket.SendTo(buffer, 0, length, SocketFlags.None, _remote);

    /// <summary>From now on, sends go to the address the other side was last heard from.</summary>
    public void Learned(EndPoint from) => _remote = from;

    public void Dispose()
    {
        // Disposing the socket makes a pending ReceiveFrom throw ObjectDisposedException, which
        // ends the loop.
        _stop = true;
        try { _socket.Dispose(); } catch { /* gone already */ }
    }
}

/// <summary>
/// Learns this host's public address and port by asking a public STUN server from the same
/// UDP socket the transfer will run on - the punched hole only exists for that socket.
/// A bare RFC 5389 Binding Request, nothing more.
/// </summary>
public static class FsuStun
{
    public static async Task<IPEndPoint?> QueryAsync(Socket socket,
        string host = "stun.l.google.com", int port = 19302)
    {
        try
        {
            IPAddress[] resolved = await Dns.GetHostAddressesAsync(host);
            // Only an IPv4 server is used. If the name resolves to IPv6 alone, there is no
            // reflexive address.
            IPAddress? server = resolved.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            if (server is null) return null;

            // A Binding Request is a 20-byte header with no attributes. The first two bytes are
            // the message type, the next two the length (zero), then the cookie and a 12-byte
            // transaction id.
            byte[] request = new byte[20];
            request[1] = 0x01;                 // Binding Request
            request[4] = 0x21; request[5] = 0x12; request[6] = 0xA4; request[7] = 0x42; // magic cookie
            RandomNumberGenerator.Fill(request.AsSpan(8, 12)); // transaction id

            byte[] buffer = new byte[512];
            socket.ReceiveTimeout = 700;
            // Up to four tries of 700 ms each, so the wait is bounded at about 2.8 seconds before
            // giving up with null.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                socket.SendTo(request, new IPEndPoint(server, port));
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = await Task.Run(() => socket.ReceiveFrom(buffer, ref from));
                    // The transaction id is passed along so that only the reply to this request
                    // yields an address.
                    IPEndPoint? mapped = NetBench.ParseStun(buffer.AsSpan(0, n), request.AsSpan(8, 12));
                    if (mapped is not null) return mapped;
                }
                catch (SocketException) { /* retry */ }
            }
        }
        catch (Exception) { /* no answer means no reflexive address, and that is fine */ }
        return null;
    }
}

public static class FsuKeys
{
    /// <summary>One key pair per transfer, on the NIST P-256 curve.</summary>
    public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static byte[] PublicBytes(ECDiffieHellman key)
    {
        ECParameters p = key.ExportParameters(false);
        // Uncompressed SEC1 point: 0x04, then X and Y as 32 bytes each, 65 bytes in all.
        byte[] point = new byte[65];
        point[0] = 0x04;
        Pad(p.Q.X!, point.AsSpan(1, 32));
        Pad(p.Q.Y!, point.AsSpan(33, 32));
        return point;
    }

    private static void Pad(byte[] value, Span<byte> into)
    {
        // A coordinate can lose a leading zero, which is the wrong key.
        into.Clear();
        value.AsSpan(Math.Max(0, value.Length - 32)).CopyTo(into[(32 - Math.Min(32, value.Length))..]);
    }

    /// <summary>Raw shared secret with the other side's uncompressed public point.</summary>
    public static byte[] Agree(ECDiffieHellman own, byte[] theirPublic)
    {
        // Anything but a 65-byte uncompressed point is refused before it reaches the curve code.
        if (theirPublic.Length != 65 || theirPublic[0] != 0x04)
            throw new CryptographicException("Not a public key.");
        using var theirs = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = theirPublic[1..33],
                Y = theirPublic[33..65],
            },
        });
        return own.DeriveRawSecretAgreement(theirs.PublicKey);
    }

    /// <summary>
    /// Two keys out of the secret, bound to both public keys, the phone's first.
    /// </summary>
    public static (byte[] PhoneKey, byte[] PcKey) Derive(byte[] secret, byte[] phonePublic, byte[] pcPublic) =>
        FsuWire.DeriveKeys(secret, phonePublic.Concat(pcPublic).ToArray());
}

public static class FsuWire
{
    public const int DatagramSize = 1200;
    public const int HeaderSize = 5;
    public const int TagSize = 16;
    public const int MaxPlain = DatagramSize - HeaderSize - TagSize;

    public const byte TypePunch = 1;
    public const byte TypeData = 2;
    public const byte TypeClose = 3;

    // Frame types carried inside a datagram.
    public const byte FrameStream = 1;
    public const byte FrameAck = 2;
    public const byte FrameWindow = 3;
    public const byte FramePing = 4;
    public const byte FrameClose = 5;

    /// <summary>
    /// Both keys out of one secret, in one HKDF derivation: the first half is the phone's key,
    /// the second the PC's.
    /// </summary>
    public static (byte[] PhoneKey, byte[] PcKey) DeriveKeys(byte[] sharedSecret, byte[] context)
    {
        // The salt is a hash of both public keys. Both ends must pass the same context and label,
        // or the keys differ.
        byte[] material = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 64,
            SHA256.HashData(context), "FileSync FSU v1 keys"u8.ToArray());
        return (material[..32], material[32..]);
    }

    /// <summary>The nonce is the direction byte, then the packet number at offset four, zeros
    /// elsewhere. The number only ever increases per key, so a nonce is never reused.</summary>
    private static void Nonce(Span<byte> nonce, byte direction, uint packetNumber)
    {
        nonce.Clear();
        nonce[0] = direction;
        // Bytes 4 to 7 carry the number; bytes 1 to 3 and 8 to 11 stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(nonce[4..], packetNumber);
    }

    public static int Seal(ChaCha20Poly1305 aead, byte direction, byte type, uint packetNumber,
        ReadOnlySpan<byte> plain, Span<byte> datagram)
    {
        datagram[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(datagram[1..], packetNumber);
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, direction, packetNumber);
        // The datagram must hold header, plaintext and tag. At the largest plaintext, 1179 bytes,
        // that is 5 + 1179 + 16 = 1200.
        Span<byte> tag = datagram.Slice(HeaderSize + plain.Length, TagSize);
        // The 5-byte header is associated data, so the type and packet number travel in clear but
        // are authenticated.
        aead.Encrypt(nonce, plain, datagram.Slice(HeaderSize, plain.Length), tag, datagram[..HeaderSize]);
        return HeaderSize + plain.Length + TagSize;
    }

    /// <summary>The reverse of <see cref="Seal"/>: reads the clear header, then decrypts and
    /// authenticates the rest into <paramref name="plain"/>. False for anything that does not open.</summary>
    public static bool Open(ChaCha20Poly1305 aead, byte direction, ReadOnlySpan<byte> datagram,
        out byte type, out uint packetNumber, Span<byte> plain, out int plainLength)
    {
        type = 0; packetNumber = 0; plainLength = 0;
        if (datagram.Length < HeaderSize + TagSize) return false;
        int length = datagram.Length - HeaderSize - TagSize;
        if (length > plain.Length) return false;
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, direction, BinaryPrimitives.ReadUInt32BigEndian(datagram[1..]));
        try
        {
            aead.Decrypt(nonce, datagram.Slice(HeaderSize, length), datagram.Slice(HeaderSize + length, TagSize),
                plain[..length], datagram[..HeaderSize]);
        }
        catch (CryptographicException) { return false; }
        type = datagram[0];
        packetNumber = BinaryPrimitives.ReadUInt32BigEndian(datagram[1..]);
        plainLength = length;
        return true;
    }
}

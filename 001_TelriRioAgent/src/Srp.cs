using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace TelriRio.Agent
{
    // SRP-6a in plain number theory (BigInteger gives us mod-pow without pulling
    // in anything else). N = 2048-bit prime from RFC 5054.
    public static class Srp
    {
        const string NHex =
            "AC6BDB41324A9A9BF166DE5E1389582FAF72B6651987EE07FC3192943DB56050" +
            "A37329CBB4A099ED8193E0757767A13DD52312AB4B03310DCD7F48A9DA04FD50" +
            "E8083969EDB767B0CF6095179A163AB3661A05FBD5FAAAE82918A9962F0B93B8" +
            "55F97993EC975EEAA80D740ADBF4FF747359D041D5C33EA71D281E446B14773B" +
            "CA97B43A23FB801676BD207A436C6481F1D2B9078717461A5B9D32E688F87748" +
            "544523B524B0D57D5EA77A2775D2ECFA032CFBDBF52FB3786160279004E57AE6" +
            "AF874E7303CE53299CCC041C7BC308D82A5698F3A8D0C38271AE35F8E9DBFBB6" +
            "94B5C803D89F7AE435DE236D525F54759B65E372FCD68EF20FA7111F9E4AFF73";

        /// <summary>
        /// The leading "0" keeps the value positive, because HexNumber parsing reads a first digit
        /// of 8 or higher as a sign bit.
        /// </summary>
        public static readonly BigInteger N =
            BigInteger.Parse("0" + NHex, NumberStyles.HexNumber);

        static readonly BigInteger G = 2;
        public const int Len = 256;               // bytes = 2048 bits
        public const int Iterations = 120_000;    // PBKDF2 rounds for the PIN

        public static byte[] Pad(BigInteger x)
        {
            // Values are unsigned big-endian and left-padded with zeros to 256 bytes, so both
            // sides hash the same bytes. For example, a value that serializes to 255 bytes gets
            // one zero byte in front.
            var b = x.ToByteArray(isUnsigned: true, isBigEndian: true);
            if (b.Length == Len) return b;
            var o = new byte[Len];
            Buffer.BlockCopy(b, 0, o, Len - b.Length, b.Length);
            return o;
        }

        public static BigInteger FromBytes(byte[] b) => new(b, isUnsigned: true, isBigEndian: true);

        public static byte[] Hash(params byte[][] parts)
        {
            using var h = SHA256.Create();
            // Parts are fed back to back with no length prefix, so the fixed-width padded values
            // keep field boundaries fixed.
            foreach (var p in parts) h.TransformBlock(p, 0, p.Length, null, 0);
            h.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return h.Hash!;
        }

        /// <summary>
        /// The SRP-6a multiplier k = H(N | g), padded, is computed once for all sessions.
        /// </summary>
        static readonly BigInteger K = FromBytes(Hash(Pad(N), Pad(G)));

        /// <summary>
        /// x is 32 bytes of PBKDF2-SHA256 over the UTF-8 PIN. Verifier and Proof must use the same
        /// salt and iteration count, or the keys differ.
        /// </summary>
        static BigInteger X(string pin, byte[] salt, int iterations) =>
            FromBytes(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin),
                salt, iterations, HashAlgorithmName.SHA256, 32));

        // v = g^x — what the host stores.
        public static byte[] Verifier(string pin, byte[] salt, int iterations) =>
            Pad(BigInteger.ModPow(G, X(pin, salt, iterations), N));

        // Keeps only the hex digits, lowercased, so fingerprints in any notation
        // compare as plain strings.
        public static string NormalizeFingerprint(string fp) =>
            new string(fp.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();

        /// <summary>
        /// Controller fingerprint first, then host, joined by "|". For example, "AB:CD" and "ef01"
        /// give "abcd|ef01". Both sides must pass them in this order.
        /// </summary>
        static byte[] Binding(string fpC, string fpH) =>
            Encoding.ASCII.GetBytes(NormalizeFingerprint(fpC) + "|" + NormalizeFingerprint(fpH));

        // Host side. Holds the verifier, never the PIN.
        public sealed class Server
        {
            readonly BigInteger _v, _b, _bPub;
            readonly byte[] _binding;
            byte[] _k = null!, _m1 = null!, _a = null!;

            public byte[] B => Pad(_bPub);

            public Server(byte[] verifier, string fpController, string fpHost)
            {
                _v = FromBytes(verifier);
                _binding = Binding(fpController, fpHost);
                // The secret exponent b is 256 random bits.
                _b = FromBytes(RandomNumberGenerator.GetBytes(32));
                // B = k·v + g^b  (mod N) — the v term is what binds the PIN.
                _bPub = (K * _v + BigInteger.ModPow(G, _b, N)) % N;
            }

            public bool SetA(byte[] aPad)
            {
                var a = FromBytes(aPad);
                // If A ≡ 0 mod N, then S = 0 whatever the PIN is, so such an A is refused.
                if (aPad.Length == 0 || aPad.Length > Len || a % N == 0) return false;
                var u = FromBytes(Hash(Pad(a), Pad(_bPub)));
                // With u = 0, v drops out of S and the PIN no longer matters.
                if (u == 0) return false;
                // S = (A·v^u)^b mod N.
                var s = BigInteger.ModPow(a * BigInteger.ModPow(_v, u, N) % N, _b, N);
                _k = Hash(Pad(s));
                _a = Pad(a);
                // M1 covers A, B, the session key and the fingerprint binding, so a proof made
                // under other fingerprints fails.
                _m1 = Hash(Encoding.ASCII.GetBytes("welvalio-rd-m1"), _a, Pad(_bPub), _k, _binding);
                return true;
            }

            // Returns M2 if the client proved knowledge of the PIN, null otherwise.
            public byte[]? Verify(byte[] m1)
            {
                // Verify returns null until SetA has succeeded.
                if (_m1 == null || _k == null || _a == null) return null;
                // The comparison runs in constant time, so its duration does not reveal how many
                // bytes matched.
                if (!CryptographicOperations.FixedTimeEquals(_m1, m1)) return null;
                return Hash(Encoding.ASCII.GetBytes("welvalio-rd-m2"), _a, _m1, _k, _binding);
            }
        }

        // Anyone holding a PIN runs this. On mismatch both sides derive
        // different K, so no separate "wrong PIN" signal is needed.
        public sealed class Client
        {
            readonly BigInteger _a, _aPub;
            readonly byte[] _binding;
            byte[] _k = null!, _m1 = null!;

            public byte[] A => Pad(_aPub);

            public Client(string fpController, string fpHost)
            {
                _binding = Binding(fpController, fpHost);
                _a = FromBytes(RandomNumberGenerator.GetBytes(32));
                _aPub = BigInteger.ModPow(G, _a, N);
            }

            // Computes M1 from the salt, iterations and the host's B. On a
            // mismatched PIN the math still goes through — it just derives the
            // wrong session key, and the disagreement surfaces at key confirm.
            public byte[]? Proof(string pin, byte[] salt, int iterations, byte[] bPad)
            {
                var b = FromBytes(bPad);
                if (bPad.Length == 0 || bPad.Length > Len || b % N == 0) return null;
                var u = FromBytes(Hash(Pad(_aPub), Pad(b)));
                if (u == 0) return null;
                var k = K;
                var x = X(pin, salt, iterations);
                // S = (B − k·g^x)^(a + u·x) mod N. C# % keeps the dividend's sign, so adding N and
                // reducing again keeps the base nonnegative.
                var s = BigInteger.ModPow(((b - k * BigInteger.ModPow(G, x, N)) % N + N) % N,
                                          _a + u * x, N);
                _k = Hash(Pad(s));
                _m1 = Hash(Encoding.ASCII.GetBytes("welvalio-rd-m1"), Pad(_aPub), Pad(b), _k, _binding);
                return _m1;
            }

            /// <summary>
            /// This is false until Proof has produced a key.
            /// </summary>
            public bool VerifyServer(byte[] m2) =>
                _k != null && _m1 != null &&
                CryptographicOperations.FixedTimeEquals(
                    Hash(Encoding.ASCII.GetBytes("welvalio-rd-m2"), Pad(_aPub), _m1, _k, _binding), m2);
        }
    }
}

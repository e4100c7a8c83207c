/*
 * Runs the PIN-based SRP exchange in memory. The server is built from a salted verifier of the
 * host PIN, the client proves its PIN against the server's B, and the server checks A and the
 * client's proof before returning its own proof. Both sides also take fingerprints, which must
 * match.
 */
using System.Security.Cryptography;
using TelriRio.Agent;
using Xunit;

namespace FileSyncClient.Tests;

public class SrpTests
{
    /// <summary>
    /// The verifier and the client proof must use the same iteration count.
    /// </summary>
    const int Iter = 10;

    /// <summary>
    /// The order is fixed: the server needs B before the client can prove, and it needs A before
    /// Verify. Verify returns M2 on success and null on failure.
    /// </summary>
    static (byte[]? M2, Srp.Client Client) Run(string hostPin, string clientPin, string fpC, string fpH, string clientFpC)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var server = new Srp.Server(Srp.Verifier(hostPin, salt, Iter), fpC, fpH);
        var client = new Srp.Client(clientFpC, fpH);
        var m1 = client.Proof(clientPin, salt, Iter, server.B);
        Assert.NotNull(m1);
        Assert.True(server.SetA(client.A));
        return (server.Verify(m1), client);
    }

    [Fact]
    public void RightPinProvesBothWaysAndWrongPinOrFingerprintIsRefused()
    {
        // Fingerprints compare in any notation.
        var (m2, client) = Run("482913", "482913", "ab:cd:01", "EF:02", "ABCD01");
        Assert.NotNull(m2);
        Assert.True(client.VerifyServer(m2));
        Assert.False(client.VerifyServer(new byte[32]));

        Assert.Null(Run("482913", "482914", "abcd01", "ef02", "abcd01").M2);
        Assert.Null(Run("482913", "482913", "abcd01", "ef02", "abcd02").M2);
    }

    [Fact]
    public void ServerRefusesAZeroOrMultipleOfNPublicValue()
    {
        var server = new Srp.Server(Srp.Verifier("1", [1], Iter), "", "");
        // SetA refuses an all-zero A, and N itself, which is 0 mod N; Verify then has no A to work
        // from and returns null.
        Assert.False(server.SetA(new byte[Srp.Len]));
        Assert.False(server.SetA(Srp.Pad(Srp.N)));
        Assert.Null(server.Verify(new byte[32]));
    }
}

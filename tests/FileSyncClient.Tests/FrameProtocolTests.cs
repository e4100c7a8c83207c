using TelriRio.Agent;
using Xunit;

namespace FileSyncClient.Tests;

public class FrameProtocolTests
{
    [Fact]
    public void SplitCutsAPictureIntoChunksWithHeaders()
    {
        var frame = new EncodedFrame(new byte[40_000], true, 0, 0);
        var parts = FrameProtocol.Split(frame, 7, 1234);
        Assert.Equal(new[] { 15_374, 15_374, 9_294 }, parts.Select(p => p.Length));
        Assert.All(parts, p => Assert.Equal(FrameProtocol.TypePicture, p[0]));
        Assert.All(parts, p => Assert.Equal(FrameProtocol.FlagKey, p[1]));
    }
}

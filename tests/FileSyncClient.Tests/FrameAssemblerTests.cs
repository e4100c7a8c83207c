using TelriRio.Agent;
using Xunit;

namespace FileSyncClient.Tests;

public class FrameAssemblerTests
{
    static EncodedFrame Frame(bool key, int size, byte fill) => new(Enumerable.Repeat(fill, size).ToArray(), key, 0, 0);

    [Fact]
    public void MultiChunkPictureReassembles()
    {
        var asm = new FrameAssembler();
        var data = Enumerable.Range(0, 40_000).Select(i => (byte)i).ToArray();
        var parts = FrameProtocol.Split(new EncodedFrame(data, true, 0, 0), 5, 99);
        Assert.Null(asm.Add(parts[0]));
        Assert.Null(asm.Add(parts[1]));
        var pic = asm.Add(parts[2]);
        Assert.NotNull(pic);
        Assert.Equal((5u, true, 99u), (pic.Number, pic.Key, pic.TimeMs));
        Assert.Equal(data, pic.Data);
        Assert.Equal(1, asm.Delivered);
    }

    [Fact]
    public void LostChunkAsksForKeyAndNextKeyRestores()
    {
        var asm = new FrameAssembler();
        int needKey = 0;
        asm.NeedKey += () => needKey++;
        Assert.NotNull(asm.Add(FrameProtocol.Split(Frame(true, 100, 1), 0, 0)[0]));

        // Picture 1 loses its middle chunk.
        var lost = FrameProtocol.Split(Frame(false, 40_000, 2), 1, 0);
        Assert.Null(asm.Add(lost[0]));
        Assert.Null(asm.Add(lost[2]));
        Assert.Equal(1, needKey);

        // A whole delta after the loss is not shown and asks again.
        Assert.Null(asm.Add(FrameProtocol.Split(Frame(false, 100, 3), 2, 0)[0]));
        Assert.Equal(2, needKey);
        Assert.Equal(2u, asm.LastCompleted);

        // The next key picture, and the delta after it, are shown.
        var key = FrameProtocol.Split(Frame(true, 20_000, 4), 3, 0);
        Assert.Null(asm.Add(key[0]));
        Assert.Equal(3u, asm.Add(key[1])?.Number);
        Assert.Equal(4u, asm.Add(FrameProtocol.Split(Frame(false, 10, 5), 4, 0)[0])?.Number);

        // A whole delta skipped by number is a gap too.
        Assert.Null(asm.Add(FrameProtocol.Split(Frame(false, 10, 6), 6, 0)[0]));
        Assert.Equal((3, 3L, 1L), (needKey, asm.Delivered, asm.Skipped));
    }
}

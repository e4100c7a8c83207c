using TelriRio.Agent;
using Xunit;

namespace FileSyncClient.Tests;

public class FrameSenderTests
{
    static EncodedFrame Frame(bool key, int size = 1000) => new(new byte[size], key, 0, 0);

    [Fact]
    public void AboveHighBarDropsUntilKeyAndAsksForOne()
    {
        var asm = new FrameAssembler();
        var shown = new List<uint>();
        long backlog = 0;
        int asked = 0;
        var sender = new FrameSender(m => { if (asm.Add(m) is { } p) shown.Add(p.Number); return true; },
                                     () => backlog, () => asked++);
        Assert.True(sender.Offer(Frame(true)));          // 0

        backlog = 2 << 20;
        Assert.False(sender.Offer(Frame(false)));        // 1: over the high bar
        Assert.False(sender.Offer(Frame(false)));        // 2: still waiting, asks again
        Assert.False(sender.Offer(Frame(true)));         // 3: key, but backlog over the low bar; no ask
        Assert.Equal(2, asked);

        backlog = 0;
        Assert.False(sender.Offer(Frame(false)));        // 4: a delta never ends the wait
        Assert.True(sender.Offer(Frame(true)));          // 5
        Assert.True(sender.Offer(Frame(false)));         // 6
        Assert.Equal((3, 4L, 3L), (asked, sender.Dropped, sender.Sent));
        Assert.Equal(new uint[] { 0, 5, 6 }, shown);
    }

    [Fact]
    public void AcksAreCumulativeAndThenCountAsBacklog()
    {
        var sender = new FrameSender(_ => true, () => 0, () => { });
        sender.OnAck(uint.MaxValue);                     // the viewer acks, so what is sent is counted
        for (int i = 0; i < 3; i++) sender.Offer(Frame(i == 0, 1000 * (i + 1)));
        int size(int n) => n + FrameProtocol.HeaderSize;
        Assert.Equal(size(1000) + size(2000) + size(3000), sender.InFlight);

        sender.OnAck(1);
        Assert.Equal(size(3000), sender.InFlight);
        sender.OnAck(0);                                 // an older ack changes nothing
        Assert.Equal(size(3000), sender.InFlight);

        // Once acks are used, unacknowledged bytes alone can trip the high bar.
        sender.HighWater = 1;
        Assert.False(sender.Offer(Frame(false)));
        sender.OnAck(3);
        Assert.Equal(0, sender.InFlight);
    }
}

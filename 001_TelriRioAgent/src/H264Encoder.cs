using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace TelriRio.Agent;

/// <summary>
/// An H.264 encoder, tried hardware first and falling back to anything else the machine offers
/// (Quick Sync, NVENC and AMD are hardware; Microsoft's own is software and always present).
///
/// Some encoders, Quick Sync among them, are asynchronous: work is fed in when the device asks
/// for it, and finished samples come out when the device is ready, which can be several pushes
/// later. So: if an encoder is asynchronous it is unlocked and run on its events, the output
/// arriving when the device says it is ready; an encoder that wants its output asked for is run
/// the old way.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    /// <summary>
    /// Set once, by the one candidate that gets through the constructor; every later call goes
    /// through this transform.
    /// </summary>
    readonly IMFTransform _mft;
    readonly IMFMediaEventGenerator? _events;
    readonly ICodecApi? _codec;
    bool _providesSamples;
    int _outputSize;
    readonly int _fps;

    /// <summary>
    /// Counts raised by device events and lowered as each request is served, so requests that
    /// arrive ahead of the work they ask for are not lost.
    /// </summary>
    int _needInput, _haveOutput;     // how many requests the encoder has outstanding
    long _frameNumber;

    public bool Hardware { get; private set; }
    public string Name { get; private set; } = "";
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Starts true, so the first frame sent is always a keyframe. Volatile because a request can
    /// come from another thread than the one encoding.
    /// </summary>
    volatile bool _forceKey = true;
    /// <summary>
    /// Send times in input order. Outputs are paired with them first in, first out, to give each
    /// encoded frame its latency in milliseconds.
    /// </summary>
    readonly Queue<DateTime> _inputTimes = new();

    /// <summary>
    /// Process-wide, so Media Foundation is started once however many encoders are built.
    /// </summary>
    public static bool Started;

    // MF_E_TRANSFORM_STREAM_CHANGE and MF_E_TRANSFORM_NEED_MORE_INPUT.
    const int TransformStreamChange = unchecked((int)0xC00D6D61);
    const int TransformNeedMoreInput = unchecked((int)0xC00D6D72);

    // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES.
    const int SampleProvidingFlags = 0x300;

    public H264Encoder(int width, int height, int fps, int bitrateKbps,
                       bool preferHardware = true, int gopSeconds = 4)
    {
        Startup();
        Width = width; Height = height; _fps = fps;

        Exception? last = null;
        // Hardware is tried before software. When a hardware encoder has been abandoned recently,
        // only software is tried.
        var tiers = preferHardware && !HardwareBroken ? new[] { true, false } : new[] { false };
        foreach (var hardware in tiers)
        {
            foreach (var activator in Enumerate(hardware))
            {
                try
                {
                    // Probing the encoder as an activator (friendly name and so on) then
                    // activating it again left the real encoder asleep on this machine; read
                    // the name first, take the one instance that does the work, then release.
                    var name = SafeName(activator);
                    // The activator is released as soon as the transform exists, so only one live
                    // instance stays bound to the device.
                    var mft = activator.ActivateObject<IMFTransform>();
                    activator.Dispose();

                    var async = false;
                    var att = mft.Attributes;
                    // Asynchronous transforms refuse work until they are unlocked. Only these are
                    // driven through events; the rest are driven by asking for output.
                    if (att is not null && att.GetUInt32(TransformAttributeKeys.TransformAsync, out var awaited).Success && awaited == 1)
                    {
                        att.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                        async = true;
                    }

                    Configure(mft, width, height, fps, bitrateKbps, gopSeconds, out var codec);
                    var info = mft.GetOutputStreamInfo(0);

                    _mft = mft; _codec = codec; Name = name; Hardware = hardware;
                    // When either flag is set, the encoder may supply its own output samples
                    // rather than filling ours.
                    _providesSamples = (info.Flags & SampleProvidingFlags) != 0;
                    // Never smaller than one byte per pixel, even if the encoder reports a smaller
                    // size. For example, 1920x1080 gives at least 2,073,600 bytes.
                    _outputSize = Math.Max(info.Size, width * height);
                    if (async) _events = mft.QueryInterface<IMFMediaEventGenerator>();

                    // Both messages go out after the types are set and before the first input.
                    mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
                    mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
                    return;
                }
                catch (Exception e) { last = e; }
            }
        }

        // Only the last candidate's failure is reported. Earlier ones were replaced as the loop
        // went on.
        throw new InvalidOperationException("No H.264 encoder could be started on this PC" +
            (last != null ? ": " + last.Message : "."), last);
    }

    static void Startup()
    {
        if (!Started)
        {
            MediaFactory.MFStartup(false).CheckError();
            Started = true;
        }
    }

    /// Every H.264 video encoder there is on this machine, hardware ones first.
    public static List<(string Name, bool Hardware)> Available()
    {
        Startup();
        var all = new List<(string, bool)>();
        foreach (var hardware in new[] { true, false })
            foreach (var a in Enumerate(hardware))
            {
                all.Add((SafeName(a), hardware));
                a.Dispose();
            }
        return all;
    }

    // An encoder's friendly name is a separate round trip into whichever provider supplies it, and
    // one of those may fail rather than answer if the device behind it has wedged; the name is
    // failure detail rather than a precondition, so a plain one stands in for it.
    static string SafeName(IMFActivate a)
    {
        try { return a.GetString(TransformAttributeKeys.MftFriendlyNameAttribute) ?? "H.264 encoder"; }
        catch (Exception) { return "H.264 encoder"; }
    }

    static List<IMFActivate> Enumerate(bool hardware)
    {
        // Hardware encoders, or synchronous software ones, sorted and filtered the way the system
        // prefers. The friendly name is left unread here, because that is a round trip into its
        // provider; it is read once the candidate is being taken.
        var flags = (uint)((hardware ? TransformEnumFlag.Hardware : TransformEnumFlag.Syncmft)
                           | TransformEnumFlag.SortAndFilter);

        var info = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264
        };

        // The system returns one allocated array of pointers. Each pointer is wrapped, and the
        // array itself is freed here.
        MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, null, info, out var found, out var count);
        var result = new List<IMFActivate>();
        for (int i = 0; i < count; i++)
        {
            // Entry i sits i pointer-widths into the array.
            var p = Marshal.ReadIntPtr(found, i * IntPtr.Size);
            result.Add(new IMFActivate(p));
        }
        if (found != IntPtr.Zero) Marshal.FreeCoTaskMem(found);
        return result;
    }

    static void Configure(IMFTransform mft, int w, int h, int fps, int kbps, int gopSeconds, out ICodecApi? codec)
    {
        codec = ICodecApi.From(mft);

        // Rate control and GOP go on the encoder as well as in the type; these properties travel
        // over COM as VARIANTs, and the numeric ones as 32-bit unsigned integers. 0 is CBR. No
        // B-pictures; LowLatency collapses the lookahead these encoders otherwise keep.
        codec?.Set(CodecApi.RateControlMode, 0u);
        // Bits per second: 6000 kbps becomes 6,000,000. The product is an int, so kbps has to stay
        // below 2,147,484.
        codec?.Set(CodecApi.MeanBitRate, (uint)(kbps * 1000));
        // Frames between keyframes: 30 fps with 4 seconds gives 120.
        codec?.Set(CodecApi.GopSize, (uint)(fps * gopSeconds));
        codec?.Set(CodecApi.BPictureCount, 0);
        codec?.SetBool(CodecApi.LowLatency, true);
        codec?.SetBool(CodecApi.CommonRealTime, true);
        // On the 0 (speed) ... 100 (quality) scale, leaning somewhat toward quality.
        codec?.Set(CodecApi.QualityVsSpeed, 60u);

        // Output first: some encoders will not take an input type until they know what they
        // are being asked to produce, and will reject NV12 against an empty output type.
        using var output = MediaFactory.MFCreateMediaType();
        output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)(kbps * 1000));
        // Width goes in the high 32 bits and height in the low 32: 1920x1080 packs to
        // 0x00000780_00000438.
        output.Set(MediaTypeAttributeKeys.FrameSize, Pack(w, h));
        output.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
        output.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
        // 2 is MFVideoInterlace_Progressive; 77 is Main profile.
        output.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
        output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 77u);
        mft.SetOutputType(0, output, 0);

        using var input = MediaFactory.MFCreateMediaType();
        input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        input.Set(MediaTypeAttributeKeys.FrameSize, Pack(w, h));
        input.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
        input.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
        input.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
        mft.SetInputType(0, input, 0);
        codec?.Set(CodecApi.RateControlMode, 0u);
        codec?.Set(CodecApi.MeanBitRate, (uint)(kbps * 1000));
        codec?.Set(CodecApi.GopSize, (uint)(fps * gopSeconds));
    }

    /// <summary>
    /// Each half is cast through uint first, so a negative value cannot sign-extend into the other
    /// half.
    /// </summary>
    static ulong Pack(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    public void RequestKeyFrame() => _forceKey = true;

    /// Whether the next frame to encode is due a keyframe.
    public bool KeyRequested => _forceKey;
    public void SetBitrate(int kbps) => _codec?.Set(CodecApi.MeanBitRate, (uint)(kbps * 1000));

    /// Encodes one frame, returning every frame that has come out as a consequence. An encoder
    /// that works with events hands over whatever it has finished by the time this returns; a
    /// synchronous one may return nothing and have it next time.
    public List<EncodedFrame> Encode(byte[] nv12)
    {
        var done = new List<EncodedFrame>();

        if (_forceKey)
        {
            // A request is used up once it is applied. If the encoder ignores the property, no
            // keyframe is forced, but the flag still clears.
            _codec?.Set(CodecApi.ForceKeyFrame, 1);
            _forceKey = false;
        }

        // In 100 ns units. Multiplying before dividing keeps rounding from adding up: frame 30 at
        // 30 fps lands exactly on 10,000,000.
        long stamp = _frameNumber * 10_000_000 / _fps;
        _frameNumber++;

        using var buffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length);
        buffer.Lock(out var ptr, out _, out _);
        Marshal.Copy(nv12, 0, ptr, nv12.Length);
        buffer.Unlock();
        // The encoder reads only up to the current length, which a new buffer starts without.
        buffer.CurrentLength = nv12.Length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = stamp;
        // Integer division: at 30 fps each frame lasts 333,333 units.
        sample.SampleDuration = 10_000_000 / _fps;

        // Taken before waiting on the device, so the latency includes time spent waiting to be
        // asked for input.
        var sentAt = DateTime.UtcNow;
        if (_events is not null)
        {
            // Wait for the device to ask for input, taking any output it offers meanwhile.
            Pump(done, wantInput: true);
        }

        _mft.ProcessInput(0, sample, 0);
        _inputTimes.Enqueue(sentAt);

        if (_events is not null)
        {
            // One outstanding request is used by this input.
            _needInput--;
            // With no wait given the deadline is already past, so this handles only events that
            // are queued now and returns.
            Pump(done, wantInput: false);
        }
        else
        {
            Drain(done);
        }

        return done;
    }

    /// Handles device events until the wanted thing happens: an input request when asking for
    /// one, output when outputting. Input events may run some way ahead of the output consuming
    /// them, which is what lets an encoder with its own pipeline stay full without deadlocking.
    void Pump(List<EncodedFrame> done, bool wantInput, int waitOutputMs = 0)
    {
        // Waiting for an input request gives up after a second. Input is then pushed regardless of
        // whether one came.
        var deadline = DateTime.UtcNow.AddMilliseconds(wantInput ? 1000 : waitOutputMs);
        while (true)
        {
            IMFMediaEvent? evt = null;
            // 1 is MF_EVENT_FLAG_NO_WAIT.
            try { evt = _events!.GetEvent(1); } catch (Exception) { }
            if (evt is not null)
            {
                var type = evt.EventType;
                evt.Dispose();
                // Event types other than these two are dropped.
                if (type == MediaEventTypes.TransformNeedInput) _needInput++;
                else if (type == MediaEventTypes.TransformHaveOutput)
                {
                    _haveOutput++;
                    TakeOutput(done);
                }
                continue;
            }

            if (wantInput ? _needInput > 0 : done.Count > 0 || DateTime.UtcNow >= deadline) break;
            if (DateTime.UtcNow >= deadline) break;
            Thread.Sleep(1);
        }
    }

    void TakeOutput(List<EncodedFrame> done)
    {
        // One ProcessOutput call per have-output event received.
        while (_haveOutput > 0)
        {
            _haveOutput--;
            var frame = ProcessOutputOnce();
            if (frame is not null) done.Add(frame);
        }
    }

    void Drain(List<EncodedFrame> done)
    {
        while (true)
        {
            var frame = ProcessOutputOnce(out var needMore);
            if (frame is not null) { done.Add(frame); continue; }
            // A synchronous encoder is drained until it has nothing left to give for the input it
            // has.
            if (needMore || frame is null) break;
        }
    }

    EncodedFrame? ProcessOutputOnce() => ProcessOutputOnce(out _);

    EncodedFrame? ProcessOutputOnce(out bool needMore)
    {
        needMore = false;
        IMFSample? fromUs = null;
        var structure = new OutputDataBuffer { StreamID = 0 };
        Result hr = default;

        // At most three stream changes are renegotiated for a single output. After that, the last
        // result is handled below.
        for (int attempts = 0; attempts < 3; attempts++)
        {
            // Provide our own sample when the encoder insists on one; otherwise let it
            // choose and hand ours back as theirs.
            fromUs = null;
            // The structure is reset each attempt, so a sample from a failed call is not read as
            // output.
            structure = new OutputDataBuffer { StreamID = 0 };
            if (!_providesSamples)
            {
                fromUs = MediaFactory.MFCreateSample();
                // The sample holds its own reference to the buffer, so releasing ours here leaves
                // the buffer alive.
                using var ob = MediaFactory.MFCreateMemoryBuffer(_outputSize);
                fromUs.AddBuffer(ob);
                structure.Sample = fromUs;
            }

            hr = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref structure, out _);
            if (hr.Code != TransformStreamChange) break;

            // It changed its mind about the output (a resolution change, most often):
            // renegotiate rather than giving up.
            fromUs?.Dispose();
            fromUs = null;
            RenegotiateOutput();
        }

        if (hr.Code == TransformNeedMoreInput)
        {
            needMore = true;
            fromUs?.Dispose();
            return null;
        }
        if (hr.Failure)
        {
            fromUs?.Dispose();
            throw new InvalidOperationException("The encoder failed: " + hr.Description);
        }

        // The encoder's sample if it supplied one, otherwise ours, now filled.
        var sample = structure.Sample ?? fromUs;
        if (sample is null) return null;

        try
        {
            using var flat = sample.ConvertToContiguousBuffer();
            flat.Lock(out var p, out _, out var len);
            var data = new byte[len];
            Marshal.Copy(p, data, 0, len);
            flat.Unlock();

            // With no send time queued, the latency is reported as 0.
            var ms = _inputTimes.Count > 0 ? (DateTime.UtcNow - _inputTimes.Dequeue()).TotalMilliseconds : 0;
            return new EncodedFrame(data, ContainsKey(data), sample.SampleTime, ms);
        }
        finally
        {
            sample.Dispose();
            // Our sample is released separately only when the encoder handed back a different one.
            if (!ReferenceEquals(sample, fromUs)) fromUs?.Dispose();
        }
    }

    void RenegotiateOutput()
    {
        // Replacing the output type is what a resolution change means for this interface; keep
        // offering what the encoder says it can produce until one is accepted.
        bool accepted = false;
        // Up to 32 offered types, taken in the encoder's order of preference. The first one
        // accepted is kept.
        for (int i = 0; i < 32 && !accepted; i++)
        {
            IMFMediaType? t = null;
            try
            {
                t = _mft.GetOutputAvailableType(0, i);
                _mft.SetOutputType(0, t, 0);
                accepted = true;
            }
            catch (Exception) { }
            finally { t?.Dispose(); }
        }
        if (!accepted) throw new InvalidOperationException("The encoder changed its output and offered no type to use.");

        // Buffer needs are read again, because the new type can change who supplies samples and
        // how large they are.
        var info = _mft.GetOutputStreamInfo(0);
        _providesSamples = (info.Flags & SampleProvidingFlags) != 0;
        _outputSize = Math.Max(info.Size, Width * Height);
    }

    /// Whether an Annex B access unit holds an IDR slice (NAL unit type 5).
    public static bool ContainsKey(byte[] d)
    {
        foreach (var type in NalTypes(d))
            if (type == 5) return true;
        return false;
    }

    /// The type of every NAL unit in an Annex B stream, each found by its 3- or 4-byte start code.
    public static IEnumerable<int> NalTypes(byte[] d)
    {
        // Four bytes must remain from i, enough for the longest start code.
        for (int i = 0; i + 3 < d.Length; i++)
        {
            if (d[i] != 0 || d[i + 1] != 0) continue;
            // Matches 00 00 01 or 00 00 00 01.
            if (d[i + 2] != 1 && !(d[i + 2] == 0 && d[i + 3] == 1)) continue;
            int p = d[i + 2] == 1 ? i + 3 : i + 4;
            // The NAL unit type is the low five bits of the header byte.
            if (p < d.Length) yield return d[p] & 0x1F;
            // The scan resumes after the header byte, so payload bytes are never read as a start
            // code.
            i = p;
        }
    }

    /// Records that a hardware encoder was given up on, so this and later sessions on this
    /// machine start on software; the encoder itself is kept rather than released.
    public static void Abandon(H264Encoder broken)
    {
        // Held in a static list, so abandoned encoders are never disposed.
        lock (Abandoned) Abandoned.Add(broken);
        // Set before the file is written, so this process avoids hardware even if the write fails.
        _hwBroken = true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkFile)!);
            // Only the file's write time is read back; the name and time inside it are there for
            // whoever reads the file.
            File.WriteAllText(MarkFile, broken.Name + " " + DateTime.UtcNow.ToString("u"));
        }
        catch (Exception) { }
    }

    static readonly List<H264Encoder> Abandoned = new();

    static bool? _hwBroken;

    static string MarkFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FileSync", "hardware-encoder-failed.txt");

    /// True when a hardware encoder was abandoned on this machine within the last 30 days.
    public static bool HardwareBroken
    {
        get
        {
            // Read from disk once, then cached. A value set by Abandon takes precedence.
            if (_hwBroken is bool known) return known;
            try
            {
                _hwBroken = File.Exists(MarkFile)
                            && (DateTime.UtcNow - File.GetLastWriteTimeUtc(MarkFile)).TotalDays < 30;
            }
            catch (Exception) { _hwBroken = false; }
            return _hwBroken.Value;
        }
    }

    public void Dispose()
    {
        // Failures here are ignored, so the event generator and transform are still released.
        try { _mft.ProcessMessage(TMessageType.MessageNotifyEndOfStream, 0); _mft.ProcessMessage(TMessageType.MessageCommandFlush, 0); }
        catch (Exception) { }
        _events?.Dispose();
        _mft.Dispose();
    }
}

/// <summary>
/// Codec settings (rate control, GOP, low latency, forcing a keyframe) live on a different interface
/// than the encoding MFTransform itself; the two are meant to be the same object, but on plenty of
/// hardware paths the MFT does not expose ICodecAPI and the settings simply have no effect.
/// Vortice has no binding for it, so it is reached by hand.
/// </summary>
internal sealed class ICodecApi
{
    readonly ICodecApiRaw _raw;
    ICodecApi(ICodecApiRaw raw) => _raw = raw;

    public static ICodecApi? From(IMFTransform mft)
    {
        var iid = typeof(ICodecApiRaw).GUID;
        // A failed QueryInterface gives null, and every setting through it is then skipped by the
        // callers' null checks.
        if (Marshal.QueryInterface(mft.NativePointer, in iid, out var p) != 0 || p == 0) return null;
        try
        {
            return new ICodecApi((ICodecApiRaw)Marshal.GetObjectForIUnknown(p)!);
        }
        finally
        {
            // The runtime wrapper holds its own reference, so the one QueryInterface added is
            // released.
            Marshal.Release(p);
        }
    }

    public void Set(Guid api, uint value)
    {
        // Boxing a uint makes it travel as a 32-bit unsigned VARIANT. A bool in SetBool travels as
        // a VARIANT boolean.
        object v = value;
        // A property the encoder rejects is ignored, and encoding carries on with its defaults.
        try { _raw.SetValue(ref api, ref v); }
        catch (Exception) { }
    }

    public void SetBool(Guid api, bool value)
    {
        object v = value;
        try { _raw.SetValue(ref api, ref v); }
        catch (Exception) { }
    }
}

static class CodecApi
{
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    /// 0 (speed) ... 100 (quality).
    public static readonly Guid QualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    /// Asks the encoder to keep up with real time.
    public static readonly Guid CommonRealTime = new("143a0ff6-a131-43da-b81e-98fbb8ec378e");
}

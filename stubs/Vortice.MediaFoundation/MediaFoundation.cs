// Stand-in for Windows Media Foundation's Vortice.MediaFoundation binding, which no registry here serves; no encoder is ever found.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Media Foundation's entry points. Startup succeeds and the encoder search finds nothing, so every
/// object below is only ever reached through an encoder that does not exist here.
/// </summary>
public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    /// <summary>
    /// Always gives zero transforms and success, unlike Media Foundation's MFTEnumEx, which lists
    /// the installed transforms that match the category and types.
    /// </summary>
    public static Result MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
                                   out IntPtr activates, out int count)
    {
        activates = IntPtr.Zero;
        count = 0;
        return Result.Ok;
    }

    /// <summary>
    /// These throw NotSupportedException, unlike Media Foundation, where MFCreateMediaType,
    /// MFCreateSample and MFCreateMemoryBuffer each create a new object.
    /// </summary>
    public static IMFMediaType MFCreateMediaType() => throw NoEncoder.Error();
    public static IMFSample MFCreateSample() => throw NoEncoder.Error();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw NoEncoder.Error();
}

static class NoEncoder
{
    public static NotSupportedException Error() =>
        new("Media Foundation is not available: this stand-in finds no encoder.");
}

public class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    public Result GetUInt32(Guid key, out uint value) => throw NoEncoder.Error();
    public string? GetString(Guid key) => throw NoEncoder.Error();
    public void Set(Guid key, uint value) => throw NoEncoder.Error();
    public void Set(Guid key, ulong value) => throw NoEncoder.Error();
    public void Set(Guid key, Guid value) => throw NoEncoder.Error();
}

public class IMFActivate : IMFAttributes
{
    public IMFActivate(IntPtr nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject => throw NoEncoder.Error();
}

public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}

public class IMFSample : IMFAttributes
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    public long SampleTime { get => throw NoEncoder.Error(); set => throw NoEncoder.Error(); }
    public long SampleDuration { get => throw NoEncoder.Error(); set => throw NoEncoder.Error(); }

    public void AddBuffer(IMFMediaBuffer buffer) => throw NoEncoder.Error();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw NoEncoder.Error();
}

public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public int CurrentLength { get => throw NoEncoder.Error(); set => throw NoEncoder.Error(); }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw NoEncoder.Error();
    public void Unlock() => throw NoEncoder.Error();
}

public class IMFTransform : ComObject
{
    public IMFTransform(IntPtr nativePtr) : base(nativePtr) { }

    public IMFAttributes? Attributes => throw NoEncoder.Error();

    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw NoEncoder.Error();
    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw NoEncoder.Error();
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw NoEncoder.Error();
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw NoEncoder.Error();
    public void ProcessMessage(TMessageType message, nuint param) => throw NoEncoder.Error();
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw NoEncoder.Error();

    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount,
                                ref OutputDataBuffer outputSamples, out int status) => throw NoEncoder.Error();
}

public class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(IntPtr nativePtr) : base(nativePtr) { }

    public IMFMediaEvent GetEvent(int flags) => throw NoEncoder.Error();
}

public class IMFMediaEvent : ComObject
{
    public IMFMediaEvent(IntPtr nativePtr) : base(nativePtr) { }

    public MediaEventTypes EventType => throw NoEncoder.Error();
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
}

[Flags]
public enum TransformEnumFlag
{
    None = 0,
    Syncmft = 0x1,
    Asyncmft = 0x2,
    Hardware = 0x4,
    Fieldofuse = 0x8,
    Localmft = 0x10,
    TranscodeOnly = 0x20,
    SortAndFilter = 0x40,
}

public enum TMessageType
{
    MessageCommandFlush = 0,
    MessageCommandDrain = 1,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndStreaming = 0x10000001,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
}

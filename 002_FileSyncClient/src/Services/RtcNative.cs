using System.Runtime.InteropServices;

namespace FileSyncClient.Services;

/// <summary>
/// Thin P/Invoke layer over libDataChannel's C API. libDataChannel implements ICE, DTLS and SCTP
/// itself. The library is imported as "datachannel"; the resolver below loads "datachannel.dll"
/// from the libDatachannel subfolder or from the application folder.
/// </summary>
internal static class RtcNative
{
    private const string Lib = "datachannel";

    /// <summary>
    /// Field order and sizes must match libDataChannel's rtcConfiguration exactly. With sequential
    /// layout, any reordering or type change shifts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Configuration
    {
        public IntPtr IceServers;
        public int IceServersCount;
        public IntPtr ProxyServer;
        public IntPtr BindAddress;
        public int CertificateType; // 0 default ECDSA P-256
        public int IceTransportPolicy; // 0 all, 1 relay only
        /// <summary>
        /// C bool is one byte. Without U1 the marshaller would pass a 4-byte BOOL and misalign
        /// every field after it.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool EnableIceTcp;
        [MarshalAs(UnmanagedType.U1)] public bool EnableIceUdpMux;
        [MarshalAs(UnmanagedType.U1)] public bool DisableAutoNegotiation;
        [MarshalAs(UnmanagedType.U1)] public bool ForceMediaTransport;
        public ushort PortRangeBegin;
        public ushort PortRangeEnd;
        public int Mtu; // 0 = library default
        public int MaxMessageSize;
    }

    // Process-wide SCTP knobs, mirroring libDataChannel's rtcSctpSettings struct.
    // Every field is optional on the C side (0 keeps the built-in default). Applied once per process
    // from sctp.json in the application data folder when RtcNative loads; messages go to the log.
    [StructLayout(LayoutKind.Sequential)]
    public struct SctpSettings
    {
        /// <summary>
        /// Same rule as Configuration: order and int width must match the C struct field for field.
        /// </summary>
        public int RecvBufferSize;
        public int SendBufferSize;
        public int MaxChunksOnQueue;
        public int InitialCongestionWindow; // start window in MTUs
        public int MaxBurst; // congestion window limit after idle, in MTUs
        public int CongestionControlModule; // 0 RFC 2581 (default), 1 HSTCP, 2 HTCP, 3 fixed
        public int DelayedSackTimeMs; // SACK cadence in ms
        public int MinRetransmitTimeoutMs;
        public int MaxRetransmitTimeoutMs;
        public int InitialRetransmitTimeoutMs;
        public int MaxRetransmitAttempts;
        public int HeartbeatIntervalMs;
    }

    [DllImport(Lib)] public static extern int rtcSetSctpSettings(ref SctpSettings settings);
    [DllImport(Lib)] public static extern void rtcInitLogger(int level, LogCb cb);
    [DllImport(Lib)] public static extern int rtcCreatePeerConnection(ref Configuration config);
    [DllImport(Lib)] public static extern int rtcClosePeerConnection(int pc);
    [DllImport(Lib)] public static extern int rtcDeletePeerConnection(int pc);
    [DllImport(Lib)] public static extern int rtcSetLocalDescriptionCallback(int pc, DescriptionCb cb);
    [DllImport(Lib)] public static extern int rtcSetLocalCandidateCallback(int pc, CandidateCb cb);
    [DllImport(Lib)] public static extern int rtcSetStateChangeCallback(int pc, StateCb cb);
    [DllImport(Lib)] public static extern int rtcSetDataChannelCallback(int pc, DataChannelCb cb);
    [DllImport(Lib)] public static extern int rtcSetLocalDescription(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string? type);
    [DllImport(Lib)] public static extern int rtcSetRemoteDescription(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp, [MarshalAs(UnmanagedType.LPUTF8Str)] string? type);
    [DllImport(Lib)] public static extern int rtcAddRemoteCandidate(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string cand, [MarshalAs(UnmanagedType.LPUTF8Str)] string? mid);
    [DllImport(Lib)] public static extern int rtcCreateDataChannel(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);
    [DllImport(Lib)] public static extern int rtcSetOpenCallback(int id, OpenCb cb);
    [DllImport(Lib)] public static extern int rtcSetClosedCallback(int id, ClosedCb cb);
    [DllImport(Lib)] public static extern int rtcSetErrorCallback(int id, ErrorCb cb);
    [DllImport(Lib)] public static extern int rtcSetMessageCallback(int id, MessageCb cb);
    [DllImport(Lib)] public static extern int rtcSendMessage(int id, byte[] data, int size);
    [DllImport(Lib)] public static extern int rtcClose(int id);
    [DllImport(Lib)] public static extern int rtcDelete(int id);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool rtcIsOpen(int id);
    [DllImport(Lib)] public static extern int rtcGetBufferedAmount(int id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int rtcGetSelectedCandidatePair(int pc, System.Text.StringBuilder local, int localSize, System.Text.StringBuilder remote, int remoteSize);
    [DllImport(Lib)] public static extern int rtcSetBufferedAmountLowThreshold(int id, int amount);
    [DllImport(Lib)] public static extern int rtcSetBufferedAmountLowCallback(int id, LowCb cb);
    [DllImport(Lib)] public static extern int rtcGetDataChannelLabel(int id, byte[] buffer, int size);

    /// <summary>
    /// Native code keeps these function pointers, so any delegate passed in must stay reachable for
    /// as long as the library may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void DescriptionCb(int pc, IntPtr sdp, IntPtr type, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void CandidateCb(int pc, IntPtr cand, IntPtr mid, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void StateCb(int pc, int state, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void DataChannelCb(int pc, int dc, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void OpenCb(int id, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ClosedCb(int id, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ErrorCb(int id, IntPtr error, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void MessageCb(int id, IntPtr message, int size, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void LowCb(int id, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void LogCb(int level, IntPtr message);

    /// <summary>
    /// This runs before the first call into any extern here, so the resolver is in place before the
    /// library is first loaded. SetDllImportResolver may be set only once per assembly, and the
    /// static constructor runs once.
    /// </summary>
    static RtcNative()
    {
        NativeLibrary.SetDllImportResolver(typeof(RtcNative).Assembly, (name, assembly, path) =>
        {
            // Other library names fall back to the default probing.
            if (name != Lib) return IntPtr.Zero;
            // Published layout nests native DLLs under libDatachannel/; dev runs keep them next to the EXE.
            string[] dirs = [Path.Combine(AppContext.BaseDirectory, "libDatachannel"), AppContext.BaseDirectory];
            foreach (string dir in dirs)
            {
                string candidate = Path.Combine(dir, "datachannel.dll");
                // A file that exists but fails to load moves on to the next folder. Returning zero
                // after both folders hands the load back to default probing.
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out IntPtr handle)) return handle;
            }
            return IntPtr.Zero;
        });
        // This must come after the resolver is registered, because it makes the first native call.
        ApplySctpTuning();
    }

    private static void ApplySctpTuning()
    {
        // Anything thrown here, including bad JSON or a missing DLL, is logged and swallowed.
        // Letting it escape the static constructor would leave RtcNative unusable for the rest of
        // the process.
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSync", "sctp.json");
            // No file means no rtcSetSctpSettings call at all, so every built-in default stays.
            if (!File.Exists(path)) return;
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // Missing keys, non-integers, values outside int range and negatives all become 0,
            // which keeps the default. For example, "cwnd": -5 and "cwnd": 2.5 both give 0. A root
            // that is not a JSON object throws and lands in the catch.
            int Get(string name) => doc.RootElement.TryGetProperty(name, out System.Text.Json.JsonElement el) && el.TryGetInt32(out int v) && v >= 0 ? v : 0;
            // Fields not set here stay 0 and keep their defaults.
            var settings = new SctpSettings
            {
                // 0 = RFC 2581, 1 = HighSpeed, 2 = Hamilton (H-TCP), 3 = fixed-window mode where
                // initial_cwnd IS the window (the "cwnd" switch below otherwise merely sets how
                // quickly RFC 2581 opens it). Larger values are clamped to 3.
                CongestionControlModule = Math.Min(3, Get("cc")), InitialCongestionWindow = Get("cwnd"), MaxBurst = Get("burst"), DelayedSackTimeMs = Get("sack"),
                RecvBufferSize = Get("recv"), SendBufferSize = Get("send"), MaxChunksOnQueue = Get("chunks"),
                MinRetransmitTimeoutMs = Get("minrto"), MaxRetransmitTimeoutMs = Get("maxrto"), InitialRetransmitTimeoutMs = Get("initrto"),
                HeartbeatIntervalMs = Get("heartbeat"),
            };
            int chunk = Get("chunk"); // our own framing size, not part of rtcSctpSettings: 4K..60K user bytes per message
            // Absent or out-of-range values leave RtcTunnel.ChunkSize unchanged: 65536 is ignored,
            // 61440 is accepted. It is set before the native call, so it holds even if that call
            // throws.
            if (chunk >= 4096 && chunk <= 61440) RtcTunnel.ChunkSize = chunk;
            // The return code is only logged; nothing here acts on it.
            int rc = rtcSetSctpSettings(ref settings);
            AppLog.Info("remote", $"data channel tuning from sctp.json (code {rc}): congestion control {settings.CongestionControlModule}, "
                + $"start window {settings.InitialCongestionWindow}, delayed ack {settings.DelayedSackTimeMs} ms, buffers {settings.RecvBufferSize}/{settings.SendBufferSize}, "
                + $"retransmit timeout {settings.MinRetransmitTimeoutMs}/{settings.InitialRetransmitTimeoutMs} ms, message size {RtcTunnel.ChunkSize}");
        }
        catch (Exception ex) { AppLog.Warn("remote", "data channel tuning not applied: " + ex.Message); }
    }

    /// <summary>Native strings are owned by libDataChannel's threads; marshal them out before any yield.</summary>
    public static string? Text(IntPtr p) => p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
}

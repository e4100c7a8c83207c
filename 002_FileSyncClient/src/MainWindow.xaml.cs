using System.Runtime.InteropServices;
using System.Text.Json;
using FileSyncClient.Services;
using FileSyncClient.Services.Apps;
using FileSyncClient.Services.Faces;
using FileSyncClient.Services.FromPhone;
using FileSyncClient.Services.Nearby;
using FileSyncClient.Services.Ocr;
using FileSyncClient.Services.Plan;
using FileSyncClient.Services.RemoteDesktop;
using FileSyncClient.Services.Relays;
using FileSyncClient.Services.Replica;
using FileSyncClient.Services.ToPhone;
using FileSyncClient.Services.Watching;
using Microsoft.UI.Xaml;

namespace FileSyncClient;

/// <summary>
/// The one window.  Until an account is connected it shows Sign in on the left
/// and a link QR on the right; once connected the link QR joins the row
/// beside the connection card.  The setup wizard takes this row over from
/// there.  After that the left nav with Home / Drive / Bin / Settings appears.
/// The profile picker is a panel that replaces this window's content.
/// </summary>
public sealed partial class MainWindow : Window
{
    private DispatcherTimer _activityTimer;
    private bool _addingProfile;
    private bool _addEnter;
    private bool _addSettingsWasOpen;
    /// <summary>
    /// Completing this a second time with SetResult throws; TrySetResult returns false instead.
    /// </summary>
    private TaskCompletionSource _addDone;
    private bool _firewallChecking;
    private bool _firewallDismissed;
    private Profile _profile;
    private bool _locked;
    private bool _engineStarted;
    /// <summary>
    /// JsonElement is a struct, so the nullable wrapper is what tells "none held" apart from a
    /// default element, whose ValueKind is Undefined. A held element stays readable only while its
    /// JsonDocument is not disposed, unless it came from Clone.
    /// </summary>
    private JsonElement? _replica;
    private string _roleNote;
    /// <summary>
    /// Starts as DateTime.MinValue, so any comparison with the current time reads as expired until
    /// a value is set.
    /// </summary>
    private DateTime _copyCodeUntil;
    private ReplicaState _pairState;
    private ReplicaService _pair;
    private bool _switching;
    private bool _switchCancel;
    private string _switchNote;
    private const string NotMoved = "Not moved: the Bin, chat files and items waiting in Send to phone stay on the old main PC.";
    private string _linkSecret;
    private bool _linkPolling;
    private int _linkGeneration;
    private bool _linkTimerWired;
    private int _wizStep;
    private bool _wizBusy;
    private bool _setupLookedFor;
    private bool _updatingAll;
    private bool _checkingUpdates;
    private Version _latestVersion;
    private DispatcherTimer _updateTimer;
    private readonly ApiClient _api;
    private readonly DriveStore _drive;
    private readonly ChatService _chat;
    private FaceStore _faces;
    private FaceScanner _faceScanner;
    private OcrStore _ocr;
    private OcrScanner _ocrScanner;
    private FromPhoneStore _fromPhone;
    private ToPhoneStore _toPhone;
    private AppGrantStore _apps;
    private SharedLinksWindow _linksWindow;
    private IncomingProgressWatcher _outgoing;
    private IncomingProgressWatcher _incoming;
    private PhoneTransfersWindow _sendWindow;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer _sendTimer;
    private int _sendWaits;
    private DateTime _qrExpires; // when the link code behind the phone QR stops working
    private readonly EncryptionManager _encryption;
    private PhotoStore _store;          // created once we're connected
    private readonly TrayIcon _tray;    // the notification-area icon
    private bool _quitting;             // true once the user chose Quit
    private bool _hintShown;            // the "still running" notice already shown this run
    private bool _loadingSettings;      // suppress toggle events while filling them in
    private bool _reconciled;           // ran the one-time reconcile for this profile + root
    private bool _serverStarting;       // a "start the local server" pass is in flight
    private int _securing;
    private bool _serverUnreachable;    // the local server was last seen off
    private bool _planRefusal;          // the last server call came back as a "plan does not allow" refusal
    private readonly PlanState _plan;   // the profile's plan, for the account badge
    private bool _planChecking;         // an Upgrade link is being worked out — dim it for the moment
    private LibraryService _library;    // built once we're connected
    /// <summary>
    /// Unlike the dispatcher timers, this one fires on a thread-pool thread, so its callback must
    /// not touch XAML controls except through the dispatcher.
    /// </summary>
    private System.Threading.Timer _libraryTimer;
    private FolderWatcher _photoWatcher;   // the profile's Pictures folder
    private FolderWatcher _driveWatcher;   // the PC's <main root>\Drive folder
    private CancellationTokenSource _remoteStop;
    private ShareStore _shareStore;
    private ShareHost _shareHost;
    private Action _linkBoost;   // lets a pairing win the race for the phone's one link
    private RelayLink _relayLink;   // the fallback socket the phone reaches us by when the local link can't
    private bool _progressNow;
    private NearbyService _nearby;
    private bool _askingOthersMenu;
    private RemoteDesktopManager _remoteDesktop;  // built once we're connected
    private NetworkDiagnosticsWindow _netWindow;
    private bool _wifiSlow;
    private ChatWindow _chatWindow;
    private bool _busy;

    /// <summary>
    /// Win32 call that fills in the tick count of the last keyboard or mouse input. The struct's
    /// size field must be set before the call, and a false return means nothing was filled in. The
    /// count is 32-bit milliseconds, so it wraps about every 49.7 days (2^32 ms).
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}

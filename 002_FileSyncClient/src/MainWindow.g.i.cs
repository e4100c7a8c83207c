namespace FileSyncClient;

// The markup compiler's other half for MainWindow.xaml, written by hand in the form the WinUI XAML
// compiler generates (see BUILD.md, "XAML: no markup compiler"). Connect is in MainWindow.Connect.cs.
public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
{
    // One field per x:Name in MainWindow.xaml, typed as Connect casts it. Each stays null until
    // Connect has been called with its id.
    private global::Microsoft.UI.Xaml.Controls.Grid MainArea;
    private global::Microsoft.UI.Xaml.Controls.Grid SettingsPanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock VersionCornerText;
    private global::FileSyncClient.ExtensionPromo ExtensionPill;
    private global::Microsoft.UI.Xaml.Controls.Button JobsButton;
    private global::Microsoft.UI.Xaml.Controls.Button UpdateAllButton;
    private global::Microsoft.UI.Xaml.Controls.Border TierBadge;
    private global::Microsoft.UI.Xaml.Controls.Border OfflineBadge;
    private global::Microsoft.UI.Xaml.Controls.TextBlock TierBadgeText;
    private global::Microsoft.UI.Xaml.Controls.FontIcon UpdateAllIcon;
    private global::Microsoft.UI.Xaml.Controls.TextBlock UpdateAllText;
    private global::Microsoft.UI.Xaml.Controls.Flyout JobsFlyout;
    private global::Microsoft.UI.Xaml.Controls.StackPanel JobsList;
    private global::Microsoft.UI.Xaml.Controls.FontIcon JobsIcon;
    private global::Microsoft.UI.Xaml.Controls.TextBlock JobsText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SettingsTitle;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsGeneral;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsConnection;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SetupPanel;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsThisPc;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsAlerts;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsSupport;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsProfile;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SettingsAbout;
    private global::Microsoft.UI.Xaml.Controls.InfoBar SettingsError;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AboutDetailsText;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton AboutWebsiteLink;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton AboutPrivacyLink;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton AboutTermsLink;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton AboutContactLink;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AboutVersionText;
    private global::Microsoft.UI.Xaml.Controls.Border KeepSignedInCard;
    private global::Microsoft.UI.Xaml.Controls.Border AskPasswordCard;
    private global::Microsoft.UI.Xaml.Controls.Border RemoveMyProfileCard;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SettingsPhonesEmpty;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl SettingsPhonesList;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch OfflineToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch AskPasswordToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch KeepSignedInToggle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ProfileCardText;
    private global::Microsoft.UI.Xaml.Controls.Button SwitchProfileSettings;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch AlertsToggle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock NoProfilesText;
    private global::Microsoft.UI.Xaml.Controls.ListView ProfilesList;
    private global::Microsoft.UI.Xaml.Controls.ListView OwnersList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RoleSettingsText;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SetupBusy;
    private global::Microsoft.UI.Xaml.Controls.InfoBar SetupInfo;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SetupCards;
    private global::Microsoft.UI.Xaml.Controls.InfoBar SetupError;
    private global::Microsoft.UI.Xaml.Controls.TextBlock NoExtraText;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl ExtraFoldersList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock NoBackupText;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl BackupFoldersList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ChatPathText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ChatInfoLine;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DrivePathText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DriveInfoLine;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PhotosPathText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PhotosInfoText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SetupBusyText;
    private global::Microsoft.UI.Xaml.Controls.Border LockPhoneTransfersCard;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch OpenLinksToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch OpenVideosToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch OpenPhotosToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch LockPhoneTransfersToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch TrayClipboardToggle;
    private global::Microsoft.UI.Xaml.Controls.TextBox NearbyNameBox;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch OthersMenuToggle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock OthersMenuNote;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch NearbyToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch SendMenuToggle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SendMenuNote;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch WakeHelperToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch UseRelaysToggle;
    private global::Microsoft.UI.Xaml.Controls.NumberBox ShareLimitBox;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch RemoteAccessToggle;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch AutoStartToggle;
    private global::Microsoft.UI.Xaml.Controls.ComboBox ThemeBox;
    private global::Microsoft.UI.Xaml.Controls.ListView SettingsGroups;
    private global::Microsoft.UI.Xaml.Controls.Button SettingsBackButton;
    private global::Microsoft.UI.Xaml.Controls.ListViewItem GroupGeneralItem;
    private global::Microsoft.UI.Xaml.Controls.ListViewItem GroupConnectionItem;
    private global::Microsoft.UI.Xaml.Controls.ListViewItem GroupFoldersItem;
    private global::Microsoft.UI.Xaml.Controls.ListViewItem GroupThisPcItem;
    private global::Microsoft.UI.Xaml.Controls.ListViewItem GroupSupportItem;
    private global::Microsoft.UI.Xaml.Controls.ListViewItem GroupAboutItem;
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer LoginPanel;
    private global::Microsoft.UI.Xaml.Controls.Grid WizardPanel;
    private global::Microsoft.UI.Xaml.Controls.Grid ProfilePanel;
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer RolePanel;
    private global::Microsoft.UI.Xaml.Controls.Grid HomePanel;
    private global::Microsoft.UI.Xaml.Controls.Grid DrivePanel;
    private global::Microsoft.UI.Xaml.Controls.Grid BinPanel;
    private global::Microsoft.UI.Xaml.Controls.InfoBar BinMessage;
    private global::Microsoft.UI.Xaml.Controls.ListView BinList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock BinEmptyText;
    private global::Microsoft.UI.Xaml.Controls.ListView DriveList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DriveEmptyText;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar DriveBusy;
    private global::Microsoft.UI.Xaml.Controls.InfoBar DriveMessage;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DrivePathLabel;
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer HomeContent;
    private global::Microsoft.UI.Xaml.Controls.InfoBar UpdateAllBar;
    private global::Microsoft.UI.Xaml.Controls.InfoBar FirewallBar;
    private global::Microsoft.UI.Xaml.Controls.StackPanel OwnerCards;
    private global::Microsoft.UI.Xaml.Controls.Border DuplicatesCard;
    private global::Microsoft.UI.Xaml.Controls.Border CopyCard;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyStatusText;
    private global::Microsoft.UI.Xaml.Controls.Border CopyMainBox;
    private global::Microsoft.UI.Xaml.Controls.TextBlock MakeMainText;
    private global::Microsoft.UI.Xaml.Controls.Button MakeMainButton;
    private global::Microsoft.UI.Xaml.Controls.TextBlock MakeMainStatus;
    private global::Microsoft.UI.Xaml.Controls.Grid CopyHeadRow;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar CopyProgressBar;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyProgressText;
    private global::Microsoft.UI.Xaml.Controls.Button CopyNowButton;
    private global::Microsoft.UI.Xaml.Controls.Button CopyPauseButton;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyHeadText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyPercentText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyMainName;
    private global::Microsoft.UI.Xaml.Controls.StackPanel CopyMainDiskBox;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar CopyMainBar;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyMainDisk;
    private global::Microsoft.UI.Xaml.Shapes.Ellipse CopyMainDot;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyMainState;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton StopCopyButton;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DuplicatesText;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl CopiesList;
    private global::Microsoft.UI.Xaml.Controls.StackPanel AccountPcsPanel;
    private global::Microsoft.UI.Xaml.Controls.StackPanel StrayPairingsPanel;
    private global::Microsoft.UI.Xaml.Controls.InfoBar DuplicatesError;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton UpgradeLink;
    private global::Microsoft.UI.Xaml.Controls.StackPanel CopyCodePanel;
    private global::Microsoft.UI.Xaml.Controls.TextBox CopyCodeShown;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopyCodeCountdown;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl StrayPairingsList;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl AccountPcsList;
    private global::Microsoft.UI.Xaml.Controls.Button AddCopyButton;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar StorageBar;
    private global::Microsoft.UI.Xaml.Controls.TextBlock StorageText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock StorageDetail;
    private global::Microsoft.UI.Xaml.Controls.TextBlock StoragePercentText;
    private global::Microsoft.UI.Xaml.Controls.Border DriveWarningBadge;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PhotosCountText;
    private global::Microsoft.UI.Xaml.Controls.Button FirewallFixButton;
    private global::Microsoft.UI.Xaml.Controls.TextBlock StatusText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WelcomeText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ServerText;
    private global::Microsoft.UI.Xaml.Controls.StackPanel ActivityPanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ActivityText;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar ActivityBar;
    private global::Microsoft.UI.Xaml.Controls.Button WifiButton;
    private global::Microsoft.UI.Xaml.Controls.Button SwitchProfileSidebar;
    private global::Microsoft.UI.Xaml.Controls.Button SignOutButton;
    private global::Microsoft.UI.Xaml.Controls.FontIcon WifiIcon;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WifiText;
    private global::Microsoft.UI.Xaml.Controls.FontIcon WifiInfoIcon;
    private global::Microsoft.UI.Xaml.Controls.Border AddPhoneCard;
    private global::Microsoft.UI.Xaml.Controls.StackPanel PairedPhonesPanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock NoPhonesText;
    private global::Microsoft.UI.Xaml.Controls.ListView PhonesList;
    private global::Microsoft.UI.Xaml.Controls.Button HotspotButton;
    private global::Microsoft.UI.Xaml.Controls.Button QrButton;
    private global::Microsoft.UI.Xaml.Controls.Border QrBox;
    private global::Microsoft.UI.Xaml.Controls.TextBlock QrCountdown;
    private global::Microsoft.UI.Xaml.Controls.Image QrImage;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SidebarTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SidebarSubtitle;
    private global::Microsoft.UI.Xaml.Controls.InfoBar RoleError;
    private global::Microsoft.UI.Xaml.Controls.StackPanel RoleChoice;
    private global::Microsoft.UI.Xaml.Controls.StackPanel CopyLink;
    private global::Microsoft.UI.Xaml.Controls.TextBox CopyCodeBox;
    private global::Microsoft.UI.Xaml.Controls.InfoBar CopyError;
    private global::Microsoft.UI.Xaml.Controls.Button ConnectCopyButton;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RolePlanNote;
    private global::Microsoft.UI.Xaml.Controls.InfoBar ProfileError;
    private global::Microsoft.UI.Xaml.Controls.GridView ProfileList;
    private global::Microsoft.UI.Xaml.Controls.Button WizBack;
    private global::Microsoft.UI.Xaml.Controls.Button WizNext;
    private global::Microsoft.UI.Xaml.Controls.StackPanel WizStep0;
    private global::Microsoft.UI.Xaml.Controls.StackPanel WizStep1;
    private global::Microsoft.UI.Xaml.Controls.StackPanel WizStep2;
    private global::Microsoft.UI.Xaml.Controls.InfoBar WizFinishError;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WizSummaryBackups;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WizSummaryRoot;
    private global::FileSyncClient.SetupDiagram WizDiagram1;
    private global::Microsoft.UI.Xaml.Controls.InfoBar WizBackupError;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WizNoBackup;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl WizBackupList;
    private global::FileSyncClient.SetupDiagram WizDiagram0;
    private global::Microsoft.UI.Xaml.Controls.InfoBar WizRootNote;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WizRootText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WizRootInfo;
    private global::Microsoft.UI.Xaml.Shapes.Ellipse WizDot0;
    private global::Microsoft.UI.Xaml.Shapes.Ellipse WizDot1;
    private global::Microsoft.UI.Xaml.Shapes.Ellipse WizDot2;
    private global::Microsoft.UI.Xaml.Controls.Grid LoginContent;
    private global::Microsoft.UI.Xaml.Controls.Grid LoginCards;
    private global::Microsoft.UI.Xaml.Controls.CheckBox KeepSignedInBox;
    private global::Microsoft.UI.Xaml.Controls.TextBlock KeepSignedInNote;
    private global::Microsoft.UI.Xaml.Controls.ColumnDefinition LoginCol2;
    private global::Microsoft.UI.Xaml.Controls.Border LoginQrCard;
    private global::Microsoft.UI.Xaml.Controls.Border LoginEmailCard;
    private global::Microsoft.UI.Xaml.Controls.TextBox EmailBox;
    private global::Microsoft.UI.Xaml.Controls.PasswordBox PasswordBox;
    private global::Microsoft.UI.Xaml.Controls.InfoBar LoginError;
    private global::Microsoft.UI.Xaml.Controls.Button LoginButton;
    private global::Microsoft.UI.Xaml.Controls.StackPanel GoogleBox;
    private global::Microsoft.UI.Xaml.Controls.Button GoogleButton;
    private global::Microsoft.UI.Xaml.Controls.Grid LinkQrFrame;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LinkQrStatus;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton LinkQrRefresh;
    private global::Microsoft.UI.Xaml.Controls.Image LinkQrImage;
    private global::Microsoft.UI.Xaml.Controls.FontIcon LinkQrOff;
    private global::Microsoft.UI.Xaml.Controls.ProgressRing LinkQrBusy;
    private global::Microsoft.UI.Xaml.Controls.Button LoginBack;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LoginTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LoginLead;

    // Set by InitializeComponent, and again by Connect at the end of every call.
    private bool _contentLoaded;

    /// <summary>
    /// Loads MainWindow.xaml once. While it loads, the markup calls Connect for every element
    /// that has an x:ConnectionId.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///MainWindow.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    /// <summary>
    /// MainWindow.xaml has no x:Bind, so no element needs a binding connector.
    /// </summary>
    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
        return returnValue;
    }
}

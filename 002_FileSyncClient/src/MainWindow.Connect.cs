/*
 * Binds the main window's markup elements to the typed fields and event handlers that the rest of
 * MainWindow works with. The markup loader calls Connect once for each connectable element,
 * passing a numeric id and the element itself. The switch casts that object to its declared type,
 * then stores it in a field, attaches a handler to one of its events, or does both. The fields
 * filled here, from whole screens such as LoginPanel and HomePanel down to single text blocks, are
 * the state that handlers elsewhere in the class read and change. Every call, whatever its id,
 * ends by setting _contentLoaded.
 */
using FileSyncClient.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace FileSyncClient;

public sealed partial class MainWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// Handles one element per call, and the id alone decides where that element goes. Each case
    /// only assigns a field or subscribes a handler, so the window's state builds up one call at a
    /// time. Until an element's id has arrived, its field stays null. For example, once the call
    /// with id 195 has run, StatusText is set, but SignOutButton stays null until the call with id
    /// 203. Code that reads these fields therefore has to run after loading has passed every
    /// element.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
        // Each case number has to match the id its element is given in the markup. If a case were
        // renumbered, the object would be stored in the wrong field or cast to the wrong type. Ids
        // that have no case here, such as 1, 39, 53, 123 or 250, skip the switch entirely and only
        // set _contentLoaded at the end.
        switch (connectionId)
        {
            case 2:
                // Only a reference is kept and no event is attached. Anything done with this grid
                // is done by other members through MainArea, and reading the field before the call
                // with id 2 returns null.
                this.MainArea = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 3:
                this.SettingsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 4:
                // The text block is stored without a handler, so its text is written from outside
                // this method through VersionCornerText. Nothing in this case sets any content.
                this.VersionCornerText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 5:
                // ExtensionPromo is a type from this app's own namespace. As<T> casts to it the
                // same way it casts to the built-in controls, so the element passed with id 5 has
                // to be of that type.
                this.ExtensionPill = global::WinRT.CastExtensions.As<global::FileSyncClient.ExtensionPromo>(target);
                break;
            case 6:
                // JobsButton is kept as a field, but this method attaches no Click handler to it.
                // Any reaction to pressing it is not wired in this case.
                this.JobsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                break;
            case 7:
                // The button is kept in a field and also gets UpdateAll_Click. Other code can then
                // change the button later, for example disable it, while clicks still reach the
                // handler. The extra cast names Button, the type through which Click is
                // subscribed.
                this.UpdateAllButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.UpdateAllButton).Click += this.UpdateAll_Click;
                break;
            case 8:
                // Tapped is declared on UIElement, which is why the Border is cast to UIElement
                // before subscribing. A Border has no Click event, so pointer and touch taps are
                // the only input this wiring reacts to.
                this.TierBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.TierBadge).Tapped += this.TierBadge_Tapped;
                break;
            case 9:
                // This badge is wired the same way as TierBadge: the Border is stored and made
                // tappable through UIElement.Tapped. It gets its own handler, OfflineBadge_Tapped,
                // so the two badges are never confused in one handler.
                this.OfflineBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.OfflineBadge).Tapped += this.OfflineBadge_Tapped;
                break;
            case 10:
                // Stored without a handler, so the badge's label is changed by other members
                // through this field. The taps themselves go to the Border wired at id 8.
                this.TierBadgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 11:
                // UpdateAllIcon and UpdateAllText at ids 11 and 12 are stored as separate fields.
                // Other members can therefore change the glyph and the label independently.
                this.UpdateAllIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 12:
                this.UpdateAllText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 13:
                // A Flyout is not a UIElement, yet it reaches Connect like any other element.
                // Storing it lets other members open, close or fill it through JobsFlyout.
                this.JobsFlyout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Flyout>(target);
                break;
            case 14:
                // JobsList is a StackPanel, not an items control. It has no ItemsSource, so
                // entries can only be added to it as child elements from code.
                this.JobsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 15:
                // JobsIcon and JobsText at ids 15 and 16 repeat the icon-and-label pairing used at
                // 11 and 12. Both are only referenced.
                this.JobsIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 16:
                this.JobsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 17:
                // SettingsTitle and the StackPanels from id 18 to id 25 are kept only as
                // references. Nothing in this method shows, hides or fills any of them.
                this.SettingsTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 18:
                this.SettingsGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 19:
                this.SettingsConnection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 20:
                // SetupPanel sits among the settings sections by id but is a separate field. Its
                // own parts, SetupBusy through SetupError, arrive much later at ids 60 to 63.
                this.SetupPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 21:
                this.SettingsThisPc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 22:
                this.SettingsAlerts = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 23:
                this.SettingsSupport = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 24:
                this.SettingsProfile = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 25:
                this.SettingsAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 26:
                // An InfoBar stays closed until its IsOpen is set. No case here sets it, so
                // opening SettingsError and giving it a message happens through this field
                // elsewhere.
                this.SettingsError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 27:
                this.AboutDetailsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 28:
                // The About links at ids 28 to 31 are stored with no Click handler. Any navigation
                // they perform comes from their NavigateUri or from code that uses these fields.
                this.AboutWebsiteLink = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                break;
            case 29:
                this.AboutPrivacyLink = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                break;
            case 30:
                this.AboutTermsLink = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                break;
            case 31:
                this.AboutContactLink = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                break;
            case 32:
                // AboutVersionText and VersionCornerText at id 4 are two distinct fields. Code
                // that shows a version has to write to each of them.
                this.AboutVersionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 33:
                // The cards at ids 33 to 35 are Borders kept so that code can reach them, for
                // instance to hide one. The remove action itself is the button at id 36.
                this.KeepSignedInCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 34:
                this.AskPasswordCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 35:
                this.RemoveMyProfileCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 36:
                // No field is kept for this button, only RemoveMyProfile_Click is attached. The
                // handler can reach the button through its sender argument, but no other member
                // can reach it by name.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RemoveMyProfile_Click;
                break;
            case 37:
                // SettingsPhonesEmpty and SettingsPhonesList at ids 37 and 38 pair an empty-state
                // text with the list. Which one is visible is not decided in this method.
                this.SettingsPhonesEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 38:
                // An ItemsControl builds its items from ItemsSource or Items. Storing it lets code
                // set either of them later.
                this.SettingsPhonesList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 40:
                // RenamePhone_Click and UnpairPhone_Click at ids 40 and 41 are attached without
                // fields. The id between 38 and 40 has no case, so an element passed with it is
                // ignored.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RenamePhone_Click;
                break;
            case 41:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.UnpairPhone_Click;
                break;
            case 42:
                // ToggleSwitch declares Toggled itself, so no extra cast is needed before +=.
                // Toggled is raised whenever IsOn changes, including when code sets IsOn, so
                // OfflineToggle_Toggled also runs for changes made in code, not only when the user
                // flips the switch. The same holds for every ToggleSwitch wired in this method.
                this.OfflineToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.OfflineToggle.Toggled += this.OfflineToggle_Toggled;
                break;
            case 43:
                // The field is assigned before the handler is attached. When Toggled first fires,
                // the handler can already read AskPasswordToggle, but it may still find other
                // fields null if their ids come later.
                this.AskPasswordToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.AskPasswordToggle.Toggled += this.AskPasswordToggle_Toggled;
                break;
            case 44:
                // KeepSignedInToggle is a different field from KeepSignedInBox, the CheckBox at id
                // 262. The two are not linked here, so any code that keeps them in agreement has
                // to update both.
                this.KeepSignedInToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.KeepSignedInToggle.Toggled += this.KeepSignedInToggle_Toggled;
                break;
            case 45:
                this.ProfileCardText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 46:
                // SwitchProfile_Click is attached here and again to SwitchProfileSidebar at id
                // 202, so one handler serves two buttons. It can only tell them apart by checking
                // its sender.
                this.SwitchProfileSettings = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.SwitchProfileSettings).Click += this.SwitchProfile_Click;
                break;
            case 47:
                // OpenLogs_Click and OpenNewestLog_Click at ids 47 and 48 are attached to buttons
                // that have no fields. A handler added with += stays attached for as long as the
                // button exists.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenLogs_Click;
                break;
            case 48:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenNewestLog_Click;
                break;
            case 49:
                // AlertsToggle follows the same pattern as the other switches: the field is
                // assigned, then the handler is attached, so the handler can read the field when
                // it first runs.
                this.AlertsToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.AlertsToggle.Toggled += this.AlertsToggle_Toggled;
                break;
            case 50:
                // NoProfilesText, the add button at id 51 and ProfilesList at id 52 belong
                // together. ProfilesList gets no ItemClick handler here, unlike DriveList at id
                // 128.
                this.NoProfilesText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 51:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.AddProfileFromSettings_Click;
                break;
            case 52:
                this.ProfilesList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 54:
                // RemoveProfileRow_Click follows ProfilesList with id 53 skipped. An element
                // passed with id 53 matches no case and is ignored.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RemoveProfileRow_Click;
                break;
            case 55:
                // OwnersList at id 55 is followed by handlers at ids 57 and 58, while id 56 has no
                // case. RemoveOwner_Click and ChangeRole_Click are attached to buttons that have
                // no fields.
                this.OwnersList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 57:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RemoveOwner_Click;
                break;
            case 58:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ChangeRole_Click;
                break;
            case 59:
                // RoleSettingsText is only referenced. Its text is written by other members.
                this.RoleSettingsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 60:
                // SetupBusy, SetupInfo, SetupCards and SetupError at ids 60 to 63 are kept as
                // fields. Code can then switch the setup area between a busy state, a message and
                // its cards without looking anything up.
                this.SetupBusy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 61:
                this.SetupInfo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 62:
                this.SetupCards = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 63:
                this.SetupError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 64:
                // SetupContinue_Click is attached to a button without a field. Whether the button
                // is enabled is never changed through this method.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.SetupContinue_Click;
                break;
            case 65:
                // NoExtraText and ExtraFoldersList at ids 65 and 66 pair an empty-state text with
                // its list, the same pattern as the backup pair at ids 70 and 71.
                this.NoExtraText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 66:
                this.ExtraFoldersList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 67:
                // AddExtraFolder_Click and AddBackupFolder_Click at ids 67 and 72 are separate
                // handlers on buttons without fields, one for each folder list.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.AddExtraFolder_Click;
                break;
            case 69:
                // Manage_Click is attached here and again at ids 74 and 81, so three buttons share
                // one handler. Any difference in what they do has to come from the sender or its
                // context.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Manage_Click;
                break;
            case 70:
                this.NoBackupText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 71:
                this.BackupFoldersList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 72:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.AddBackupFolder_Click;
                break;
            case 74:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Manage_Click;
                break;
            case 75:
                // BrowseChat_Click at id 75 is followed by ChatPathText and ChatInfoLine. These
                // texts are stored so that other members can write into them. BrowseDrive_Click at
                // id 78 and its two texts repeat the same layout.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BrowseChat_Click;
                break;
            case 76:
                this.ChatPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 77:
                this.ChatInfoLine = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 78:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BrowseDrive_Click;
                break;
            case 79:
                this.DrivePathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 80:
                this.DriveInfoLine = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 81:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Manage_Click;
                break;
            case 82:
                // PhotosPathText and PhotosInfoText have no browse button among these cases. The
                // only handler near them is Manage_Click at id 81.
                this.PhotosPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 83:
                this.PhotosInfoText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 84:
                // SetupBusyText is stored separately from SetupBusy at id 60, so the busy message
                // can be changed without touching the panel.
                this.SetupBusyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 85:
                // LockPhoneTransfersCard is a Border at id 85. Its switch,
                // LockPhoneTransfersToggle, arrives later at id 89.
                this.LockPhoneTransfersCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 86:
                // OpenLinksToggle, OpenVideosToggle and OpenPhotosToggle at ids 86 to 88 each get
                // their own handler. Each one runs only for its own switch.
                this.OpenLinksToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.OpenLinksToggle.Toggled += this.OpenLinksToggle_Toggled;
                break;
            case 87:
                this.OpenVideosToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.OpenVideosToggle.Toggled += this.OpenVideosToggle_Toggled;
                break;
            case 88:
                this.OpenPhotosToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.OpenPhotosToggle.Toggled += this.OpenPhotosToggle_Toggled;
                break;
            case 89:
                this.LockPhoneTransfersToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.LockPhoneTransfersToggle.Toggled += this.LockPhoneTransfersToggle_Toggled;
                break;
            case 90:
                // TrayClipboardToggle is wired like the other switches. Its handler also runs when
                // code changes IsOn.
                this.TrayClipboardToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.TrayClipboardToggle.Toggled += this.TrayClipboardToggle_Toggled;
                break;
            case 91:
                // LostFocus is declared on UIElement, hence the cast. It fires when the box loses
                // focus rather than on each keystroke, so NearbyNameBox_LostFocus sees the
                // finished text instead of every partial edit. No TextChanged handler is attached.
                this.NearbyNameBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.NearbyNameBox).LostFocus += this.NearbyNameBox_LostFocus;
                break;
            case 92:
                // OthersMenuToggle at id 92 and OthersMenuNote at id 93 are a switch and a text.
                // The note has no handler, so its content is set by code.
                this.OthersMenuToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.OthersMenuToggle.Toggled += this.OthersMenuToggle_Toggled;
                break;
            case 93:
                this.OthersMenuNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 94:
                // NearbyToggle has its own handler, separate from NearbyNameBox_LostFocus.
                // Changing the name and turning the feature on or off reach different handlers.
                this.NearbyToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.NearbyToggle.Toggled += this.NearbyToggle_Toggled;
                break;
            case 95:
                // SendMenuToggle and SendMenuNote at ids 95 and 96 repeat the switch-and-note
                // pattern used at ids 92 and 93.
                this.SendMenuToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.SendMenuToggle.Toggled += this.SendMenuToggle_Toggled;
                break;
            case 96:
                this.SendMenuNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 97:
                // WakeHelperToggle is wired like the other switches. Its handler also runs when
                // code changes IsOn.
                this.WakeHelperToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.WakeHelperToggle.Toggled += this.WakeHelperToggle_Toggled;
                break;
            case 98:
                // NetworkDiagnostics_Click is attached to a button without a field, so the button
                // cannot be disabled by name while the handler is running.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.NetworkDiagnostics_Click;
                break;
            case 99:
                // UseRelaysToggle is assigned before its handler is attached, like every switch in
                // this method.
                this.UseRelaysToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.UseRelaysToggle.Toggled += this.UseRelaysToggle_Toggled;
                break;
            case 100:
                // ValueChanged is declared on NumberBox and carries the old and new values. When
                // the box is cleared, Value becomes NaN, so ShareLimitBox_ValueChanged can receive
                // NaN as the new value. It can also receive numbers outside any range unless
                // Minimum and Maximum are set in markup.
                this.ShareLimitBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.NumberBox)this.ShareLimitBox).ValueChanged += this.ShareLimitBox_ValueChanged;
                break;
            case 101:
                // RemoteAccessToggle is wired like the other switches. Its handler also runs when
                // code changes IsOn.
                this.RemoteAccessToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.RemoteAccessToggle.Toggled += this.RemoteAccessToggle_Toggled;
                break;
            case 102:
                // QuitButton_Click is attached to a button without a field. Nothing here keeps a
                // reference to that button.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.QuitButton_Click;
                break;
            case 103:
                // AutoStartToggle is wired like the other switches. Its handler also runs when
                // code changes IsOn.
                this.AutoStartToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.AutoStartToggle.Toggled += this.AutoStartToggle_Toggled;
                break;
            case 104:
                // SelectionChanged is declared on Selector, the base class of ComboBox and
                // ListView, hence the cast. It is also raised when code sets SelectedIndex or
                // SelectedItem, so ThemeBox_SelectionChanged can run on changes made in code as
                // well as on the user's choice.
                this.ThemeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ThemeBox).SelectionChanged += this.ThemeBox_SelectionChanged;
                break;
            case 105:
                // SettingsGroups is subscribed through Selector like ThemeBox. A selection set
                // from code therefore also reaches SettingsGroups_Changed.
                this.SettingsGroups = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SettingsGroups).SelectionChanged += this.SettingsGroups_Changed;
                break;
            case 106:
                // SettingsBackButton is kept as a field as well as getting its handler, so code
                // can hide or disable it while clicks still go to SettingsBack_Click.
                this.SettingsBackButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.SettingsBackButton).Click += this.SettingsBack_Click;
                break;
            case 107:
                // The six ListViewItems at ids 107 to 112 are stored by reference. Code can then
                // compare a selection against them, or select one directly, without searching the
                // list.
                this.GroupGeneralItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListViewItem>(target);
                break;
            case 108:
                this.GroupConnectionItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListViewItem>(target);
                break;
            case 109:
                this.GroupFoldersItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListViewItem>(target);
                break;
            case 110:
                this.GroupThisPcItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListViewItem>(target);
                break;
            case 111:
                this.GroupSupportItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListViewItem>(target);
                break;
            case 112:
                this.GroupAboutItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListViewItem>(target);
                break;
            case 113:
                // SizeChanged is declared on FrameworkElement, hence the cast. It fires after
                // layout whenever the ScrollViewer's actual size changes, including the first
                // layout pass when the size moves from zero, so LoginPanel_SizeChanged runs at
                // least once after the panel is first laid out.
                this.LoginPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.LoginPanel).SizeChanged += this.LoginPanel_SizeChanged;
                break;
            case 114:
                // WizardPanel, ProfilePanel, RolePanel, HomePanel, DrivePanel and BinPanel at ids
                // 114 to 119 are only referenced. Which screen shows is decided outside this
                // method.
                this.WizardPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 115:
                this.ProfilePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 116:
                this.RolePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 117:
                this.HomePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 118:
                // DragOver and Drop are declared on UIElement, hence the casts. Drop is raised
                // only where AllowDrop is true and a DragOver handler has set an accepted
                // operation, so Drive_DragOver must accept the drag for Drive_Drop to run.
                this.DrivePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.DrivePanel).DragOver += this.Drive_DragOver;
                ((global::Microsoft.UI.Xaml.UIElement)this.DrivePanel).Drop += this.Drive_Drop;
                break;
            case 119:
                this.BinPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 120:
                // BinMessage, BinList and BinEmptyText at ids 120 to 122 pair a message bar with a
                // list and its empty-state text. BinList gets no ItemClick handler here.
                this.BinMessage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 121:
                this.BinList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 122:
                this.BinEmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 124:
                // BinRestore_Click and BinDeleteForever_Click at ids 124 and 125 are attached to
                // buttons without fields. Id 123 has no case, so an element passed with it is
                // ignored.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BinRestore_Click;
                break;
            case 125:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BinDeleteForever_Click;
                break;
            case 126:
                // BinBack_Click and BinEmpty_Click at ids 126 and 127 are two separate handlers on
                // unnamed buttons.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BinBack_Click;
                break;
            case 127:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BinEmpty_Click;
                break;
            case 128:
                // ItemClick is declared on ListViewBase and is raised only when IsItemClickEnabled
                // is true. It passes the clicked data item as ClickedItem, so DriveList_ItemClick
                // receives the item rather than the row's container.
                this.DriveList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.DriveList).ItemClick += this.DriveList_ItemClick;
                break;
            case 129:
                this.DriveEmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 131:
                // DriveRename_Click and DriveDelete_Click at ids 131 and 132 are attached without
                // fields. Id 130 has no case.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DriveRename_Click;
                break;
            case 132:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DriveDelete_Click;
                break;
            case 133:
                // DriveBusy is a ProgressBar and DriveMessage at id 134 is an InfoBar. Both are
                // only referenced, so showing progress or a message happens through these fields.
                this.DriveBusy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 134:
                this.DriveMessage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 135:
                // The drive toolbar buttons at ids 135 to 139 each get a distinct handler and no
                // field. None of them can be disabled by name.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DriveBack_Click;
                break;
            case 136:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DriveUpload_Click;
                break;
            case 137:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DriveNewFolder_Click;
                break;
            case 138:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DriveOpenBin_Click;
                break;
            case 139:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DriveOpenInExplorer_Click;
                break;
            case 140:
                // DrivePathLabel is separate from DrivePathText at id 79. Code that shows a drive
                // path in both places has to write to each one.
                this.DrivePathLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 141:
                // HomeContent is a ScrollViewer inside the home screen. Keeping it lets code
                // scroll or replace what it holds.
                this.HomeContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 142:
                this.UpdateAllBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 143:
                // InfoBar.Closed is raised after the bar closes, whether through its close button
                // or because code set IsOpen to false. FirewallBar_Closed therefore runs in both
                // cases.
                this.FirewallBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                ((global::Microsoft.UI.Xaml.Controls.InfoBar)this.FirewallBar).Closed += this.FirewallBar_Closed;
                break;
            case 144:
                // OwnerCards, DuplicatesCard and CopyCard at ids 144 to 146 are only referenced.
                // Their visibility is set outside this method.
                this.OwnerCards = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 145:
                this.DuplicatesCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 146:
                this.CopyCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 147:
                this.CopyStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 148:
                this.CopyMainBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 149:
                // MakeMainText and MakeMainStatus at ids 149 and 151 sit on either side of
                // MakeMainButton. Only the button gets a handler.
                this.MakeMainText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 150:
                // MakeMainButton is stored as well as wired, so code can disable it while
                // MakeMain_Click is still working.
                this.MakeMainButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.MakeMainButton).Click += this.MakeMain_Click;
                break;
            case 151:
                this.MakeMainStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 152:
                this.CopyHeadRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 153:
                // A ProgressBar fills in proportion to (Value − Minimum) / (Maximum − Minimum).
                // With a range of 0 to 100, a Value of 42 fills 42 percent, and the same rule
                // applies to CopyMainBar at id 161.
                this.CopyProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 154:
                this.CopyProgressText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 155:
                // CopyNowButton and CopyPauseButton at ids 155 and 156 are both kept as fields, so
                // code can enable or relabel either one while clicks still reach CopyNow_Click and
                // CopyPause_Click.
                this.CopyNowButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.CopyNowButton).Click += this.CopyNow_Click;
                break;
            case 156:
                this.CopyPauseButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.CopyPauseButton).Click += this.CopyPause_Click;
                break;
            case 157:
                this.CopyHeadText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 158:
                this.CopyPercentText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 159:
                this.CopyMainName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 160:
                this.CopyMainDiskBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 161:
                this.CopyMainBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 162:
                this.CopyMainDisk = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 163:
                // CopyMainDot comes from Microsoft.UI.Xaml.Shapes, not Controls. An Ellipse's look
                // comes from its Fill and Stroke, so a state colour has to be set through those
                // properties.
                this.CopyMainDot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                break;
            case 164:
                this.CopyMainState = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 165:
                // StopCopyButton is a HyperlinkButton that is stored and given StopCopy_Click. The
                // cast to HyperlinkButton reaches the same Click event that buttons expose.
                this.StopCopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.HyperlinkButton)this.StopCopyButton).Click += this.StopCopy_Click;
                break;
            case 166:
                this.DuplicatesText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 167:
                this.CopiesList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 168:
                this.AccountPcsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 169:
                this.StrayPairingsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 170:
                this.DuplicatesError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 171:
                // UpgradeLink is stored and wired, so code can hide it while its clicks still go
                // to UpgradeLink_Click.
                this.UpgradeLink = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.HyperlinkButton)this.UpgradeLink).Click += this.UpgradeLink_Click;
                break;
            case 172:
                // CopyCodePanel, CopyCodeShown and CopyCodeCountdown at ids 172 to 174 are only
                // referenced. CopyCodeShown is a TextBox with no TextChanged handler, so edits to
                // it reach no code here.
                this.CopyCodePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 173:
                this.CopyCodeShown = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 174:
                this.CopyCodeCountdown = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 175:
                // StrayPairingsList is followed by RemoveStrayPairing_Click at id 177. Id 176 has
                // no case.
                this.StrayPairingsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 177:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target).Click += this.RemoveStrayPairing_Click;
                break;
            case 178:
                // AccountPcsList is followed by handlers at ids 181 and 182, while ids 179 and 180
                // have no case. MakeCopyMain_Click and RemoveCopy_Click are attached to
                // HyperlinkButtons without fields.
                this.AccountPcsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 181:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target).Click += this.MakeCopyMain_Click;
                break;
            case 182:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target).Click += this.RemoveCopy_Click;
                break;
            case 183:
                // AddCopyButton is kept as a field, unlike most action buttons here, so code can
                // change its state while AddCopy_Click still receives clicks.
                this.AddCopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.AddCopyButton).Click += this.AddCopy_Click;
                break;
            case 184:
                // StorageBar, StorageText, StorageDetail and StoragePercentText at ids 184 to 187
                // are written by other members. Code that shows a percentage has to keep the bar's
                // Value and StoragePercentText in agreement itself.
                this.StorageBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 185:
                this.StorageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 186:
                this.StorageDetail = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 187:
                this.StoragePercentText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 188:
                // The home actions at ids 188 to 191 are attached without fields. OpenDrive_Click
                // sits on a Button, while OpenDriveInApp_Click sits on a HyperlinkButton.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.AddHomeFolder_Click;
                break;
            case 189:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenDrive_Click;
                break;
            case 190:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target).Click += this.OpenDriveInApp_Click;
                break;
            case 191:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenPhotos_Click;
                break;
            case 192:
                // DriveWarningBadge is wired like the badges at ids 8 and 9: a Border made
                // tappable through UIElement.Tapped.
                this.DriveWarningBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.DriveWarningBadge).Tapped += this.DriveWarningBadge_Tapped;
                break;
            case 193:
                this.PhotosCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 194:
                // FirewallFixButton is stored as well as wired, separately from FirewallBar at id
                // 143. Hiding the bar does not by itself change the button.
                this.FirewallFixButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.FirewallFixButton).Click += this.FirewallFix_Click;
                break;
            case 195:
                // StatusText, WelcomeText and ServerText at ids 195 to 197 are only referenced,
                // and their text is written elsewhere.
                this.StatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 196:
                this.WelcomeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 197:
                this.ServerText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 198:
                // ActivityPanel, ActivityText and ActivityBar at ids 198 to 200 let code show
                // activity by filling the text and bar and revealing the panel.
                this.ActivityPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 199:
                this.ActivityText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 200:
                this.ActivityBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 201:
                // WifiButton gets a field and a handler. WifiIcon, WifiText and WifiInfoIcon at
                // ids 207 to 209 are stored separately, so each of them can be updated on its own.
                this.WifiButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.WifiButton).Click += this.WifiButton_Click;
                break;
            case 202:
                // This is the second button wired to SwitchProfile_Click, after
                // SwitchProfileSettings at id 46.
                this.SwitchProfileSidebar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.SwitchProfileSidebar).Click += this.SwitchProfile_Click;
                break;
            case 203:
                // SignOutButton is kept as a field, so code can disable or hide it while clicks
                // still reach SignOutButton_Click.
                this.SignOutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.SignOutButton).Click += this.SignOutButton_Click;
                break;
            case 204:
                // OpenChat_Click, SettingsButton_Click and LockProfile_Click at ids 204 to 206 are
                // attached to buttons without fields.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenChat_Click;
                break;
            case 205:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.SettingsButton_Click;
                break;
            case 206:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.LockProfile_Click;
                break;
            case 207:
                this.WifiIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 208:
                this.WifiText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 209:
                this.WifiInfoIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 210:
                // AddPhoneCard, PairedPhonesPanel, NoPhonesText and PhonesList at ids 210 to 213
                // are only referenced. PhonesList gets no ItemClick handler, and id 214 has no
                // case.
                this.AddPhoneCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 211:
                this.PairedPhonesPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 212:
                this.NoPhonesText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 213:
                this.PhonesList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 215:
                // SpeedTest_Click sits on a HyperlinkButton and SendToPhone_Click at id 216 on a
                // Button. Neither button has a field.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target).Click += this.SpeedTest_Click;
                break;
            case 216:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.SendToPhone_Click;
                break;
            case 217:
                // HotspotButton and QrButton at ids 217 and 218 are both kept as fields, so code
                // can change their state while clicks still reach their handlers.
                this.HotspotButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.HotspotButton).Click += this.HotspotButton_Click;
                break;
            case 218:
                this.QrButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.QrButton).Click += this.QrButton_Click;
                break;
            case 219:
                // QrBox, QrCountdown and QrImage at ids 219 to 221 are only referenced. An Image
                // shows whatever Source is assigned to it, and nothing here assigns one.
                this.QrBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 220:
                this.QrCountdown = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 221:
                this.QrImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 222:
                // SidebarTitle and SidebarSubtitle are only referenced, and their text is written
                // elsewhere.
                this.SidebarTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 223:
                this.SidebarSubtitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 224:
                // RoleError and RoleChoice at ids 224 and 225 are InfoBar and StackPanel
                // references that code can show or hide.
                this.RoleError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 225:
                this.RoleChoice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 226:
                this.CopyLink = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 227:
                // CopyCodeBox is a TextBox with no handler attached. Its Text is only seen when
                // code reads it through this field, for example from ConnectCopy_Click.
                this.CopyCodeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 228:
                this.CopyError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 229:
                // ConnectCopyButton is stored as well as wired, so code can disable it while
                // ConnectCopy_Click is still working.
                this.ConnectCopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.ConnectCopyButton).Click += this.ConnectCopy_Click;
                break;
            case 230:
                // RoleBack_Click, RoleCopy_Click and RoleMain_Click at ids 230, 232 and 233 are
                // attached to buttons without fields. RolePlanNote at id 231 sits between them.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RoleBack_Click;
                break;
            case 231:
                this.RolePlanNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 232:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RoleCopy_Click;
                break;
            case 233:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RoleMain_Click;
                break;
            case 234:
                this.ProfileError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 235:
                // The cast here is to GridView itself, which inherits ItemClick from ListViewBase.
                // As with DriveList, the event is raised only when IsItemClickEnabled is true. Id
                // 236 has no case.
                this.ProfileList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.GridView>(target);
                ((global::Microsoft.UI.Xaml.Controls.GridView)this.ProfileList).ItemClick += this.ProfileList_ItemClick;
                break;
            case 237:
                // WizBack and WizNext are kept as fields, so code can enable, hide or relabel them
                // for each step while clicks still reach WizBack_Click and WizNext_Click.
                this.WizBack = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.WizBack).Click += this.WizBack_Click;
                break;
            case 238:
                this.WizNext = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.WizNext).Click += this.WizNext_Click;
                break;
            case 239:
                // The steps are separate fields rather than an array, as are WizDot0 to WizDot2 at
                // ids 257 to 259. Code that picks a step by number has to map each index to its
                // field itself.
                this.WizStep0 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 240:
                this.WizStep1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 241:
                this.WizStep2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 242:
                // WizFinishError and WizBackupError at id 246 are two separate InfoBars, so an
                // error on one step does not appear on the other.
                this.WizFinishError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 243:
                this.WizSummaryBackups = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 244:
                this.WizSummaryRoot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 245:
                // SetupDiagram is a type from this app's own namespace. WizDiagram1 arrives at id
                // 245, before WizDiagram0 at id 252, so for a moment only one of the two fields is
                // set.
                this.WizDiagram1 = global::WinRT.CastExtensions.As<global::FileSyncClient.SetupDiagram>(target);
                break;
            case 246:
                this.WizBackupError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 247:
                this.WizNoBackup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 248:
                this.WizBackupList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 249:
                // WizAddBackup_Click and WizRemoveBackup_Click at ids 249 and 251 are attached
                // without fields. Id 250 between them has no case.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.WizAddBackup_Click;
                break;
            case 251:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.WizRemoveBackup_Click;
                break;
            case 252:
                this.WizDiagram0 = global::WinRT.CastExtensions.As<global::FileSyncClient.SetupDiagram>(target);
                break;
            case 253:
                this.WizRootNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 254:
                // WizChooseRoot_Click is attached to a button without a field. WizRootText and
                // WizRootInfo at ids 255 and 256 are stored so that code can show the chosen
                // location.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.WizChooseRoot_Click;
                break;
            case 255:
                this.WizRootText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 256:
                this.WizRootInfo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 257:
                this.WizDot0 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                break;
            case 258:
                this.WizDot1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                break;
            case 259:
                this.WizDot2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                break;
            case 260:
                // LoginContent and LoginCards at ids 260 and 261 are grids inside the login
                // screen. They are kept as references.
                this.LoginContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 261:
                this.LoginCards = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 262:
                // KeepSignedInBox is a CheckBox with no handler attached here, so its IsChecked
                // value is only seen when code reads it.
                this.KeepSignedInBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                break;
            case 263:
                this.KeepSignedInNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 264:
                // A ColumnDefinition is not a visual element, but it still gets an id. Holding it
                // lets code change the column's Width at run time.
                this.LoginCol2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 265:
                // LoginQrCard and LoginEmailCard at ids 265 and 266 are Borders kept so that code
                // can show or hide either one.
                this.LoginQrCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 266:
                this.LoginEmailCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 267:
                this.EmailBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 268:
                // PasswordBox keeps its text in Password, not Text. No handler is attached to it
                // or to EmailBox at id 267.
                this.PasswordBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PasswordBox>(target);
                break;
            case 269:
                this.LoginError = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 270:
                this.LoginButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.LoginButton).Click += this.LoginButton_Click;
                break;
            case 271:
                this.GoogleBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 272:
                // ForgotPassword_Click and SignUp_Click at ids 272 and 273 are attached to
                // HyperlinkButtons without fields.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target).Click += this.ForgotPassword_Click;
                break;
            case 273:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target).Click += this.SignUp_Click;
                break;
            case 274:
                // GoogleButton is stored and wired. GoogleBox at id 271 is a separate StackPanel
                // reference.
                this.GoogleButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.GoogleButton).Click += this.GoogleButton_Click;
                break;
            case 275:
                this.LinkQrFrame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 276:
                this.LinkQrStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 277:
                // Here Click is reached through ButtonBase, the common base class of Button and
                // HyperlinkButton where Click is declared. The other HyperlinkButton cases
                // subscribe through the derived type and reach the same event.
                this.LinkQrRefresh = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LinkQrRefresh).Click += this.LinkQrRefresh_Click;
                break;
            case 278:
                this.LinkQrImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 279:
                this.LinkQrOff = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 280:
                // LinkQrImage, LinkQrOff and LinkQrBusy at ids 278 to 280 are an Image, a FontIcon
                // and a ProgressRing. They are kept so that code can show one of them at a time.
                this.LinkQrBusy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                break;
            case 281:
                this.LoginBack = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.LoginBack).Click += this.LoginBack_Click;
                break;
            case 282:
                // LoginTitle and LoginLead at ids 282 and 283 are the last cases. Their text is
                // set through these fields.
                this.LoginTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 283:
                this.LoginLead = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
        }
        // This runs after the switch on every call, including calls whose id has no case. It
        // becomes true on the first call, not only after every element has arrived, so it cannot
        // show whether all fields are filled.
        this._contentLoaded = true;
    }
}

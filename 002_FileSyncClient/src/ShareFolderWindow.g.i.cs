namespace FileSyncClient;

// The XAML compiler's half of ShareFolderWindow, written as source (see BUILD.md, "XAML: no markup compiler").
// ShareFolderWindow.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class ShareFolderWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.TextBlock HeadText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PathText;
    private global::Microsoft.UI.Xaml.Controls.StackPanel OptionsPanel;
    private global::Microsoft.UI.Xaml.Controls.ComboBox TimeBox;
    private global::Microsoft.UI.Xaml.Controls.PasswordBox PassBox;
    private global::Microsoft.UI.Xaml.Controls.CheckBox StripBox;
    private global::Microsoft.UI.Xaml.Controls.InfoBar Note;
    private global::Microsoft.UI.Xaml.Controls.Button MakeButton;
    private global::Microsoft.UI.Xaml.Controls.StackPanel DonePanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DoneText;
    private global::Microsoft.UI.Xaml.Controls.TextBox LinkBox;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CopiedText;
    private global::Microsoft.UI.Xaml.Controls.Button CopyButton;
    private bool _contentLoaded;

    /// <summary>
    /// Loads ShareFolderWindow.xaml into this window. Connect runs during the load, so every field
    /// below is set when this returns.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///ShareFolderWindow.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    /// <summary>
    /// Called while the markup loads, once for each element with an x:ConnectionId, with the live
    /// object: each case stores the element in its field, hooks its handlers, or both.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 2:
                this.HeadText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 3:
                this.PathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 4:
                this.OptionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 5:
                this.TimeBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 6:
                this.PassBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PasswordBox>(target);
                break;
            case 7:
                this.StripBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                break;
            case 8:
                this.Note = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 9:
                this.MakeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MakeButton).Click += this.Make_Click;
                break;
            case 10:
                this.DonePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 11:
                this.DoneText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 12:
                this.LinkBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 13:
                this.CopiedText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 14:
                this.CopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CopyButton).Click += this.Copy_Click;
                break;
            case 15:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Links_Click;
                break;
            case 16:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Close_Click;
                break;
        }
        this._contentLoaded = true;
    }

    /// <summary>
    /// The markup has no x:Bind, so no element needs a binding connector.
    /// </summary>
    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
        return returnValue;
    }
}

namespace FileSyncClient;

// The XAML compiler's half of LinkToastWindow, written as source (see BUILD.md, "XAML: no markup compiler").
// LinkToastWindow.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class LinkToastWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.Grid Root;
    private global::Microsoft.UI.Xaml.Controls.Image AppIcon;
    private global::Microsoft.UI.Xaml.Controls.TextBlock HeaderText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock FromText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock TitleText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LinkText;
    private global::Microsoft.UI.Xaml.Controls.Button CopyButton;
    private global::Microsoft.UI.Xaml.Controls.Button OpenLinkButton;
    private global::Microsoft.UI.Xaml.Controls.Button OpenButton;
    private bool _contentLoaded;

    /// <summary>
    /// Loads LinkToastWindow.xaml into this window. Connect runs during the load, so every field
    /// below is set when this returns.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///LinkToastWindow.xaml");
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
                this.Root = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.Root).PointerEntered += this.Root_PointerEntered;
                ((global::Microsoft.UI.Xaml.UIElement)this.Root).PointerExited += this.Root_PointerExited;
                break;
            case 3:
                this.AppIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 4:
                this.HeaderText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 5:
                this.FromText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 6:
                this.TitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 7:
                this.LinkText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 8:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.SeeAll_Click;
                break;
            case 9:
                this.CopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CopyButton).Click += this.Copy_Click;
                break;
            case 10:
                this.OpenLinkButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OpenLinkButton).Click += this.OpenLink_Click;
                break;
            case 11:
                this.OpenButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.OpenButton).Click += this.Open_Click;
                break;
            case 12:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.No_Click;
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

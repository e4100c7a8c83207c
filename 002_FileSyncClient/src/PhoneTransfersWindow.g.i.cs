namespace FileSyncClient;

// The XAML compiler's half of PhoneTransfersWindow, written as source (see BUILD.md, "XAML: no markup compiler").
// PhoneTransfersWindow.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class PhoneTransfersWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.Grid Root;
    private global::Microsoft.UI.Xaml.Controls.Border ReadyBar;
    private global::Microsoft.UI.Xaml.Controls.FontIcon ReadyIcon;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WhatText;
    private global::Microsoft.UI.Xaml.Controls.Button ClearReadyButton;
    private global::Microsoft.UI.Xaml.Controls.Button UploadButton;
    private global::Microsoft.UI.Xaml.Controls.Button LinksButton;
    private global::Microsoft.UI.Xaml.Controls.StackPanel DevicesPanel;
    private global::Microsoft.UI.Xaml.Controls.Button AllButton;
    private global::Microsoft.UI.Xaml.Controls.ItemsRepeater PhoneCards;
    private global::Microsoft.UI.Xaml.Controls.TextBlock NoPhones;
    private global::Microsoft.UI.Xaml.Controls.StackPanel NearbySection;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LookedText;
    private global::Microsoft.UI.Xaml.Controls.Button LookAgainButton;
    private global::Microsoft.UI.Xaml.Controls.ItemsRepeater NearbyCards;
    private global::Microsoft.UI.Xaml.Controls.TextBlock NearbyEmpty;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar Busy;
    private global::Microsoft.UI.Xaml.Controls.TextBlock BusyText;
    private global::Microsoft.UI.Xaml.Controls.Button CancelNearbyButton;
    private global::Microsoft.UI.Xaml.Controls.InfoBar Result;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl ActiveList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock EmptyText;
    private global::Microsoft.UI.Xaml.Controls.ListView ItemList;
    private global::Microsoft.UI.Xaml.Controls.Expander OlderExpander;
    private global::Microsoft.UI.Xaml.Controls.ListView OlderList;
    private bool _contentLoaded;

    /// <summary>
    /// Loads PhoneTransfersWindow.xaml into this window. Connect runs during the load, so every
    /// field below is set when this returns. The buttons in the three templates are connected again
    /// each time a row is made from a template, so their handlers learn the row from the sender.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///PhoneTransfersWindow.xaml");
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
                ((global::Microsoft.UI.Xaml.UIElement)this.Root).DragOver += this.Root_DragOver;
                ((global::Microsoft.UI.Xaml.UIElement)this.Root).Drop += this.Root_Drop;
                break;
            case 3:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Open_Click;
                break;
            case 4:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Copy_Click;
                break;
            case 5:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Folder_Click;
                break;
            case 6:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Remove_Click;
                break;
            case 7:
                // Pause, Resume (8) and Cancel (9) are named inside ActiveTemplate, so they get no field;
                // Control_Click tells them apart by the sender's Name.
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Control_Click;
                break;
            case 8:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Control_Click;
                break;
            case 9:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Control_Click;
                break;
            case 10:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Fast_Click;
                break;
            case 11:
                this.ReadyBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 12:
                this.ReadyIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 13:
                this.WhatText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 14:
                this.ClearReadyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearReadyButton).Click += this.ClearReady_Click;
                break;
            case 15:
                this.UploadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.UploadButton).Click += this.Upload_Click;
                break;
            case 16:
                this.LinksButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LinksButton).Click += this.Links_Click;
                break;
            case 17:
                this.DevicesPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 18:
                this.AllButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AllButton).Click += this.All_Click;
                break;
            case 19:
                this.PhoneCards = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsRepeater>(target);
                break;
            case 20:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.PhoneCard_Click;
                break;
            case 21:
                this.NoPhones = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 22:
                this.NearbySection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 23:
                this.LookedText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 24:
                this.LookAgainButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LookAgainButton).Click += this.LookAgain_Click;
                break;
            case 25:
                this.NearbyCards = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsRepeater>(target);
                break;
            case 26:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.NearbyCard_Click;
                break;
            case 27:
                this.NearbyEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 28:
                this.Busy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 29:
                this.BusyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 30:
                this.CancelNearbyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CancelNearbyButton).Click += this.CancelNearby_Click;
                break;
            case 31:
                this.Result = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 32:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ClearAll_Click;
                break;
            case 33:
                this.ActiveList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 34:
                this.EmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 35:
                this.ItemList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 36:
                this.OlderExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                break;
            case 37:
                this.OlderList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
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

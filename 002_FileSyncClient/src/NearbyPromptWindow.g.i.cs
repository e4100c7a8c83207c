namespace FileSyncClient;

// The XAML compiler's half of NearbyPromptWindow, written as source (see BUILD.md, "XAML: no markup compiler").
// NearbyPromptWindow.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class NearbyPromptWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.Grid Root;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WhoText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WhatText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock IdText;
    private global::Microsoft.UI.Xaml.Controls.StackPanel FilesPanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WarnText;
    private global::Microsoft.UI.Xaml.Controls.CheckBox AlwaysBox;
    private global::Microsoft.UI.Xaml.Controls.Button AcceptButton;
    private global::Microsoft.UI.Xaml.Controls.ProgressBar Left;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LeftText;
    private global::Microsoft.UI.Xaml.Controls.Image AppIcon;
    private bool _contentLoaded;

    /// <summary>
    /// Loads NearbyPromptWindow.xaml into this window. Connect runs during the load, so every
    /// field below is set when this returns.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///NearbyPromptWindow.xaml");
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
                break;
            case 3:
                this.WhoText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 4:
                this.WhatText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 5:
                this.IdText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 6:
                this.FilesPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 7:
                this.WarnText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 8:
                this.AlwaysBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                break;
            case 9:
                this.AcceptButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AcceptButton).Click += this.Accept_Click;
                break;
            case 10:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Decline_Click;
                break;
            case 11:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Block_Click;
                break;
            case 12:
                this.Left = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 13:
                this.LeftText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 14:
                this.AppIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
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

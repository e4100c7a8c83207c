namespace FileSyncClient;

// The XAML compiler's half of ExtensionPromo, written as source (see BUILD.md, "XAML: no markup compiler").
// ExtensionPromo.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class ExtensionPromo : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.Border Ring;
    private global::Microsoft.UI.Xaml.Media.ScaleTransform RingScale;
    private global::Microsoft.UI.Xaml.Controls.Button PromoButton;
    private global::Microsoft.UI.Xaml.Controls.Button CloseButton;
    private bool _contentLoaded;

    /// <summary>
    /// Loads ExtensionPromo.xaml into this control. Connect runs during the load, so Ring and
    /// RingScale are set when this returns, before the pulse is aimed at them.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///ExtensionPromo.xaml");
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
                this.Ring = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 3:
                this.RingScale = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.ScaleTransform>(target);
                break;
            case 4:
                this.PromoButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PromoButton).Click += this.PromoButton_Click;
                break;
            case 5:
                this.CloseButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CloseButton).Click += this.CloseButton_Click;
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

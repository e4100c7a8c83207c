namespace FileSyncClient;

// The XAML compiler's half of NetworkDiagnosticsWindow, written as source (see BUILD.md, "XAML: no markup compiler").
// NetworkDiagnosticsWindow.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class NetworkDiagnosticsWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.StackPanel Body;
    private global::Microsoft.UI.Xaml.Controls.Button MeasureButton;
    private bool _contentLoaded;

    /// <summary>
    /// Loads NetworkDiagnosticsWindow.xaml into this window. Connect runs during the load, so Body
    /// is set when this returns, before the sections are added to it.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///NetworkDiagnosticsWindow.xaml");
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
                this.Body = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 3:
                this.MeasureButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MeasureButton).Click += this.Measure_Click;
                break;
            case 4:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Copy_Click;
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

namespace FileSyncClient;

// The XAML compiler's half of AndroidIcon, written as source (see BUILD.md, "XAML: no markup compiler").
// AndroidIcon.xaml has content only: no element is named or has a handler, so Connect has no case.
partial class AndroidIcon : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private bool _contentLoaded;

    /// <summary>
    /// Loads AndroidIcon.xaml into this control.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///AndroidIcon.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    /// <summary>
    /// Called while the markup loads, once for each element with an x:ConnectionId. The markup has
    /// none, so there is nothing to store or hook.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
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

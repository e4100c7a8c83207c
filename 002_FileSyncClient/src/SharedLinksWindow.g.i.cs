namespace FileSyncClient;

// The XAML compiler's half of SharedLinksWindow, written as source (see BUILD.md, "XAML: no markup compiler").
// SharedLinksWindow.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class SharedLinksWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.ListView LinkList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock EmptyText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock WhoText;
    private global::Microsoft.UI.Xaml.Controls.InfoBar Note;
    private bool _contentLoaded;

    /// <summary>
    /// Loads SharedLinksWindow.xaml into this window. Connect runs during the load, so every field
    /// below is set when this returns. The two buttons in the row template are connected again for
    /// each row, so their handlers learn the link from the sender's Tag.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///SharedLinksWindow.xaml");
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
                this.LinkList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                break;
            case 3:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Copy_Click;
                break;
            case 4:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Remove_Click;
                break;
            case 5:
                this.EmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 6:
                this.WhoText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 7:
                this.Note = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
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

namespace FileSyncClient;

// The XAML compiler's half of ChatWindow, written as source (see BUILD.md, "XAML: no markup compiler").
// ChatWindow.xaml carries an x:ConnectionId on each element that Connect below handles.
partial class ChatWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private global::Microsoft.UI.Xaml.Controls.ListView ConversationList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ChatTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ChatSubtitle;
    private global::Microsoft.UI.Xaml.Controls.ListView MessageList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock EmptyText;
    private global::Microsoft.UI.Xaml.Controls.Button AttachButton;
    private global::Microsoft.UI.Xaml.Controls.TextBox InputBox;
    private global::Microsoft.UI.Xaml.Controls.Button SendButton;
    private bool _contentLoaded;

    /// <summary>
    /// Loads ChatWindow.xaml into this window. Connect runs during the load, so every field below
    /// is set when this returns.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///ChatWindow.xaml");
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
                this.ConversationList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ConversationList).SelectionChanged += this.ConversationList_SelectionChanged;
                break;
            case 3:
                this.ChatTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 4:
                this.ChatSubtitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 5:
                this.MessageList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.MessageList).ItemClick += this.MessageList_ItemClick;
                break;
            case 6:
                this.EmptyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 7:
                this.AttachButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AttachButton).Click += this.Attach_Click;
                break;
            case 8:
                this.InputBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                ((global::Microsoft.UI.Xaml.UIElement)this.InputBox).KeyDown += this.InputBox_KeyDown;
                break;
            case 9:
                this.SendButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SendButton).Click += this.Send_Click;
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

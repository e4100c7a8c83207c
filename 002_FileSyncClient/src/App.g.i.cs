namespace FileSyncClient;

// The XAML compiler's half of App, written as source (see BUILD.md, "XAML: no markup compiler"):
// InitializeComponent, which loads App.xaml, the program's entry point, and App's metadata provider.

#if !DISABLE_XAML_GENERATED_MAIN
/// <summary>
/// Program class
/// </summary>
public static class Program
{
    /// <summary>
    /// The entry point. Application.Start runs the XAML message loop on this thread; its callback
    /// gives the thread a DispatcherQueueSynchronizationContext, so an await in the app comes back
    /// on the UI thread, and then creates App, whose OnLaunched opens the window.
    /// </summary>
    [global::System.STAThreadAttribute]
    static void Main(string[] args)
    {
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) =>
        {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
#endif

partial class App : global::Microsoft.UI.Xaml.Application
{
    private bool _contentLoaded;

    /// <summary>
    /// Loads App.xaml: WinUI's control resources and the app's own brushes.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;

        _contentLoaded = true;

        global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);

#if DEBUG && !DISABLE_XAML_GENERATED_BREAK_ON_UNHANDLED_EXCEPTION
        UnhandledException += (sender, e) =>
        {
            if (global::System.Diagnostics.Debugger.IsAttached) global::System.Diagnostics.Debugger.Break();
        };
#endif
    }
}

/// <summary>
/// App hands the XAML parser the program's metadata provider: the program's own types the markup
/// names, and through it the WinUI controls library's types.
/// </summary>
partial class App : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    private global::FileSyncClient.FileSyncClient_XamlTypeInfo.XamlMetaDataProvider __appProvider;
    private global::FileSyncClient.FileSyncClient_XamlTypeInfo.XamlMetaDataProvider _AppProvider
    {
        get
        {
            if (__appProvider == null)
            {
                __appProvider = new global::FileSyncClient.FileSyncClient_XamlTypeInfo.XamlMetaDataProvider();
            }
            return __appProvider;
        }
    }

    /// <summary>
    /// GetXamlType(Type)
    /// </summary>
    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
    {
        return _AppProvider.GetXamlType(type);
    }

    /// <summary>
    /// GetXamlType(String)
    /// </summary>
    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
    {
        return _AppProvider.GetXamlType(fullName);
    }

    /// <summary>
    /// GetXmlnsDefinitions()
    /// </summary>
    public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return _AppProvider.GetXmlnsDefinitions();
    }
}

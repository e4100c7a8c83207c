#pragma warning disable 1591

namespace FileSyncClient.FileSyncClient_XamlTypeInfo
{
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::System;

    // Class delegates
    internal delegate object Activator();
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate object CreateFromStringMethod(string args);
    internal delegate object Getter(object instance);
    internal delegate void Setter(object instance, object value);
    internal delegate void StaticInitializer();
}

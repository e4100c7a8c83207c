/*
 * Answers the XAML parser's type lookups for the app. The public provider makes one
 * XamlTypeInfoProvider on first use and sends both kinds of lookup to it. That provider checks its
 * cache, then its parallel name and type tables, and builds a record for a match; for anything
 * else it asks the controls library's provider. Whatever is found is cached under both its name
 * and its type. Records for the program's controls are XamlUserType objects whose base is the
 * UserControl record, which is fetched through the same lookup while the first record is being
 * built.
 */
#pragma warning disable 1591

// The rest of the markup compiler's XamlTypeInfo.g.cs, written as source (see BUILD.md, "XAML: no
// markup compiler"): the metadata provider App hands the XAML parser. It knows the program's own
// types that the markup names (MainWindow.xaml's local:ExtensionPromo and local:SetupDiagram) and
// passes every other name to the WinUI controls library's provider (XamlControlsResources and the
// rest). Nothing here runs until the parser asks for a type.
namespace FileSyncClient.FileSyncClient_XamlTypeInfo
{
    using global::System;
    using global::System.Collections.Generic;

    /// <summary>
    /// Main class for providing metadata for the app
    /// </summary>
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Built on first use by Provider. Every later lookup goes through this same instance, so
        /// its caches last as long as this metadata provider does.
        /// </summary>
        private XamlTypeInfoProvider _provider = null;

        private XamlTypeInfoProvider Provider
        {
            get
            {
                if (_provider == null)
                {
                    _provider = new XamlTypeInfoProvider();
                }
                return _provider;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        /// <summary>
        /// No XML namespace prefixes are mapped here, so this always returns an empty array and
        /// never null.
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }

    internal partial class XamlTypeInfoProvider
    {
        // The program's types the markup names, and the system type they derive from.
        private const int TypeCount = 3;
        /// <summary>
        /// Parallel to _typeTable: the index found in either table is the case CreateXamlType
        /// switches on. A new entry needs the same position in both tables and a matching case.
        /// </summary>
        private readonly string[] _typeNameTable =
        {
            "FileSyncClient.ExtensionPromo",
            "FileSyncClient.SetupDiagram",
            "Microsoft.UI.Xaml.Controls.UserControl",
        };
        private readonly global::System.Type[] _typeTable =
        {
            typeof(global::FileSyncClient.ExtensionPromo),
            typeof(global::FileSyncClient.SetupDiagram),
            typeof(global::Microsoft.UI.Xaml.Controls.UserControl),
        };

        /// <summary>
        /// Both caches hold the same records, because each found type is stored under its name and
        /// under its type; a record found by one key is then found by the other. Only non-null
        /// results are stored, so an unknown name is looked up again on every call.
        /// </summary>
        private readonly Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        private readonly Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType = new Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        /// <summary>
        /// Created by OtherProviders only when a lookup first misses both tables.
        /// </summary>
        private List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            // Both lookup methods lock this one dictionary, so a single lock guards both caches. A
            // C# lock lets the thread that holds it enter again, and CreateXamlType needs that: it
            // looks up the base type while this lock is held.
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                // IndexOf compares types with Equals, so only these exact three types match. A
                // type derived from one of them goes to the other providers.
                int typeIndex = global::System.Array.IndexOf(_typeTable, type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType == null)
                {
                    xamlType = CheckOtherMetadataProvidersForType(type);
                }
                if (xamlType != null)
                {
                    // For a table hit, FullName is the same string as the table entry, so the
                    // later name lookup hits this cache.
                    _xamlTypeCacheByName[xamlType.FullName] = xamlType;
                    _xamlTypeCacheByType[type] = xamlType;
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            // A null or empty name returns null at once, without taking the lock or asking the
            // other providers.
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            // This is the same lock object as in GetXamlTypeByType, because both methods write
            // both caches.
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = global::System.Array.IndexOf(_typeNameTable, typeName);
                if (typeIndex != -1)
                {
                    // Trace for "FileSyncClient.ExtensionPromo": the index is 0. CreateXamlType
                    // then asks this method for "Microsoft.UI.Xaml.Controls.UserControl", which
                    // finds index 2. That call caches a XamlSystemBaseType under that name and
                    // type and returns it as the base of the new record.
                    xamlType = CreateXamlType(typeIndex);
                }
                if (xamlType == null)
                {
                    xamlType = CheckOtherMetadataProvidersForName(typeName);
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName[typeName] = xamlType;
                    // The type key comes from the record itself, so a record from the other
                    // providers is cached under whatever type it reports.
                    _xamlTypeCacheByType[xamlType.UnderlyingType] = xamlType;
                }
            }
            return xamlType;
        }

        /// <summary>
        /// Callers pass only indexes that IndexOf found, 0 to 2. Any other index falls through to
        /// null, and the caller then asks the other providers.
        /// </summary>
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            string typeName = _typeNameTable[typeIndex];
            global::System.Type type = _typeTable[typeIndex];
            switch (typeIndex)
            {
                case 0:   //  FileSyncClient.ExtensionPromo
                    // The base comes through the cached lookup, so ExtensionPromo and SetupDiagram
                    // share one UserControl record.
                    return new XamlUserType(typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"))
                    {
                        Activator = () => new global::FileSyncClient.ExtensionPromo(),
                    };
                case 1:   //  FileSyncClient.SetupDiagram
                    return new XamlUserType(typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"))
                    {
                        Activator = () => new global::FileSyncClient.SetupDiagram(),
                    };
                case 2:   //  Microsoft.UI.Xaml.Controls.UserControl
                    return new XamlSystemBaseType(typeName, type);
            }
            return null;
        }

        // The WinUI controls library (XamlControlsResources and the controls it styles).
        private List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    _otherProviders = new List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    // Only one provider is listed. The two Check methods return the first non-null
                    // answer in list order, so a provider added later is asked only when the
                    // earlier ones return null.
                    _otherProviders.Add(new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider());
                }
                return _otherProviders;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = xmp.GetXamlType(typeName);
                if (xamlType != null)
                {
                    return xamlType;
                }
            }
            return null;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = xmp.GetXamlType(type);
                if (xamlType != null)
                {
                    return xamlType;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A framework type the program's types derive from: the parser takes its name and type and
    /// looks the rest up in the framework itself.
    /// </summary>
    internal partial class XamlSystemBaseType : global::Microsoft.UI.Xaml.Markup.IXamlType
    {
        private readonly string _fullName;
        private readonly global::System.Type _underlyingType;

        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName { get { return _fullName; } }

        public global::System.Type UnderlyingType
        {
            get
            {
                return _underlyingType;
            }
        }

        /// <summary>
        /// Every member past the name and type throws NotImplementedException here. XamlUserType
        /// overrides all of them, so these bodies stay in effect only on the UserControl record
        /// built for index 2.
        /// </summary>
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType BaseType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) { throw new global::System.NotImplementedException(); }
        virtual public bool IsArray { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsCollection { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsConstructible { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsDictionary { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsMarkupExtension { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsBindable { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType ItemType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType KeyType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType { get { throw new global::System.NotImplementedException(); } }
        virtual public object ActivateInstance() { throw new global::System.NotImplementedException(); }
        virtual public void AddToMap(object instance, object key, object item) { throw new global::System.NotImplementedException(); }
        virtual public void AddToVector(object instance, object item) { throw new global::System.NotImplementedException(); }
        virtual public void RunInitializer() { throw new global::System.NotImplementedException(); }
        virtual public object CreateFromString(string input) { throw new global::System.NotImplementedException(); }
    }

    /// <summary>
    /// One of the program's own types: made through its Activator, with no members of its own
    /// that the markup sets (the ones it sets come from its base type).
    /// </summary>
    internal partial class XamlUserType : XamlSystemBaseType
    {
        /// <summary>
        /// The UserControl record passed in by CreateXamlType, returned unchanged as BaseType.
        /// </summary>
        private readonly global::Microsoft.UI.Xaml.Markup.IXamlType _baseType;

        public XamlUserType(string fullName, global::System.Type fullType, global::Microsoft.UI.Xaml.Markup.IXamlType baseType)
            : base(fullName, fullType)
        {
            _baseType = baseType;
        }

        /// <summary>
        /// Set by CreateXamlType to a lambda that calls the control's parameterless constructor.
        /// </summary>
        public Activator Activator { get; set; }

        // --- Interface methods ----

        override public global::Microsoft.UI.Xaml.Markup.IXamlType BaseType { get { return _baseType; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty { get { return null; } }
        /// <summary>
        /// Returns null for every name: this record declares no members of its own.
        /// </summary>
        override public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) { return null; }
        override public bool IsArray { get { return false; } }
        override public bool IsCollection { get { return false; } }
        /// <summary>
        /// False only when Activator was never set. In that case ActivateInstance would throw
        /// NullReferenceException when it calls the null delegate.
        /// </summary>
        override public bool IsConstructible { get { return Activator != null; } }
        override public bool IsDictionary { get { return false; } }
        override public bool IsMarkupExtension { get { return false; } }
        override public bool IsBindable { get { return false; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType ItemType { get { return null; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType KeyType { get { return null; } }
        override public global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType { get { return null; } }

        /// <summary>
        /// Each call runs the Activator again, so every use of the type in markup gets a new
        /// control instance.
        /// </summary>
        override public object ActivateInstance()
        {
            return Activator();
        }

        override public void RunInitializer()
        {
            // Runs the underlying type's static constructor if it has not run yet. The runtime
            // runs a static constructor at most once, so repeated calls have no further effect.
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(UnderlyingType.TypeHandle);
        }
    }
}

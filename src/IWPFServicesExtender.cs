/*
 * Maps DevExpress WPF control instances to their display text. Each extender keeps a list of full
 * type names indexed by an enum, and Check resolves them lazily to System.Type through
 * WPFServices_Internal.FindType. GetObjectText then tests an object against those types in a fixed
 * order and reads a caption-like property by name through the shared services object. Slots in the
 * type table stay null until a Check resolves them. A true result means the object matched a known
 * type, even when the text found is null; false means no type matched.
 */
namespace RalneRex.TestComplete15.Hook
{
    using System.Windows;

    internal abstract class ExtenderBase<T> : IWPFServicesExtender where T : struct
    {
        private string[] _typeNames;
        /// <summary>
        /// The size is the numerically largest enum value plus one, since Enum.GetValues returns
        /// values sorted by value. For an enum numbered 0..5 that gives length 6, so every member
        /// cast to int is a valid index.
        /// </summary>
        private System.Type[] _types = new System.Type[System.Convert.ToInt32(System.Enum.GetValues(typeof(T)).GetValue(System.Enum.GetValues(typeof(T)).Length - 1)) + 1];
        /// <summary>
        /// Set only when one Check pass resolves every non-empty name; after that Check returns at
        /// once.
        /// </summary>
        private bool _loaded;
        protected WPFServices_Internal _services;

        protected ExtenderBase(WPFServices_Internal owner, string[] typeNames)
        {
            _typeNames = typeNames;
            _services = owner;  
        }

        public void Check()
        {
            if (_loaded)
                return;

            // i walks _types in step with _typeNames, so _types must be at least as long as the
            // name list.
            bool loaded = true;
            int i = 0;
            foreach (var typeName in _typeNames)
            {
                // Slots already resolved are kept, so a later Check retries only the names that
                // failed. Null or empty names are skipped and do not block loading, which leaves
                // their slot null.
                if (_types[i] == null && !string.IsNullOrEmpty(typeName))
                {
                    _types[i] = WPFServices_Internal.FindType(_typeNames[i]);
                    if (_types[i] == null)
                        loaded = false;
                }
                i++;
            }
            _loaded = loaded;
        }

        public bool Ready
        {
            get
            {
                return _loaded;
            }
        }

        /// <summary>
        /// Indexes by the enum's integer value and returns null for a slot whose name is empty or
        /// not yet found.
        /// </summary>
        public System.Type GetType(T typeId)
        {
            return _types[System.Convert.ToInt32(typeId)];
        }

        /// <summary>
        /// Returns true when obj is one of the handled types, even if text stays null; false leaves
        /// text null.
        /// </summary>
        public abstract bool GetObjectText(DependencyObject obj, out object text);

        /// <summary>
        /// Only MissingMethodException is turned into null, so an object lacking the named property
        /// reads as having no text. Any other exception from GetPropertyValue reaches the caller.
        /// </summary>
        protected object TryGetProperty(DependencyObject obj, string propertyName)
        {
            try
            {
                return _services.GetPropertyValue(obj, propertyName);
            }
            catch (System.MissingMethodException)
            {
                return null;
            }
        }
    }

    internal class DXCoreTypesExtender : ExtenderBase<DXCoreTypes>
    {
        private static readonly string[] TypeNames;
        static DXCoreTypesExtender()
        {
            // One slot per enum member, so the casts below stay in range only while the members
            // run from zero without gaps.
            TypeNames = new string[System.Enum.GetValues(typeof(DXCoreTypes)).Length];
            TypeNames[(int)DXCoreTypes.CheckEdit] = "DevExpress.Xpf.Editors.CheckEdit";
            TypeNames[(int)DXCoreTypes.BarControl] = "DevExpress.Xpf.Bars.BarControl";
            TypeNames[(int)DXCoreTypes.BarItemLinkControl] = "DevExpress.Xpf.Bars.BarItemLinkControl";
            TypeNames[(int)DXCoreTypes.BarItemLinkInfo] = "DevExpress.Xpf.Bars.BarItemLinkInfo";
            TypeNames[(int)DXCoreTypes.GalleryItemGroupControl] = "DevExpress.Xpf.Bars.GalleryItemGroupControl";
            TypeNames[(int)DXCoreTypes.GalleryItemControl] = "DevExpress.Xpf.Bars.GalleryItemControl";
        }

        public DXCoreTypesExtender(WPFServices_Internal services)
            : base(services, TypeNames)
        {
        }

        public override bool GetObjectText(DependencyObject obj, out object text)
        {
            text = null;
            // The checks run in this order and the first matching type wins, which matters if one
            // type derives from another.
            if (GetType(DXCoreTypes.CheckEdit).IsInstanceOfType(obj))
            {
                text = TryGetProperty(obj, "Content");
                return true;
            }
            if (GetType(DXCoreTypes.BarControl).IsInstanceOfType(obj))
            {
                // Bar and gallery controls carry their caption on a linked model object, so text
                // is read in two hops. A missing link leaves text null, but the object still
                // counts as handled.
                DependencyObject bar = TryGetProperty(obj, "Bar") as DependencyObject;
                if (bar != null)
                    text = TryGetProperty(bar, "Caption");
                return true;
            }
            if (GetType(DXCoreTypes.BarItemLinkControl).IsInstanceOfType(obj))
            {
                text = GetBarItemLinkControlText(obj);
                return true;
            }
            if (GetType(DXCoreTypes.BarItemLinkInfo).IsInstanceOfType(obj))
            {
                // Resolves the info's LinkControl and reuses the same Link-then-ActualContent path
                // as a BarItemLinkControl.
                DependencyObject control = TryGetProperty(obj, "LinkControl") as DependencyObject;
                if (control != null)
                    text = GetBarItemLinkControlText(control);
                return true;
            }
            if (GetType(DXCoreTypes.GalleryItemGroupControl).IsInstanceOfType(obj))
            {
                DependencyObject group = TryGetProperty(obj, "Group") as DependencyObject;
                if (group != null)
                    text = TryGetProperty(group, "Caption");
                return true;
            }
            if (GetType(DXCoreTypes.GalleryItemControl).IsInstanceOfType(obj))
            {
                DependencyObject item = TryGetProperty(obj, "Item") as DependencyObject;
                if (item != null)
                    text = TryGetProperty(item, "Caption");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Two hops: Link, then its ActualContent. Returns null if the control has no Link that is
        /// a DependencyObject.
        /// </summary>
        private object GetBarItemLinkControlText(DependencyObject linkControl)
        {
            DependencyObject link = TryGetProperty(linkControl, "Link") as DependencyObject;
            if (link == null)
                return null;
            return TryGetProperty(link, "ActualContent");
        }
    }

    internal class OldDXEditorsTypesExtender : ExtenderBase<OldDXEditorsTypes>
    {
        private static readonly string[] TypeNames;
        static OldDXEditorsTypesExtender()
        {
            TypeNames = new string[System.Enum.GetValues(typeof(OldDXEditorsTypes)).Length];
            // The single type here lives in the DevExpress.Wpf namespace rather than
            // DevExpress.Xpf, and its text comes straight from Content.
            TypeNames[(int)OldDXEditorsTypes.CheckEdit] = "DevExpress.Wpf.Editors.CheckEdit";
        }

        public OldDXEditorsTypesExtender(WPFServices_Internal services)
            : base(services, TypeNames)
        {
        }

        public override bool GetObjectText(DependencyObject obj, out object text)
        {
            text = null;
            if (GetType(OldDXEditorsTypes.CheckEdit).IsInstanceOfType(obj))
            {
                text = TryGetProperty(obj, "Content");
                return true;
            }
            return false;
        }
    }

    internal class OldDXBarsTypesExtender : ExtenderBase<OldDXBarsTypes>
    {
        private static readonly string[] TypeNames;
        static OldDXBarsTypesExtender()
        {
            TypeNames = new string[System.Enum.GetValues(typeof(OldDXBarsTypes)).Length];
            TypeNames[(int)OldDXBarsTypes.BarControl] = "DevExpress.Wpf.Bars.BarControl";
            TypeNames[(int)OldDXBarsTypes.BarItemLinkControl] = "DevExpress.Wpf.Bars.BarItemLinkControl";
        }

        public OldDXBarsTypesExtender(WPFServices_Internal services)
            : base(services, TypeNames)
        {
        }

        public override bool GetObjectText(DependencyObject obj, out object text)
        {
            text = null;
            if (GetType(OldDXBarsTypes.BarControl).IsInstanceOfType(obj))
            {
                DependencyObject bar = TryGetProperty(obj, "Bar") as DependencyObject;
                if (bar != null)
                    text = TryGetProperty(bar, "Caption");
                return true;
            }
            if (GetType(OldDXBarsTypes.BarItemLinkControl).IsInstanceOfType(obj))
            {
                // The same Link-then-ActualContent lookup that DXCoreTypesExtender uses for link
                // controls, written out inline.
                DependencyObject link = TryGetProperty(obj, "Link") as DependencyObject;
                if ( link == null )
                    text = null;
                else
                    text = TryGetProperty(link, "ActualContent");
                return true;
            }
            return false;
        }
    }

    internal class DXRibbonTypesExtender : ExtenderBase<DXRibbonTypes>
    {
        private static string[] TypeNames;
        static DXRibbonTypesExtender()
        {
            System.Array values = System.Enum.GetValues(typeof(DXRibbonTypes));
            // Sized from the largest enum value plus one, the same way as the base class table, so
            // the name list and _types have equal length even if the enum has gaps.
            TypeNames = new string[System.Convert.ToInt32(values.GetValue(values.Length - 1))+1];
            TypeNames[(int)DXRibbonTypes.RibbonPageGroupsControl] = "DevExpress.Xpf.Ribbon.RibbonPageGroupsControl";
            TypeNames[(int)DXRibbonTypes.RibbonPageGroupControl] = "DevExpress.Xpf.Ribbon.RibbonPageGroupControl";
            TypeNames[(int)DXRibbonTypes.RibbonPageHeaderControl] = "DevExpress.Xpf.Ribbon.RibbonPageHeaderControl";
            TypeNames[(int)DXRibbonTypes.BackstageItem] = "DevExpress.Xpf.Ribbon.BackstageItem";
        }
        
        public DXRibbonTypesExtender(WPFServices_Internal services)
            : base(services, TypeNames)
        {
        }
        
        public override bool GetObjectText(DependencyObject obj, out object text)
        {
            text = null;
            // Both the page groups control and the page header control take their text from the
            // owning page's Caption.
            if (GetType(DXRibbonTypes.RibbonPageGroupsControl).IsInstanceOfType(obj) ||
                GetType(DXRibbonTypes.RibbonPageHeaderControl).IsInstanceOfType(obj))
            {
                DependencyObject page = TryGetProperty(obj, "Page") as DependencyObject;
                if (page != null)
                    text = TryGetProperty(page, "Caption");
                return true;
            }
            if (GetType(DXRibbonTypes.RibbonPageGroupControl).IsInstanceOfType(obj))
            {
                DependencyObject pageGroup = TryGetProperty(obj, "PageGroup") as DependencyObject;
                if (pageGroup != null)
                    text = TryGetProperty(pageGroup, "Caption");
                return true;
            }
            if (GetType(DXRibbonTypes.BackstageItem).IsInstanceOfType(obj))
            {
                // A backstage item shows its own Content directly, with no hop through a model
                // object.
                text = TryGetProperty(obj, "Content");
                return true;
            }
            return false;
        }
    }
}

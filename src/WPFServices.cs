/*
 * Exposes WPF tree queries to COM callers through a dual class interface and forwards each one to
 * a WPFServices_Internal instance created in the constructor. WPF objects may only be used on
 * their owning thread, so most methods first call CheckAccess on the incoming object. On that
 * thread they call the internal method directly; otherwise they pass a prebound delegate and a
 * boxed argument array to WPFInvoker.SyncInvoke on the object's Dispatcher at
 * WPFServices_Internal._dispatcherPriority. Out values of marshalled calls are read back from
 * fixed array slots. Initialize, the option setters, CanHookObjectBeCreated and GetWindows skip
 * the check and run on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Collections;
using System.Windows.Media.Animation;
using System.Security;
using System.Windows.Controls.Primitives;


namespace RalneRex.TestComplete15.Hook
{
    /// <summary>
    /// Main entry point for WPF services
    /// </summary>
	[Guid("4D682FAE-3A89-46f6-95B5-4BC4B9F0C77E")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[SuppressUnmanagedCodeSecurity]
	[ComVisible(true)]
    public class WPFServices
    {
        /// <summary>
        /// Binds one delegate per marshalled operation to the _services instance by method name, so
        /// each cross-thread call reuses a ready delegate instead of building one.
        /// Delegate.CreateDelegate throws ArgumentException when a named method is missing or its
        /// signature does not fit the delegate type, so renaming or reshaping a
        /// WPFServices_Internal method breaks construction here.
        /// </summary>
        public WPFServices()
        {
            // Must be created before the delegates below, because each of them is bound to this
            // instance as its target.
            _services = new WPFServices_Internal();

            _getParent_Delegate = Delegate.CreateDelegate(typeof(GetParent_Delegate), _services, "GetParent");
            _getChildren_Delegate = Delegate.CreateDelegate(typeof(GetChildren_Delegate), _services, "GetChildren");
            _isTCTreeNode_Delegate = Delegate.CreateDelegate(typeof(IsTCTreeNode_Delegate), _services, "IsTCTreeNode");
            _isVisualRoot_Delegate = Delegate.CreateDelegate(typeof(IsVisualRoot_Delegate), _services, "IsVisualRoot");
            _objectToFullTCNode_Delegate = Delegate.CreateDelegate(typeof(ObjectToFullTCNode_Delegate), _services, "ObjectToFullTCNode");
            _objectToTCNode_Delegate = Delegate.CreateDelegate(typeof(ObjectToTCNode_Delegate), _services, "ObjectToTCNode");
            _getTCNodeName_Delegate = Delegate.CreateDelegate(typeof(GetTCNodeName_Delegate), _services, "GetTCNodeName");
            _getTCNodeCaption_Delegate = Delegate.CreateDelegate(typeof(GetTCNodeCaption_Delegate), _services, "GetTCNodeCaption");
            _getTCNodeIndex_Delegate = Delegate.CreateDelegate(typeof(GetTCNodeIndex_Delegate), _services, "GetTCNodeIndex");
            // GetTCNodeIndex2 reuses the GetTCNodeIndex_Delegate type since both internal methods
            // take a DependencyObject and return int; only the bound method name differs.
            _getTCNodeIndex2_Delegate = Delegate.CreateDelegate(typeof(GetTCNodeIndex_Delegate), _services, "GetTCNodeIndex2");
            _getNMProperties_Delegate = Delegate.CreateDelegate(typeof(GetNMProperties_Delegate), _services, "GetNMProperties");
            _getObjectText_Delegate = Delegate.CreateDelegate(typeof(GetObjectText_Delegate), _services, "GetObjectText");
            _getTemplatedParent_Delegate = Delegate.CreateDelegate(typeof(GetTemplatedParent_Delegate), _services, "GetTemplatedParent");
            // The delegate type is IsAncestor_Delegate while the field and target method use the
            // AreDescendantAndAncestor name; in both, the descendant comes first and the ancestor
            // second.
            _areDescendantAndAncestor_Delegate = Delegate.CreateDelegate(typeof(IsAncestor_Delegate), _services, "AreDescendantAndAncestor");
            _getControlLocationInfo_Delegate = Delegate.CreateDelegate(typeof(GetControlLocationInfo_Delegate), _services, "GetControlLocationInfo");
            _hitTest_Delegate = Delegate.CreateDelegate(typeof(HitTest_Delegate), _services, "HitTest");
            _getTextElementWindowRect_Delegate = Delegate.CreateDelegate(typeof(GetTextElementWindowRect_Delegate), _services, "GetTextElementWindowRect");
            _getTCNodeParents_Delegate = Delegate.CreateDelegate(typeof(GetTCNodeParents_Delegate), _services, "GetTCNodeParents");
            _isObjectOrVisualChildUnderPoint_Delegate = Delegate.CreateDelegate(typeof(IsObjectOrVisualChildUnderPoint_Delegate), _services, "IsObjectOrVisualChildUnderPoint");
            _isTCNodeVisible_Delegate = Delegate.CreateDelegate(typeof(IsTCNodeVisible_Delegate), _services, "IsTCNodeVisible");
            _getChildrenNaming_Delegate = Delegate.CreateDelegate(typeof(GetChildrenNaming_Delegate), _services, "GetChildrenNaming");
            _getTCNodeIndexAmongName_Delegate = Delegate.CreateDelegate(typeof(GetTCNodeIndexAmongName_Delegate), _services, "GetTCNodeIndexAmongName");
            _getNMName_Delegate = Delegate.CreateDelegate(typeof(GetNMName_Delegate), _services, "GetNMName");
            _getAttachedPropertiesInfo_Delegate = Delegate.CreateDelegate(typeof(GetAttachedPropertiesInfo_Delegate), _services, "GetAttachedPropertiesInfo");
            _getAttachedPropertyInfo_Delegate = Delegate.CreateDelegate(typeof(GetAttachedPropertyInfo_Delegate), _services, "GetAttachedPropertyInfo");
            _findAppropriateBrowserControl_Delegate = Delegate.CreateDelegate(typeof(FindAppropriateBrowserControl_Delegate), _services, "FindAppropriateBrowserControl");
        }

        /// <summary>
        /// Runs on the calling COM thread with no dispatcher hop, and simply passes the tree mode
        /// to the internal services.
        /// </summary>
        public void Initialize(bool simplifiedTree)
        {
            _services.Initialize(simplifiedTree);
        }

        /// <summary>
        /// Checks if a hook can be created for an object.
        /// </summary>
        public bool CanHookObjectBeCreated([MarshalAs(UnmanagedType.Interface)] Object obj)
        {
            // No CheckAccess or dispatcher marshalling happens here, so the object is examined on
            // whatever thread the caller uses.
            return _services.CanHookObjectBeCreated(obj);
        }

        /// <summary>
        /// Gets child <see cref="System.Windows.DependencyObject">DependencyObjects</see>.
        /// </summary>
        /// <param name="dependencyObject">Parent DependencyObject</param>
        /// <returns>Array of child DependencyObjects</returns>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)]
        public Object[] GetChildren([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            // The cast throws InvalidCastException for anything that is not a DependencyObject; a
            // null argument passes the cast and then fails at CheckAccess with
            // NullReferenceException. The other wrappers below start with the same cast-then-check
            // step.
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            // CheckAccess is true only on the thread that owns dep's Dispatcher; WPF objects throw
            // when used from other threads, hence the two branches in this and every similar
            // wrapper.
            if (dep.CheckAccess())
            {
                // false is passed as improvedOrder in both branches, so COM callers of this method
                // never request the other child order.
                return _services.GetChildren(dep, false);
            }
            else
            {
                // SyncInvoke returns object; the cast to Object[] works on the DependencyObject[]
                // that GetChildren_Delegate returns because of array covariance. The result then
                // goes to COM as a SafeArray of IUnknown pointers.
                return (Object[])WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getChildren_Delegate, new object[] { dep, false });
            }
        }

        /// <summary>
        /// Retrieves the parent of the specified <see cref="System.Windows.DependencyObject">DependencyObject</see> object.
        /// </summary>
        /// <param name="dependencyObject">Any DependencyObject</param>
        /// <returns>Parent of the specified DependencyObject</returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        public Object GetParent([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                return _services.GetParent(dep);
            }
            else
            {
                // The result stays uncast because the COM return type is object, so a null result
                // passes through unchanged.
                return WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getParent_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Windows.DependencyObject">DependencyObject</see> is
        /// an ancestor of other DependencyObject.
        /// </summary>
        /// <param name="descendantPretender">DependencyObject which is supposed to be a descendant</param>
        /// <param name="ancestorPretender">DependencyObject which is supposed to be an ancestor</param>
        /// <returns><c>true</c> if DependencyObjects are ancestor and descendant, false otherwise</returns>
        public bool AreDescendantAndAncestor([MarshalAs(UnmanagedType.Interface)] Object descendantPretender, [MarshalAs(UnmanagedType.Interface)] Object ancestorPretender)
        {
            DependencyObject dep = (System.Windows.DependencyObject)descendantPretender;
            if (dep.CheckAccess())
            {
                // The ancestor argument is cast on the caller's thread in both branches, so a
                // non-DependencyObject ancestor throws InvalidCastException before any dispatcher
                // hop.
                return _services.AreDescendantAndAncestor(dep, (System.Windows.DependencyObject)ancestorPretender);
            }
            else
            {
                // The ancestor goes into the second array slot to match IsAncestor_Delegate's
                // parameter order; the bool comes back boxed and is unboxed here.
                return (bool)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _areDescendantAndAncestor_Delegate, new object[] { dep, (System.Windows.DependencyObject)ancestorPretender });
            }
        }

        /// <summary>
        /// Returns templated parent of the <see cref="System.Windows.FrameworkElement">FrameworkElement</see> or <c>null</c>
        /// if none was found.
        /// </summary>
        /// <param name="frameworkElement"></param>
        /// <returns>FrameworkElement's templated parent or <c>null</c></returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        public object GetTemplatedParent([MarshalAs(UnmanagedType.Interface)] object frameworkElement)
        {
            // Cast to FrameworkElement rather than DependencyObject because
            // GetTemplatedParent_Delegate takes a FrameworkElement; any other DependencyObject
            // throws InvalidCastException here.
            FrameworkElement fe = (FrameworkElement)frameworkElement;
            if(fe.CheckAccess())
            {
                return _services.GetTemplatedParent(fe);
            }
            else
            {
                return WPFInvoker.SyncInvoke(fe.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTemplatedParent_Delegate, new object[] { fe });
            }
        }

        /// <summary>
        /// Checks if DependencyObject can be represented as TestComplete TreeView item in simplified tree.
        /// </summary>
        /// <param name="dependencyObject">DependencyObject in question</param>
        /// <returns><c>true</c> if <c>dependencyObject</c> can be represented in simplified tree, false otherwise</returns>
        public bool IsTCTreeNode([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                return _services.IsTCTreeNode(dep);
            }
            else
            {
                return (bool)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _isTCTreeNode_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Obtains DependencyObject's nearest parent which could be represented as TestComplete TreeView item in simplified tree.
        /// </summary>
        /// <param name="dependencyObject"></param>
        /// <param name="parent">DependencyObject's nearest parent</param>
        /// <param name="parentWindow">Parent window handle</param>
        public void GetTCNodeParents([MarshalAs(UnmanagedType.Interface)] object dependencyObject, [MarshalAs(UnmanagedType.Interface)] out object parent, out System.IntPtr parentWindow)
        {
            
            // Uses as instead of a cast, so a wrong type becomes null and then throws
            // NullReferenceException at CheckAccess rather than InvalidCastException.
            DependencyObject obj = (dependencyObject as DependencyObject);
            if (obj.CheckAccess())
            {
                // A typed local is needed because an out argument must match the parameter type
                // exactly, and the public parent parameter is typed object.
                DependencyObject parentObj;

                _services.GetTCNodeParents(obj, out parentObj, out parentWindow);
                parent = parentObj;
            }
            else
            {
                // Slots 1 and 2 stand for the two out parameters of GetTCNodeParents_Delegate and
                // are read back after the call, so this order must follow the delegate's parameter
                // list.
                object[] args = new object[] { obj, null, IntPtr.Zero };
                WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTCNodeParents_Delegate, args);
                
                parent = args[1];

                // Slot 2 is seeded with IntPtr.Zero so it already holds a boxed IntPtr of the
                // right type for this unbox.
                parentWindow = (IntPtr)args[2];
            }
        }

        public bool IsVisualRoot([MarshalAs(UnmanagedType.Interface)] Object visual)
        {
            // Cast to Visual because IsVisualRoot_Delegate takes a Visual; a DependencyObject that
            // is not a Visual throws InvalidCastException.
            Visual v = (Visual)visual;
            if (v.CheckAccess())
            {
                return _services.IsVisualRoot(v);
            }
            else
            {
                return (bool)WPFInvoker.SyncInvoke(v.Dispatcher, WPFServices_Internal._dispatcherPriority, _isVisualRoot_Delegate, new object[] { v });
            }
        }


        /// <summary>
        /// Returns DependencyObject's nearest parent which could be represented as TestComplete TreeView item in simplified tree.
        /// </summary>
        /// <param name="dependencyObject"></param>
        /// <returns>DependencyObject's nearest parent</returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        public Object ObjectToFullTCNode([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            // Same dispatch pattern as ObjectToTCNode below; the two differ only in which internal
            // method the call reaches.
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                return _services.ObjectToFullTCNode(dep);
            }
            else
            {
                return WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _objectToFullTCNode_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Returns DependencyObject's nearest parent which could be represented as TestComplete TreeView item in simplified tree.
        /// </summary>
        /// <param name="dependencyObject"></param>
        /// <returns>DependencyObject's nearest parent</returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        public Object ObjectToTCNode([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                return _services.ObjectToTCNode(dep);
            }
            else
            {
                return WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _objectToTCNode_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Returns DependencyObject's name.
        /// </summary>
        public String GetTCNodeName([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            // The string cast lets a null name from the marshalled call pass through as null.
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                return _services.GetTCNodeName(dep);
            }
            else
            {
                return (string)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTCNodeName_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Returns DependencyObject's caption.
        /// </summary>
        /// <param name="dependencyObject"></param>
        /// <returns>DependencyObject's caption</returns>
        public String GetTCNodeCaption([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if(dep.CheckAccess())
            {
                return _services.GetTCNodeCaption(dep);
            }
            else
            {
                return (string)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTCNodeCaption_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Returns DependencyObject's index within its parent's children collection.
        /// </summary>
        public int GetTCNodeIndex([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                return _services.GetTCNodeIndex(dep);
            }
            else
            {
                // The index comes back boxed; unboxing to int requires the marshalled call to
                // return a value, since a null result would throw here.
                return (int)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTCNodeIndex_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Returns DependencyObject's index within its parent's children collection.
        /// </summary>
        public int GetTCNodeIndex2([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                // Same as GetTCNodeIndex but reaches the internal GetTCNodeIndex2 through the
                // shared delegate type.
                return _services.GetTCNodeIndex2(dep);
            }
            else
            {
                return (int)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTCNodeIndex2_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Returns the naming schema of the DependencyObject.
        /// </summary>
        /// <param name="obj">DependencyObject in question</param>
        /// <param name="allowNames"><c>true</c> if names are allowed, <c>false</c> otherwise.</param>
        public NMSchema GetNMProperties([MarshalAs(UnmanagedType.Interface)] Object obj, bool allowNames)
        {
            DependencyObject dep = (System.Windows.DependencyObject)obj;
            if (dep.CheckAccess())
            {
                return _services.GetNMProperties(dep, allowNames);
            }
            else
            {
                // The result is unboxed back to NMSchema, which is COM-visible and crosses as its
                // integer value, for example NoSchema as -1.
                return (NMSchema)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getNMProperties_Delegate, new object[] { dep, allowNames });
            }
        }

        /// <summary>
        /// Obtains text of the specified DependencyObject.
        /// </summary>
        /// <param name="dependencyObject">The DependencyObject</param>
        public string GetObjectText([MarshalAs(UnmanagedType.Interface)] Object dependencyObject)
        {
            DependencyObject dep = (System.Windows.DependencyObject)dependencyObject;
            if (dep.CheckAccess())
            {
                // The internal GetObjectText used here takes only the object and returns a string,
                // unlike the extender interface's variant with an out object.
                return _services.GetObjectText(dep);
            }
            else
            {
                return (string)WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _getObjectText_Delegate, new object[] { dep });
            }
        }

        /// <summary>
        /// Obtains location info of the specified FrameworkElement.
        /// </summary>
        /// <param name="frameworkElement">The FrameworkElement which location is needed</param>
        /// <param name="window">A window which contains the FrameworkElement</param>
        /// <param name="vertexesInWindowCoordinates">Array of the FrameworkElement's vertexes coordinates</param>
        public void GetControlLocationInfo([MarshalAs(UnmanagedType.Interface)] Object frameworkElement, out IntPtr window, out double[] vertexesInWindowCoordinates, out double actualWidth, out double actualHeight)
        {
            FrameworkElement fe = (System.Windows.FrameworkElement)frameworkElement;
            if (fe.CheckAccess())
            {
                _services.GetControlLocationInfo(fe, out window, out vertexesInWindowCoordinates, out actualWidth, out actualHeight);
            }
            else
            {
                // Slots follow GetControlLocationInfo_Delegate's parameter order: 0 the element, 1
                // window, 2 vertexes, 3 width, 4 height. Seeding slots 1, 3 and 4 with IntPtr.Zero
                // and 0.0 gives boxes of the types the unboxing casts below expect.
                object[] result = new object[] { fe, IntPtr.Zero, null, 0.0, 0.0 };
                WPFInvoker.SyncInvoke(fe.Dispatcher, WPFServices_Internal._dispatcherPriority, _getControlLocationInfo_Delegate, result);
                // The out parameters are assigned only from the array after SyncInvoke returns;
                // the order of these assignments does not matter.
                vertexesInWindowCoordinates = (double[])result[2];
                window = (IntPtr)result[1];
                actualWidth = (double)result[3];
                actualHeight = (double)result[4];
            }
        }

        /// <summary>
        /// Sets tree's simplification mode
        /// </summary>
        /// <param name="simplifiedMode"><c>true</c> if tree should be simplified, <c>false</c> otherwise</param>
        public void SetTreeMode(bool simplifiedMode)
        {
            // Runs on the calling thread and passes the flag straight to _services; the two
            // template option setters below behave the same way with an untyped value.
            _services.SetTreeMode(simplifiedMode);
        }

        /// <summary>
        /// Sets templates which should be placed into a tree
        /// </summary>
        /// <param name="value">Templates collection</param>
        public void SetShownTemplatesOption(Object value)
        {
            _services.SetShownTemplatesOption(value);
        }

        /// <summary>
        /// Sets items templates which should be placed into a tree
        /// </summary>
        /// <param name="value">Templates collection</param>
        public void SetShownItemsTemplatesOption(Object value)
        {
            _services.SetShownItemsTemplatesOption(value);
        }

        /// <summary>
        /// Returns a DependencyObject or a Visual at specified coordinates
        /// </summary>
        /// <param name="dispatcherObject">Any DispatcherObject of the window</param>
        /// <param name="screenX">X coordinate</param>
        /// <param name="screenY">Y coordinate</param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        public Object HitTest([MarshalAs(UnmanagedType.Interface)] Object dispatcherObject, Int32 screenX, Int32 screenY, bool ignoreHitTestVisibility)
        {
            // Cast only to DispatcherObject, which is enough for CheckAccess and Dispatcher, and
            // matches the first parameter of HitTest_Delegate.
            DispatcherObject dep = (DispatcherObject)dispatcherObject;
            if (dep.CheckAccess())
            {
                return _services.HitTest(dep, screenX, screenY, ignoreHitTestVisibility);
            }
            else
            {
                // Coordinates and the visibility flag are boxed in HitTest_Delegate's parameter
                // order; the hit object comes back uncast as the COM return value.
                return WPFInvoker.SyncInvoke(dep.Dispatcher, WPFServices_Internal._dispatcherPriority, _hitTest_Delegate, new object[] { dep, screenX, screenY, ignoreHitTestVisibility });
            }
        }

        /// <summary>
        /// Gets the bounding rectangle of a TextElement element
        /// </summary>
        /// <param name="te">The TextElement element</param>
        /// <param name="left">The rectangle's left side</param>
        /// <param name="top">The rectangle's top side</param>
        /// <param name="width">The rectangle's width</param>
        /// <param name="height">The rectangle's height</param>
        public void GetTextElementWindowRect(TextElement te, out double left, out double top, out double width, out double height)
        {
            Rect r;
            if (te.CheckAccess())
            {
                r = _services.GetTextElementWindowRect(te);
            }
            else
            {
                // Rect is a struct, so SyncInvoke hands it back boxed and this cast unboxes a
                // copy.
                r = (Rect)WPFInvoker.SyncInvoke(te.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTextElementWindowRect_Delegate, new object[] { te });
            }
            // Both branches meet here, so the four out values are taken from one Rect on the
            // caller's thread. If that Rect is Rect.Empty, left and top come out as positive
            // infinity and width and height as negative infinity.
            left = r.Left;
            top = r.Top;
            width = r.Width;
            height = r.Height;
        }

        /// <summary>
        /// Takes a typed FrameworkElement instead of an object, so no cast is done; a null fe
        /// throws NullReferenceException at CheckAccess.
        /// </summary>
        public bool IsObjectOrVisualChildUnderPoint(FrameworkElement fe, Int32 screenX, Int32 screenY)
        {
            if (fe.CheckAccess())
            {
                return _services.IsObjectOrVisualChildUnderPoint(fe, screenX, screenY);
            }
            else
            {
                return (bool)WPFInvoker.SyncInvoke(fe.Dispatcher, WPFServices_Internal._dispatcherPriority, _isObjectOrVisualChildUnderPoint_Delegate, new object[] { fe, screenX, screenY });
            }
        }

        /// <summary>
        /// Checks if specified HwndSource contains windowless browser control and if so, returns this control
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="handle"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        public Object FindAppropriateBrowserControl([MarshalAs(UnmanagedType.Interface)] object obj, ulong handle)
        {
            // is yields false for null, so both a null obj and a non-HwndSource obj return null
            // before any thread check.
            if (!(obj is HwndSource))
            {
                return null;
            }
            HwndSource wnd = (HwndSource)obj;
            if (wnd.CheckAccess())
            {
                return _services.FindAppropriateBrowserControl(wnd, handle);
            }
            else
            {
                // handle is boxed as ulong and must keep that type to match
                // FindAppropriateBrowserControl_Delegate.
                return WPFInvoker.SyncInvoke(wnd.Dispatcher, WPFServices_Internal._dispatcherPriority, _findAppropriateBrowserControl_Delegate, new object[] { wnd, handle });
            }
        }

        /// <summary>
        /// Runs on the caller's thread with no dispatcher check; the IntPtr array is marshalled to
        /// COM as a SafeArray.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray)]
        public IntPtr[] GetWindows()
        {
            return _services.GetWindows();
        }

        /// <summary>
        /// Requires a UIElement, matching IsTCNodeVisible_Delegate; other objects cannot reach this
        /// method through its typed parameter.
        /// </summary>
        public bool IsTCNodeVisible(UIElement obj)
        {
            if (obj.CheckAccess())
            {
                return _services.IsTCNodeVisible(obj);
            }
            else
            {
                return (bool)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, _isTCNodeVisible_Delegate, new object[] { obj });
            }
        }

        /// <summary>
        /// Gathers all seven out values in a single internal call, so a caller on another thread
        /// pays for one dispatcher hop instead of one per value.
        /// </summary>
        public void GetChildrenNaming(DependencyObject obj, bool useNames, out DependencyObject[] children, out string[] names, out int[] indexesAmongNames, out bool[] uniqueNames, out string[] captions, out int[] indexes, out IntPtr hParentWindow)
        {
            if (obj.CheckAccess())
            {
                _services.GetChildrenNaming(obj, useNames, out children, out names, out indexesAmongNames, out uniqueNames, out captions, out indexes, out hParentWindow);
            }
            else
            {
                // Nine slots match GetChildrenNaming_Delegate: 0 obj, 1 useNames, then 2 to 8 for
                // the out values in declaration order. Slots 2 to 8 start null and are read back
                // after the call, so the IntPtr unbox of slot 8 would throw NullReferenceException
                // if it stayed null.
                object[] tmp = new object[9];
                tmp[0] = obj;
                tmp[1] = useNames;
                WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, _getChildrenNaming_Delegate, tmp);

                children = (DependencyObject[])tmp[2];
                names = (string[])tmp[3];
                indexesAmongNames = (int[])tmp[4];
                uniqueNames = (bool[])tmp[5];
                captions = (string[])tmp[6];
                indexes = (int[])tmp[7];
                hParentWindow = (IntPtr)tmp[8];
            }
        }

        public int GetTCNodeIndexAmongName(DependencyObject obj, out bool uniqueName)
        {
            if (obj.CheckAccess())
            {
                return _services.GetTCNodeIndexAmongName(obj, out uniqueName);
            }
            else
            {
                // Slot 1 is seeded with a boxed false so that the bool unbox below finds a value
                // of the right type; the index itself comes back as the return value and
                // uniqueName through slot 1.
                object[] args = new object[] { obj, false };
                var res = WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, _getTCNodeIndexAmongName_Delegate, args);

                uniqueName = (bool)args[1];
                
                return (int)res;
            }
        }

        public string GetNMName(DependencyObject obj)
        {
            if (obj.CheckAccess())
            {
                return _services.GetNMName(obj);
            }
            else
            {
                // Same pattern as GetTCNodeName; a null string result passes through unchanged.
                return (string)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, _getNMName_Delegate, new object[] { obj });
            }
        }

        /// <summary>
        /// Returns an array of AttachedPropertyInfo describing all attached properties of an object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public AttachedPropertyInfoList GetAttachedPropertiesInfo(DependencyObject obj)
        {
            IList<AttachedPropertyInfo> res;
            if (obj.CheckAccess())
            {
                res = _services.GetAttachedPropertiesInfo(obj);
            }
            else
            {
                res = (IList<AttachedPropertyInfo>)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, _getAttachedPropertiesInfo_Delegate, new object[] { obj });
            }
            // Both branches yield an IList<AttachedPropertyInfo>, and the wrapping in
            // AttachedPropertyInfoList happens once here on the caller's thread.
            return new AttachedPropertyInfoList(res);
        }

        /// <summary>
        /// Returns an AttachedPropertyInfo describing the specified attached property of an object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="ownerType"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public AttachedPropertyInfo GetAttachedPropertyInfo(DependencyObject obj, string ownerType, string propertyName)
        {
            if (obj.CheckAccess())
            {
                return _services.GetAttachedPropertyInfo(obj, ownerType, propertyName);
            }
            else
            {
                // ownerType and propertyName are passed on as plain strings in
                // GetAttachedPropertyInfo_Delegate's order; resolving them is left to the internal
                // method.
                return (AttachedPropertyInfo)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, _getAttachedPropertyInfo_Delegate, new object[] { obj, ownerType, propertyName });
            }
        }

        #region Private fields

        /// <summary>
        /// Internal implementation of the services
        /// </summary>
        WPFServices_Internal _services;

        #region delegates
        /// <summary>
        /// Each delegate type mirrors the signature of the WPFServices_Internal method bound to it
        /// in the constructor, and the binding fails if the two drift apart. The fields are typed
        /// only as Delegate and serve solely as the delegate argument to WPFInvoker.SyncInvoke.
        /// </summary>
        delegate DependencyObject GetParent_Delegate(DependencyObject obj);
        private System.Delegate _getParent_Delegate;

        /// <summary>
        /// improvedOrder is always false when reached from GetChildren above.
        /// </summary>
        delegate DependencyObject[] GetChildren_Delegate(DependencyObject obj, bool improvedOrder);
        private Delegate _getChildren_Delegate;

        delegate bool IsTCTreeNode_Delegate(DependencyObject obj);
        private Delegate _isTCTreeNode_Delegate;

        delegate bool IsVisualRoot_Delegate(Visual obj);
        private Delegate _isVisualRoot_Delegate;

        delegate DependencyObject ObjectToFullTCNode_Delegate(DependencyObject obj);
        private Delegate _objectToFullTCNode_Delegate;

        delegate DependencyObject ObjectToTCNode_Delegate(DependencyObject obj);
        private Delegate _objectToTCNode_Delegate;

        delegate String GetTCNodeName_Delegate(DependencyObject obj);
        private Delegate _getTCNodeName_Delegate;

        delegate String GetTCNodeCaption_Delegate(DependencyObject obj);
        private System.Delegate _getTCNodeCaption_Delegate;

        /// <summary>
        /// One delegate type serves both index fields below, since GetTCNodeIndex and
        /// GetTCNodeIndex2 share a signature.
        /// </summary>
        delegate int GetTCNodeIndex_Delegate(DependencyObject obj);
        private System.Delegate _getTCNodeIndex_Delegate;
        private System.Delegate _getTCNodeIndex2_Delegate;

        delegate String GetObjectText_Delegate(DependencyObject obj);
        private Delegate _getObjectText_Delegate;

        delegate NMSchema GetNMProperties_Delegate(DependencyObject obj, bool allowNames);
        private Delegate _getNMProperties_Delegate;

        delegate DependencyObject GetTemplatedParent_Delegate(FrameworkElement obj);
        private Delegate _getTemplatedParent_Delegate;

        delegate System.Windows.Media.Visual VisualToTCNode_Delegate(System.Windows.Media.Visual obj);

        delegate bool IsAncestor_Delegate(DependencyObject obj, DependencyObject ancestorPretender);
        private Delegate _areDescendantAndAncestor_Delegate;


        /// <summary>
        /// The wrappers read these out values from array slots 1 to 4 after the call, so reordering
        /// parameters here means updating GetControlLocationInfo's slot reads.
        /// </summary>
        delegate void GetControlLocationInfo_Delegate(System.Windows.FrameworkElement fe, out IntPtr window, out double[] vertexes, out double actualWidth, out double actualHeight);
        private Delegate _getControlLocationInfo_Delegate;

        delegate DependencyObject HitTest_Delegate(DispatcherObject obj, Int32 screenX, Int32 screenY, bool ignoreHitTestVisibility);
        private Delegate _hitTest_Delegate;

        delegate Rect GetTextElementWindowRect_Delegate(TextElement te);
        private Delegate _getTextElementWindowRect_Delegate;

        /// <summary>
        /// The out parameter order here sets the slots GetTCNodeParents reads: parent at 1,
        /// parentWindow at 2.
        /// </summary>
        delegate void GetTCNodeParents_Delegate(DependencyObject obj, out DependencyObject parent, out IntPtr parentWindow);
        private Delegate _getTCNodeParents_Delegate;

        delegate bool IsObjectOrVisualChildUnderPoint_Delegate(System.Windows.FrameworkElement fe, Int32 screenX, Int32 screenY);
        private Delegate _isObjectOrVisualChildUnderPoint_Delegate;

        delegate bool IsTCNodeVisible_Delegate(UIElement obj);
        private Delegate _isTCNodeVisible_Delegate;

        /// <summary>
        /// The nine-slot array in GetChildrenNaming follows this parameter list exactly, so any
        /// change here must be mirrored in its slot reads.
        /// </summary>
        delegate void GetChildrenNaming_Delegate(DependencyObject obj, bool useNames,
            out DependencyObject[] children, out String[] names, out int[] indexesAmongName,
            out bool[] uniqueNames, out String[] captions, out int[] indexes, out IntPtr hParentWindow);
        private Delegate _getChildrenNaming_Delegate;

        /// <summary>
        /// The uniqueNames out value is read from slot 1 of the argument array in
        /// GetTCNodeIndexAmongName.
        /// </summary>
        delegate int GetTCNodeIndexAmongName_Delegate(DependencyObject obj, out bool uniqueNames);
        private Delegate _getTCNodeIndexAmongName_Delegate;

        delegate String GetNMName_Delegate(DependencyObject obj);
        private Delegate _getNMName_Delegate;

        delegate IList<AttachedPropertyInfo> GetAttachedPropertiesInfo_Delegate(DependencyObject obj);
        private Delegate _getAttachedPropertiesInfo_Delegate;

        delegate AttachedPropertyInfo GetAttachedPropertyInfo_Delegate(DependencyObject obj, string ownerType, string propertyName);
        private Delegate _getAttachedPropertyInfo_Delegate;

        /// <summary>
        /// Takes an HwndSource, matching the type check done in FindAppropriateBrowserControl
        /// before marshalling.
        /// </summary>
        delegate DependencyObject FindAppropriateBrowserControl_Delegate(HwndSource wnd, ulong handle);
        private Delegate _findAppropriateBrowserControl_Delegate;

        #endregion

        #endregion
    }
}

namespace RalneRex.TestComplete15.Hook
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Windows;
	using System.Windows.Automation;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Data;
	using System.Windows.Documents;
	using System.Windows.Interop;
	using System.Windows.Media;
	using System.Windows.Navigation;
	using System.Windows.Threading;
	
	using Visual = System.Windows.Media.Visual;

	/// <summary>
	/// This class is an internal interface to the WPF classes. It is compiled as an ordinary assembly and is reflected at the first time.
	/// If we compile this file into a resource and then load this resource dynamically, we will get a lot of memory leaks because
	/// reflection calls request and cache files.
	/// </summary>
	internal class WPFServices_Internal
	{
		/// <summary>
		/// This structure contains some criterion to show objects together with their templates or not to show objects against templates allways.
		/// This logic is applying to PowerBuilder WPF controls too.
		/// </summary>
		private struct TemplateShowingCriterion
		{
			/// <summary>
			/// An entry whose name and typeName are both null matches nothing; see
			/// IsAppropriateToCriteria.
			/// </summary>
			public string name; // Name to search. Null for any name
			public string typeName; // Name of type. Null for any type
		}; // struct TemplateShowingCriterion

		/// <summary>
		/// Types looked up by full name in the loaded assemblies. Callers must test AreLoaded
		/// before touching any Type field, because an incomplete Check leaves some of them null.
		/// </summary>
		private struct PBTypes
		{
			public const string RichTextBoxTypeName = "Sybase.PowerBuilder.WPF.Controls.RichTextEdit";

			public Type RadioButtonType;
			public Type CommandButtonType;
			public Type ListViewItemType;
			public Type TreeViewItemType;
			public Type StaticTextType;
			public Type TabPageType;
			
			private bool _loaded;
			public bool AreLoaded
			{
				get
				{
					return this._loaded;
				}
			}

			public void Check()
			{
				// Once all six types are found, the lookup is never repeated.
				if (this._loaded)
					return;

				// A missing type stops the check and leaves _loaded false. The next Check call,
				// made on every later assembly load, starts again from the first name.
				RadioButtonType = FindType("Sybase.PowerBuilder.WPF.Controls.RadioButton");
				if (RadioButtonType == null)
					return;

				CommandButtonType = FindType("Sybase.PowerBuilder.WPF.Controls.CommandButton");
				if (CommandButtonType == null)
					return;

				ListViewItemType = FindType("Sybase.PowerBuilder.WPF.Controls.ListViewItem");
				if (ListViewItemType == null)
					return;

				TreeViewItemType = FindType("Sybase.PowerBuilder.WPF.Controls.TreeViewItem");
				if (TreeViewItemType == null)
					return;

				StaticTextType = FindType("Sybase.PowerBuilder.WPF.Controls.StaticText");
				if (StaticTextType == null)
					return;

				TabPageType = FindType("Sybase.PowerBuilder.WPF.Controls.TabPage");
				if (TabPageType == null)
					return;

				// Reached only when all six types have resolved.
				this._loaded = true;
			}
		} // private struct PBTypes

		/// <summary>
		/// Candidate label for a control. Becomes rejected if a second candidate or a conflicting control is found.
		/// </summary>
		private struct PretenderInfo
		{
			/// <summary>
			/// Holds one candidate label in one of three states: empty, holding one object, or
			/// rejected. A second candidate or a conflicting control rejects it for good, and Obj
			/// reads null from then on. Because this is a struct, it must be updated through a
			/// variable, not a copy, or the state change is lost.
			/// </summary>
			private DependencyObject _obj;
			private bool _rejected;

			public DependencyObject Obj
			{
				get
				{
					return this._obj;
				}
				set
				{
					this.SetObject(value);
				}
			}

			public void Reject()
			{
				this._rejected = true;
				this._obj = null;
			}

			/// <summary>
			/// Example sequence: SetObject(a) holds a; SetObject(b) clears it and rejects; a later
			/// SetObject(c) is ignored.
			/// </summary>
			public void SetObject(DependencyObject obj)
			{
				if (this._rejected)
					return;
				if (this._obj == null)
					this._obj = obj;
				else
				{
					this._obj = null;
					this._rejected = true;
				}
			}
		} // private struct PretenderInfo

		/// <summary>
		/// Guards every call into TryGetStringFromPropertyValueFromXmlSource.
		/// </summary>
		private bool _areXmlTypesLoaded; // Is System.Xml types already loaded?
		private TCTreeRule[] _treeRules;
		private bool _simplifiedTree;

		// Present templates?
		private Dictionary<Type, bool> _negativeRulesTypesMap = new Dictionary<Type, bool>(512);
		/// <summary>
		/// Like the negative map above, this caches per exact type whether any positive rule named
		/// that type. A stored false skips the rule list next time.
		/// </summary>
		private Dictionary<Type, bool> _positiveRulesTypesMap = new Dictionary<Type, bool>(512);

		private TemplateShowingCriterion[] _compositeControls;
		private TemplateShowingCriterion[] _compositeItemsControls;
		/// <summary>
		/// Cached CanObjectBeTCNode result per exact runtime type. It is rebuilt whenever the tree
		/// mode changes, because the result depends on _treeRules.
		/// </summary>
		private Dictionary<Type, bool> _allowedTypesMap = new Dictionary<Type, bool>(512);

		private PBTypes _pbTypes;
		private IWPFServicesExtender[] _extenders;
		/// <summary>
		/// Starts empty, so GetObjectText works before Initialize. Only extenders whose Check has
		/// succeeded are kept here.
		/// </summary>
		private IWPFServicesExtender[] _activeExtenders = new IWPFServicesExtender[0];

		/// <summary>
		/// Private Panel field read by reflection in PushRealVisualChildren. An items-host panel is
		/// reordered by its Children only while this field holds a value.
		/// </summary>
		private FieldInfo _panelDangerousField = typeof(Panel).GetField("_itemContainerGenerator", BindingFlags.Instance | BindingFlags.NonPublic);
		
		/// <summary>
		/// Initialize the services. Always should be called first.
		/// </summary>
		public void Initialize(bool simplifiedTree)
		{
			// _extenders must exist before the AssemblyLoad subscription below, because the
			// handler walks it.
			_extenders = new IWPFServicesExtender[] { new DXCoreTypesExtender(this), new DXRibbonTypesExtender(this), new OldDXEditorsTypesExtender(this), new OldDXBarsTypesExtender(this) };
			SetTreeMode(simplifiedTree);
			// Later assembly loads re-run the type probes for System.Xml, the PB types, the
			// extenders and the tree rules, so libraries loaded after start-up are still
			// recognised.
			AppDomain.CurrentDomain.AssemblyLoad += this.CurrentDomain_AssemblyLoad;
			if (!this._areXmlTypesLoaded && FindType("System.Xml.XmlAttribute") != null)
				this._areXmlTypesLoaded = true;
			this._pbTypes.Check();
			// When the PB types are present, the PB rich-text type is added as a composite
			// criterion, so the parts inside its template appear in the tree.
			if (this._pbTypes.AreLoaded)
				AddCompositeControl(PBTypes.RichTextBoxTypeName); // Special criterion to correct hooking of richtextbox
			List<IWPFServicesExtender> activeExtenders = new List<IWPFServicesExtender>();
			foreach (IWPFServicesExtender extender in _extenders)
			{
				// An extender that is already Ready is not added again. Only extenders that become
				// Ready during this check are collected.
				if (!extender.Ready)
				{
					extender.Check();
					if (extender.Ready)
						activeExtenders.Add(extender);
				}
			}
			_activeExtenders = new IWPFServicesExtender[activeExtenders.Count];
			activeExtenders.CopyTo(_activeExtenders, 0);
		}

		public void SetTreeMode(bool simplified)
		{
			// Only a real change rebuilds the rules and drops the type cache. Repeated calls with
			// the same mode keep the cached decisions.
			if (simplified != _simplifiedTree)
			{
				_simplifiedTree = simplified;
				if (simplified)
				{
					// Order matters: CanObjectBeTCNode takes the first rule that fits. The
					// excluded layout types (Panel, Decorator, the presenters) must therefore come
					// before the FrameworkElement rule that admits everything else. A type that
					// matches no rule is excluded.
					_treeRules = new TCTreeRule[]
					{
						new TCTreeRule("DevExpress.Xpf.Bars.BarManager", true),
						new TCTreeRule("DevExpress.Wpf.Bars.BarManager", true),
						new TCTreeRule(typeof(Panel), false),
						new TCTreeRule(typeof(Decorator), false),
						new TCTreeRule(typeof(AdornerLayer), false),
						new TCTreeRule(typeof(ContentPresenter), false),
						new TCTreeRule(typeof(ItemsPresenter), false),
						new TCTreeRule(typeof(GridViewRowPresenterBase), false),
						new TCTreeRule(typeof(FrameworkElement), true),
						new TCTreeRule(typeof(Hyperlink), true)
					};
				}
				else
					_treeRules = null;
				// The cached decisions were made under the old rules.
				_allowedTypesMap = new Dictionary<Type, bool>(512);
			}
		}

		/*
		This is a built-in support for a hardcoded list of controls and retreiving their addresses (url) and handles. Here we find
		the control in the window that hosts the browser window with the given handle.
		*/
		public DependencyObject FindAppropriateBrowserControl(HwndSource rootWnd, ulong handle)
		{
			// Without a root visual there is nothing to search.
			if (rootWnd.RootVisual == null)
				return null;
				
			// Find and store the appropriate control
			DependencyObject appropriateControl = null;

			// First, find all controls among the window. These controls (some library) can be browsers of interest
			List<FrameworkElement> presentControls = new List<FrameworkElement>();
			// Candidates are collected from the whole visual subtree. A match stops the descent,
			// so a candidate nested inside another candidate is not reported.
			List<DependencyObject> children = GetRawChildren(rootWnd.RootVisual, false);
			foreach (DependencyObject child in children)
			{
				presentControls.AddRange(ProcessElement(child));
			}
			
			// Now, find what control is appropriate for a given handle. There can be only one!
			if (presentControls.Count > 0)
			{
				// handle arrives from COM as a 64-bit value and is converted through long to a
				// native handle.
				IntPtr intptrHandle = new IntPtr((long)handle);
				foreach (FrameworkElement el in presentControls)
				{
					IntPtr elHandle = GetHandle(el);
					if (!elHandle.Equals(IntPtr.Zero))
					{
						// Walks the native parent chain from the given handle up to, but not
						// including, the root window. The first candidate whose view handle
						// appears on that chain wins. Example: for handle H with parent P and then
						// the root, a control whose view handle is P is returned.
						for (IntPtr  curr = intptrHandle; !curr.Equals(rootWnd.Handle) && !curr.Equals(IntPtr.Zero); curr = GetParent(curr))
						{
							if (curr.Equals(elHandle))
							{
								appropriateControl = el;
								break;
							}
						}
						
						if (appropriateControl != null)
							break;
					}
				} // foreach (FrameworkElement el in presentControls)
			} // if (presentControls.Count > 0)

			return appropriateControl;
		}

		/// <summary>
		/// Depth-first. An element that qualifies is returned without looking at its children, and
		/// children that are not FrameworkElements are not descended into.
		/// </summary>
		private List<FrameworkElement> ProcessElement(DependencyObject obj)
		{
			List<FrameworkElement> appropriateChildren = new List<FrameworkElement>(); // Result list of supported controls

			if (IsAppropriateObject(obj))
			{
				// Present one of supported controls! Return it!
				appropriateChildren.Add((FrameworkElement)obj);
			}
			else
			{
				// Process recursively
				List<DependencyObject> children = GetRawChildren(obj, false);
				if (children == null)
					return null;

				foreach (DependencyObject child in children)
				{
					if (child is FrameworkElement)
					{
						List<FrameworkElement> processResult = ProcessElement(child);
						appropriateChildren.AddRange(processResult);
					}
				}
			}

			return appropriateChildren;
		}

		/// <summary>
		/// Recognises a browser control either by one full type name or by shape: a
		/// FrameworkElement that exposes WebView, IsReady and AutoProcessCmdKeys properties.
		/// </summary>
		private bool IsAppropriateObject(object obj)
		{
			if (!(obj is FrameworkElement))
				return false;
            // Look at the element, try to guess whether it is something we can handle
            Type objtype = obj.GetType();
			if (objtype.FullName == "EO.Wpf.WebControl")
				return true;
			
			string[] requiredFields = new string[] { "WebView", "IsReady", "AutoProcessCmdKeys" };
			bool result = true;
			foreach (string field in requiredFields)
				result = result && FindPropertyInfo(objtype, field) != null;
			return result;
        }
		
		/// <summary>
		/// Linear search over public properties by exact name. Type.GetProperty(name) throws
		/// AmbiguousMatchException when a derived type hides an inherited property; this returns
		/// the first match instead.
		/// </summary>
		private PropertyInfo FindPropertyInfo(Type type, string name)
		{
			PropertyInfo[] fields = type.GetProperties();
			PropertyInfo result = null;
			foreach (PropertyInfo field in fields)
			{
				if (field.Name == name)
				{
					result = field;
					break;
				}
			}
			return result;
	   }

      private string GetUrl(FrameworkElement el)
      {
         PropertyInfo webView = FindPropertyInfo(el.GetType(), "WebView");
         if (webView != null)
         {
            object view = webView.GetValue(el, new object[]{});
            if (view != null)
            {
               PropertyInfo url = FindPropertyInfo(view.GetType(), "Url");
               if (url != null)
                  return (string)url.GetValue(view, new object[]{});
            }
         }
         return null;
      }
      
      /// <summary>
      /// Reads WebView.Handle by reflection. Returns IntPtr.Zero when the control has no view or
      /// the view exposes no Handle.
      /// </summary>
      private IntPtr GetHandle(FrameworkElement el)
      {
         PropertyInfo webView = FindPropertyInfo(el.GetType(), "WebView");
         if (webView != null)
         {
            object view = webView.GetValue(el, new object[]{});
            if (view != null)
            {
               PropertyInfo handle = FindPropertyInfo(view.GetType(), "Handle");
               if (handle != null)
                  return (IntPtr)handle.GetValue(view, new object[]{});
            }
         }
         return IntPtr.Zero;
      }

		/// <summary>
		/// Native parent of a window handle. IntPtr.Zero at the top of the chain ends the walk
		/// above.
		/// </summary>
		[DllImport("user32.dll", SetLastError = false)]
      public static extern IntPtr GetParent(IntPtr hwnd);

		/// <summary>
		/// Set options - control names, types and properties
		/// </summary>
		/// <param name="value">array of pairs</param>
		public void SetShownTemplatesOption(object value)
		{
			// Expects a two-dimensional string array with one row per criterion: column 0 is the
			// type name and column 1 the object name. Null, any other type, or zero rows clears
			// the list.
			string[,] controlNames = value as string[,];
			if (controlNames == null)
				this._compositeControls = null;
			else if (controlNames.GetLength(0) == 0)
				this._compositeControls = null;
			else
			{
				this._compositeControls = new TemplateShowingCriterion[controlNames.GetLength(0)];
				for (int i = 0; i < controlNames.GetLength(0); i++)
				{
					// Empty strings become null, which IsAppropriateToCriteria treats as "any".
					if (controlNames[i, 0] == "")
						this._compositeControls[i].typeName = null;
					else
						this._compositeControls[i].typeName = controlNames[i, 0];

					if (controlNames[i, 1] == "")
						this._compositeControls[i].name = null;
					else
						this._compositeControls[i].name = controlNames[i, 1];
				}
			}
			// Replacing the list drops the PB rich-text criterion, so it is appended again.
			if (this._pbTypes.AreLoaded)
				AddCompositeControl(PBTypes.RichTextBoxTypeName); // Special criterion to correct hooking of richtextbox
		}

		/// <summary>
		/// Set items options - control names, types and properties
		/// </summary>
		/// <param name="value">array of pairs</param>
		public void SetShownItemsTemplatesOption(object value)
		{
			// Same format as SetShownTemplatesOption, but matched against the ItemsControl that
			// owns a templated parent. No PB entry is appended.
			string[,] controlNames = value as string[,];
			if (controlNames == null)
			{
				this._compositeItemsControls = null;
				return;
			}
			if (controlNames.GetLength(0) == 0)
			{
				this._compositeItemsControls = null;
				return;
			}
			this._compositeItemsControls = new TemplateShowingCriterion[controlNames.GetLength(0)];
			for (int i = 0; i < controlNames.GetLength(0); i++)
			{
				if (controlNames[i, 0] == "")
					this._compositeItemsControls[i].typeName = null;
				else
					this._compositeItemsControls[i].typeName = controlNames[i, 0];

				if (controlNames[i, 1] == "")
					this._compositeItemsControls[i].name = null;
				else
					this._compositeItemsControls[i].name = controlNames[i, 1];
			}
		}

		/// <summary>
		/// Add some control to the list of composite control types
		/// </summary>
		/// <param name="typeName">Name of type of control</param>
		private void AddCompositeControl(string typeName)
		{
			TemplateShowingCriterion[] newList;
			if (this._compositeControls == null)
				newList = new TemplateShowingCriterion[1];
			else
			{
				newList = new TemplateShowingCriterion[this._compositeControls.Length + 1];
				this._compositeControls.CopyTo(newList, 0);
			}
			// The new entry has a null name, so any element of that type matches.
			newList[newList.Length - 1] = new TemplateShowingCriterion();
			newList[newList.Length - 1].typeName = typeName;
			this._compositeControls = newList;
		}

		/// <summary>
		/// Catch the new assembly load event. If user dynamically loads Xml types, we should detect that to correct our functionality
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		protected void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			// Runs for every assembly the process loads, on the loading thread. Each probe is
			// repeated until it succeeds.
			if (!this._areXmlTypesLoaded && FindType("System.Xml.XmlAttribute") != null)
				this._areXmlTypesLoaded = true;
			if (!this._pbTypes.AreLoaded)
			{
				this._pbTypes.Check();
				if (this._pbTypes.AreLoaded)
					AddCompositeControl(PBTypes.RichTextBoxTypeName); // Special criterion to correct hooking of richtextbox
			}
			List<IWPFServicesExtender> activeExtenders = new List<IWPFServicesExtender>();
			foreach (IWPFServicesExtender extender in _extenders)
			{
				if (!extender.Ready)
				{
					extender.Check();
					if (extender.Ready)
						activeExtenders.Add(extender);
				}
			}
			// Newly ready extenders are appended after the existing ones, so the earlier ones keep
			// priority in GetObjectText.
			IWPFServicesExtender[] newExtenders = new IWPFServicesExtender[_activeExtenders.Length + activeExtenders.Count];
			_activeExtenders.CopyTo(newExtenders, 0);
			activeExtenders.CopyTo(newExtenders, _activeExtenders.Length);
			_activeExtenders = newExtenders;
			
			// Each tree rule re-checks its type after every load. _treeRules is null in
			// non-simplified mode.
			if (this._treeRules != null)
			{
				for (int i = 0; i < this._treeRules.Length; i++)
					this._treeRules[i].CheckType();
			}
		}

		// Auxiluary method
		internal static Type FindType(string typeName)
		{
			// Returns the first match in assembly load order, or null. All assemblies are scanned
			// on every call, so callers keep the result in flags or in PBTypes.
			Type type = null;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType(typeName, false);
				if (type != null)
					break;
			}
			return type;
		}

		// If we can hook the specified object. All objects in the visual tree are derived from Visual. All objects which we can hook are presented in both trees (visual and logical)
		// and can be converted to FrameworkElement type or to Window type.
		public bool CanHookObjectBeCreated(object obj)
		{
			// Most objects in the visual part of tree
			if (obj is FrameworkElement)
				return true;
			
			// HwndSource is a PresentationSource, not a Visual; it stands for a window.
			if (obj is HwndSource) // Window
				return true;
			
			if (obj is FrameworkContentElement) // TextBlock menu items etc
				return true;
						
			// Null and every other type, including visuals that are not FrameworkElements, are
			// rejected.
			return false;
		} // public bool CanHookObjectBeCreated(object obj)

		/// <summary>
		/// Checks the output tree rules
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <returns>True - if point 'obj' appropriate at total tree</returns>
		protected bool CanObjectBeTCNode(DependencyObject obj)
		{
			// Non-simplified mode admits every object.
			if (this._treeRules == null)
				return true; // All objects can be TC nodes
			
			Type objType = obj.GetType();
			bool result;
			// Cached per exact runtime type, so a derived type gets its own entry even when its
			// base type has already been decided.
			if (this._allowedTypesMap.TryGetValue(objType, out result))
				return result;
			// No matching rule means the type is excluded.
			result = false;
			foreach(TCTreeRule rule in this._treeRules)
			{
				if (rule.IsAppropriateType(objType))
				{
					result = rule._include;
					break;
				}
			}
			this._allowedTypesMap[objType] = result;
			return result;
		}

		/// <summary>
		/// Converts the raw TC node object into a real TC node object.
		/// </summary>
		/// <param name="tcNode">A raw TC node object.</param>
		/// <returns>A real TC node object corresponding to the raw TC node object.</returns>
		protected DependencyObject RawTCNodeToTCNode(DependencyObject tcNode)
		{
			// Climbs raw parents until one passes the tree rules. At the top, a root visual is
			// accepted even if the rules exclude its type; any other object with no admissible
			// ancestor yields null.
			DependencyObject result = tcNode;
			while (!this.CanObjectBeTCNode(result))
			{
				DependencyObject parent = GetRawParent(result);
				if (parent == null)
				{
					if (result is Visual && IsVisualRoot((Visual)result))
						return result;
					else
						return null;
				}
				result = parent;
			}
			return result;
		} // protected DependencyObject RawTCNodeToTCNode(DependencyObject tcNode)

		/// <summary>
		/// Priority used by every synchronous marshal in these classes.
		/// </summary>
		internal static readonly DispatcherPriority _dispatcherPriority = DispatcherPriority.Normal;

		/// <summary>
		/// Get logical and visual children. Return result as DependencyObject array.
		/// </summary>
		/// <param name="dependencyObject">Node</param>
		/// <param name="improvedOrder">Properly oredering of objects</param>
		/// <returns>Children array</returns>
		protected List<DependencyObject> GetRawChildren(DependencyObject dependencyObject, bool improvedOrder)
		{
			List<DependencyObject> children = new List<DependencyObject>(16);
			Visual visual = dependencyObject as Visual;
			if (visual != null)
			{
				// Visual children come first. Elements that cannot be hooked, and template parts,
				// are replaced by their own children inside PushRealVisualChildren.
				PushRealVisualChildren(visual, children, improvedOrder);
				for (int i = 0; i < children.Count; i++)
				{
					// A visual child whose logical parent is a different non-visual raw node is
					// dropped, because GetRawParent reports that logical node as its parent.
					// Keeping it here would list it in two places.
					DependencyObject logicalParent = LogicalTreeHelper.GetParent(children[i]);
					if (logicalParent != null)
					{
						if (logicalParent != dependencyObject && !(logicalParent is Visual) && IsRawTCTreeNode(logicalParent))
						{
							children.RemoveAt(i);
							i--;
						}
					}
				}
				// Non-visual logical children, such as content elements, follow the visual ones.
				PushNonVisualChildren(visual, children);
			}
			else
				PushLogicalChildren(dependencyObject, children);

			return children;
		} // protected List<DependencyObject> GetRawChildren(DependencyObject dependencyObject, bool improvedOrder)
		
		/// <summary>
		/// Get logical and visual children of node 'dependencyObject'
		/// </summary>
		/// <param name="dependencyObject">Node</param>
		/// <param name="improvedOrder">Properly ordering of children</param>
		/// <returns>All logical and visual children</returns>
		public DependencyObject[] GetChildren(DependencyObject dependencyObject, bool improvedOrder)
		{
			// Children that fail the tree rules are replaced in place by their own raw children.
			// The index does not advance, so the inserted children are tested too. Example: [A, P,
			// B], where P is an excluded Panel holding X and Y, becomes [A, X, Y, B]; if X were
			// also excluded, its children would take its place next.
			List<DependencyObject> children = this.GetRawChildren(dependencyObject, improvedOrder);
			int i = 0;
			while (i < children.Count)
			{
				if (this.CanObjectBeTCNode(children[i]))
					i++;
				else
				{
					List<DependencyObject> subChildren = GetRawChildren(children[i], improvedOrder);
					children.RemoveAt(i);
					children.InsertRange(i, subChildren);
				}
			}
			DependencyObject[] result = new DependencyObject[children.Count];
			children.CopyTo(result);
			return result;
		} // public DependencyObject[] GetChildren(DependencyObject dependencyObject)

		/// <summary>
		/// Getting logical and visual children of object 'dependencyObject' and names of children following test standards
		/// </summary>
		/// <param name="dependencyObject">Node</param>
		/// <param name="children">Children references</param>
		/// <param name="names">Names of children</param>
		/// <param name="indexesAmongName">Indices of nodes with same names (1-based)</param>
		/// <param name="uniqueNames">Whether name is unique</param>
		/// <param name="captions">Texts</param>
		/// <param name="indexes">Indices</param>
		/// <param name="hParentWindow">Parent Window handle</param>
		public void GetChildrenNaming(DependencyObject dependencyObject, bool useNames, out DependencyObject[] children,
										out string[] names, out int[] indexesAmongName, out bool[] uniqueNames,
										out string[] captions, out int[] indexes, out IntPtr hParentWindow)
		{
			// All outputs start null so that early returns stay consistent. No window gives
			// all-null arrays with a zero handle; no children gives null arrays with the real
			// handle.
			children = null;
			names = null;
			captions = null;
			indexes = null;
			indexesAmongName = null;
			uniqueNames = null;
			
			// The one window handle, that of the parent, is reported for all children.
			hParentWindow = GetObjectWindow(dependencyObject);
			if (hParentWindow == IntPtr.Zero)
				return;

			// Enumarate children of the object
			children = this.GetChildren(dependencyObject, false);
			if (children == null)
				return;
			if (children.Length == 0)
			{
				children = null;
				return;
			}

			int childrenNum = children.Length;
			
			// names, indexesAmongName and uniqueNames stay null when names are not requested.
			if (useNames)
			{
				names = new string[children.Length];
				indexesAmongName = new int[children.Length];
				uniqueNames = new bool[children.Length];
			}
			captions = new string[children.Length];
			indexes = new int[children.Length];
			
			//Retrieve information
			for (int i = 0; i < children.Length; ++i)
			{
				DependencyObject child = children[i];
				if (useNames)
				{
					names[i] = GetTCNodeName(child);
				}
				captions[i] = this.GetTCNodeCaption(child);
				// 0 marks a child that is not yet numbered; the passes below fill it in.
				indexes[i] = 0;
			}
			
			// Fill indexes all the same object type
			ItemsControl itemsControl = dependencyObject as ItemsControl;
			// Item containers are numbered by item position, starting at 1, but only when the
			// generator maps that index back to this very child.
			if (itemsControl != null)
			{
				ItemContainerGenerator generator = itemsControl.ItemContainerGenerator;
				if (generator != null)
				{
					for (int i = 0; i < childrenNum; ++i)
					{
						DependencyObject child = children[i];
						int itemIndex = generator.IndexFromContainer(child);
						if (itemIndex >= 0 && generator.ContainerFromIndex(itemIndex) == child)
							indexes[i] = itemIndex + 1;
					}
				}
			}

			// Without an ItemsControl, one or two children are numbered directly, with the same
			// result the dictionary pass would give.
			if (itemsControl == null && indexes.Length == 1)
			{
				indexes[0] = 1;
			}
			else if (itemsControl == null && indexes.Length == 2)
			{
				if (children[0].GetType().Name == children[1].GetType().Name)
				{
					indexes[0] = 1;
					indexes[1] = 2;
				}
				else
				{
					indexes[0] = 1;
					indexes[1] = 1;
				}
			}
			else // optimized version for a large number of elements
			{
				// Numbers each child that is still 0, starting at 1, among earlier children with
				// the same short type name. Children already numbered as item containers are
				// skipped and do not advance the counters. Example: Button, TextBox, Button gives
				// 1, 1, 2.
				Dictionary<string, int> lastIndexes = new Dictionary<string, int>(childrenNum * 2);
				for (int i = 0; i < childrenNum; ++i)
				{
					if (indexes[i] != 0)
						continue;
					string typeName = children[i].GetType().Name;
					int lastIndex = 0;
					lastIndexes.TryGetValue(typeName, out lastIndex);
					indexes[i] = ++lastIndex;
					lastIndexes[typeName] = lastIndex;
				}
			}

			// Process names according to indexing standard
			if (useNames)
			{
				// Names follow the same scheme: unnamed children keep index 0 and uniqueNames
				// false.
				if (indexesAmongName.Length == 1)
				{
					if (!string.IsNullOrEmpty(names[0]))
					{
						indexesAmongName[0] = 1;
						uniqueNames[0] = true;
					}
				}
				else if (indexesAmongName.Length == 2)
				{
					// String.Equals is also true when both names are null; the empty check below
					// then leaves both indexes at 0.
					if (String.Equals(names[0], names[1]))
					{
						if (!string.IsNullOrEmpty(names[0]))
						{
							indexesAmongName[0] = 1;
							indexesAmongName[1] = 2;
						}
					}
					else
					{
						if (!string.IsNullOrEmpty(names[0]))
						{
							indexesAmongName[0] = 1;
							uniqueNames[0] = true;
						}
						if (!string.IsNullOrEmpty(names[1]))
						{
							indexesAmongName[1] = 1;
							uniqueNames[1] = true;
						}
					}
				}
				else // optimized version for a large number of elements
				{
					// Example: names a, empty, a, b give indexes 1, 0, 2, 1 and uniqueNames false,
					// false, false, true. A name is unique only when its final count is 1.
					Dictionary<string, int> lastIndexes = new Dictionary<string, int>(childrenNum * 2);
					for (int i = 0; i < childrenNum; ++i)
					{
						if (string.IsNullOrEmpty(names[i]))
							continue;
						string name = names[i];
						int lastIndex = 0;
						lastIndexes.TryGetValue(name, out lastIndex);
						indexesAmongName[i] = ++lastIndex;
						lastIndexes[name] = lastIndex;
					}
					for (int i = 0; i < childrenNum; ++i)
						uniqueNames[i] = !string.IsNullOrEmpty(names[i]) && lastIndexes[names[i]] == 1;
				}
			}
		} // public void GetChildrenNaming(...)

		/// <summary>
		/// Return the raw parent. Any standard approach returns not all parents and can cause NullReferenceExceptions due to huge number of problem in WPF
		/// </summary>
		/// <param name="dependencyObject">Object whose parent is acquired</param>
		/// <returns>Parent</returns>
		protected DependencyObject GetRawParent(DependencyObject dependencyObject)
		{
			// Mirrors GetRawChildren. For a visual, the parent is the nearest raw-node visual
			// ancestor, overridden by a non-visual logical parent that is itself a raw node. A
			// visual with no visual parent has no raw parent even if it has a logical one.
			// Non-visuals use the logical parent only.
			DependencyObject result = null;
			Visual visual = dependencyObject as Visual;
			if (visual != null)
			{
				Visual visualParent = VisualTreeHelper.GetParent(visual) as Visual;
				if (visualParent != null)
				{
					result = this.VisualToRawTCNode(visualParent);
					
					DependencyObject logicalParent = LogicalTreeHelper.GetParent(visual);
					if (logicalParent != null)
					{
						if (!(logicalParent is Visual) && IsRawTCTreeNode(logicalParent))
						{
							result = logicalParent;
						}
					}
				}
			}
			else
				result = LogicalTreeHelper_GetParent(dependencyObject);
			
			return result;
		} // protected DependencyObject GetRawParent(DependencyObject dependencyObject)
		
		/// <summary>
		/// Get the parent of a dependencyObject
		/// </summary>
		/// <param name="dependencyObject">Object for which we are searching the parent</param>
		/// <returns>Parent node</returns>
		public DependencyObject GetParent(DependencyObject dependencyObject)
		{
			// The raw parent is then raised to the nearest ancestor allowed by the tree rules.
			DependencyObject rawResult = this.GetRawParent(dependencyObject);
			if (rawResult == null)
				return null;
			return RawTCNodeToTCNode(rawResult);
		} // public DependencyObject GetParent(DependencyObject dependencyObject)

		/// <summary>
		/// Checks whether objects 'descendantPretender' and 'ancestorPretender' are ancestor and descendant correspondingly
		/// </summary>
		/// <param name="descendantPretender">Child</param>
		/// <param name="ancestorPretender">Parent</param>
		/// <returns>True - names descendanct and ancestor pertain to the same tree. False - do not.</returns>
		public bool AreDescendantAndAncestor(DependencyObject descendantPretender, DependencyObject ancestorPretender)
		{
			// Strict test: the walk starts at the parent, so an object is never its own ancestor.
			// The walk always ends on null, so a null ancestorPretender gives true.
			bool result = false;
			DependencyObject curObject = descendantPretender;
			do
			{
				curObject = this.GetParent(curObject);
				if (curObject == ancestorPretender)
				{
					result = true;
					break;
				}
			}
			while (curObject != null);
			return result;
		} // public bool AreDescendantAndAncestor(DependencyObject descendantPretender, DependencyObject ancestorPretender)

		/// <summary>
		/// Checks if the specified visual is a root visual.
		/// </summary>
		/// <param name="visual">The visual.</param>
		/// <returns>True - if visual is root visual. False - does not.</returns>
		public bool IsVisualRoot(Visual visual)
		{
			// A root visual is attached to a presentation source and has no visual parent.
			return (PresentationSource_FromVisual(visual) != null && VisualTreeHelper_GetParent(visual) == null);
		}

		/// <summary>
		/// Returns window node of a specified node 'obj'
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>Window node containing a specified node. Null if there is no window node.</returns>
		public IntPtr GetObjectWindow(DependencyObject obj)
		{
			// Only an HwndSource yields a handle. A visual shown through another kind of
			// presentation source, or not shown at all, gives IntPtr.Zero.
			Visual visual = obj as Visual;
			if (visual != null)
			{
				HwndSource hwndSource = PresentationSource_FromVisual(visual) as HwndSource;
				if (hwndSource == null)
					return IntPtr.Zero;
				else
					return hwndSource.Handle;
			}
			else
			{
				// Non-visuals recurse up the logical tree. A Visual3D with no logical parent falls
				// back to its visual parent.
				DependencyObject parent = LogicalTreeHelper_GetParent(obj);
				if (parent == null && obj is System.Windows.Media.Media3D.Visual3D)
					parent = this.VisualTreeHelper_GetParent(obj);
				if (parent != null)
					return this.GetObjectWindow(parent);
				else
					return IntPtr.Zero;
			}
		} // public IntPtr GetObjectWindow(DependencyObject obj)

		/// <summary>
		/// Get two parents per one function call
		/// </summary>
		/// <param name="obj">Object</param>
		/// <param name="parent">Direct parant</param>
		/// <param name="parentWindow">Parent window</param>
		public void GetTCNodeParents(DependencyObject obj, out DependencyObject parent, out IntPtr parentWindow)
		{
			// Objects that are not nodes get null and IntPtr.Zero, so the caller can tell them
			// apart in one round trip.
			if (this.IsTCTreeNode(obj))
			{
				parent = this.GetParent(obj);
				parentWindow = this.GetObjectWindow(obj);
			}
			else
			{
				parent = null;
				parentWindow = IntPtr.Zero;
			}
		}// public void GetTCNodeParents(DependencyObject obj, out DependencyObject parent, out IntPtr parentWindow)

		/// <summary>
		/// Get TC node Name
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>Name of node</returns>
		public string GetTCNodeName(DependencyObject obj)
		{
			// Name is read only from FrameworkElement and FrameworkContentElement; other objects
			// report null.
			if (obj is FrameworkElement || obj is FrameworkContentElement)
			{
				return (string)this.GetPropertyValue(obj, "Name");
			}
			else
			{
				return null;
			}
		} // public string GetTCNodeName(DependencyObject obj)

		/// <summary>
		/// Get index of node among name
		/// </summary>
		/// <param name="obj">Node</param>
		/// <param name="uniqueName">Out parameter uniqueName - true if an object has unique name, false - if it hasn't</param>
		/// <returns>Index of node among named nodes</returns>
		public int GetTCNodeIndexAmongName(DependencyObject obj, out bool uniqueName)
		{
			// Returns 0 for an unnamed object. Otherwise the result is 1 plus the number of
			// same-named siblings before the object. uniqueName turns false at the first
			// same-named sibling on either side, and the walk stops at the first one after the
			// object. Example: siblings named a, b, a (this object), a give 2 and false.
			uniqueName = false;
			
			string name = this.GetTCNodeName(obj);
			if (string.IsNullOrEmpty(name))
				return 0;
			
			uniqueName = true;
			// A named object with no parent counts as unique.
			DependencyObject parent = this.GetParent(obj);
			if (parent == null)
				return 1;
			
			DependencyObject[] parentChildren = GetChildren(parent, false);
			int result = 1;
			bool afterObj = false;
			foreach(DependencyObject child in parentChildren)
			{
				if (obj == child)
					afterObj = true;
				else if (name.Equals(this.GetTCNodeName(child)))
				{
					uniqueName = false;
					if (afterObj)
						break;
					result++;
				}
			}
			return result;
		} // public int GetTCNodeIndexAmongName(DependencyObject obj)

		/// <summary>
		/// Get node caption
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>Text</returns>
		public string GetTCNodeCaption(DependencyObject obj)
		{
			// Checks run in a fixed order: TextBlock, Window, the PB types, headered and content
			// controls, Glyphs, AccessText. The first check that matches decides.
			if (obj is FrameworkElement)
			{
				if (obj is TextBlock)
				{
					return (string)this.GetPropertyValue(obj, "Text");
				}
				else if (obj is Window)
				{
					return (string)this.GetPropertyValue(obj, "Title");
				}
				else if (this._pbTypes.AreLoaded)
				{
					// IsInstanceOfType on the PB Type fields is reached only after AreLoaded,
					// because an incomplete load leaves some of them null.
					if (this._pbTypes.RadioButtonType.IsInstanceOfType(obj) || this._pbTypes.CommandButtonType.IsInstanceOfType(obj) || this._pbTypes.StaticTextType.IsInstanceOfType(obj) || this._pbTypes.TabPageType.IsInstanceOfType(obj))
						return this.GetPropertyValue(obj, "Text") as string;
					else if (this._pbTypes.ListViewItemType.IsInstanceOfType(obj) || this._pbTypes.TreeViewItemType.IsInstanceOfType(obj))
						return this.GetPropertyValue(obj, "Label") as string;
				}
				if (obj is HeaderedContentControl || obj is HeaderedItemsControl)
				{
					object value = this.GetPropertyValue(obj, "Header");
					string text = null;
					// XML data is read only when plain extraction has failed, System.Xml is
					// already loaded, and no header template or selector decides the display.
					// Otherwise a header that cannot be read gives null.
					if (!TryGetStringFromPropertyValue(value, out text) && this._areXmlTypesLoaded && this.GetPropertyValue(obj, "HeaderTemplate") == null && this.GetPropertyValue(obj, "HeaderTemplateSelector") == null && !TryGetStringFromPropertyValueFromXmlSource(value, out text))
						return null;
					return text;
				}
				else if (obj is ContentControl)
				{
					object value = this.GetPropertyValue(obj, "Content");
					string text = null;
					if (!TryGetStringFromPropertyValue(value, out text) && this._areXmlTypesLoaded && this.GetPropertyValue(obj, "ContentTemplate") == null && this.GetPropertyValue(obj, "ContentTemplateSelector") == null && !TryGetStringFromPropertyValueFromXmlSource(value, out text))
						return null;
					return text;
				}
				else if (obj is Glyphs)
				{
					return (string)this.GetPropertyValue(obj, "UnicodeString");
				}
				else if (obj is AccessText)
				{
					return (string)this.GetPropertyValue(obj, "Text");
				}
			}
			else
			{
				if (obj is FrameworkContentElement)
				{
					if (obj is Run)
					{
						return (string)this.GetPropertyValue(obj, "Text");
					}
				}
			}
			return null;
		} //GetTCNodeCaption

		/// <summary>
		/// Check whether a node is visible
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>True - visible, false - invisible</returns>
		public bool IsTCNodeVisible(UIElement obj)
		{
			// An element outside any presentation source is reported hidden before IsVisible is
			// read.
			if (PresentationSource.FromVisual(obj) == null)
				return false;
			return obj.IsVisible;
		} // public bool IsTCNodeVisible(UIElement obj)

		/// <summary>
		/// Retrieves object's text
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>Object's text</returns>
		private string GetObjectText(DependencyObject obj, GetTextFromPropertyValueDelegate textRetrieverDelegate)
		{
         // Active extenders come first. The first extender that claims the object decides the
         // answer, even when its value cannot be turned into text; later extenders and the
         // built-in rules are then not tried.
         foreach (IWPFServicesExtender extender in _activeExtenders)
         {
            object objValue = null;
            if (extender.GetObjectText(obj, out objValue))
            {
               string objTextValue;
               if (textRetrieverDelegate(objValue, out objTextValue))
                  return objTextValue;
               else
                  return null;
            }
         }

			if (obj is TextBlock)
			{
				IEnumerator children = this.LogicalTreeHelper_GetChildren(obj);
				// A TextBlock with no logical children, or with exactly one string child, is plain
				// text, and its Text property is used. With inline elements the whole content
				// range is read, which flattens the inlines into one string.
				bool simpleText = false;
				if (children == null)
					simpleText = true;
				else
				{
					// An InvalidOperationException from the enumerator, raised when the collection
					// changes during enumeration, leaves simpleText false, so the content range is
					// read instead.
					try
					{
						if (this.LogicalChildrenIEnumerator_MoveNext(children, obj))
						{
							if (this.LogicalChildrenIEnumerator_getCurrent(children, obj) is string && !this.LogicalChildrenIEnumerator_MoveNext(children, obj))
								simpleText = true;
						}
						else
							simpleText = true;
					}
					catch (InvalidOperationException)
					{
					}
				}
				if (simpleText)
					return (string)this.GetPropertyValue(obj, "Text");
				TextPointer start = (TextPointer)this.GetPropertyValue(obj, "ContentStart");
				TextPointer end = (TextPointer)this.GetPropertyValue(obj, "ContentEnd");
				return new TextRange(start, end).Text;
			}
			else if (obj is Window || obj is Page)
			{
				return (string)this.GetPropertyValue(obj, "Title");
		}
			else if (this._pbTypes.AreLoaded)
			{
				if (this._pbTypes.RadioButtonType.IsInstanceOfType(obj) || this._pbTypes.CommandButtonType.IsInstanceOfType(obj) || this._pbTypes.StaticTextType.IsInstanceOfType(obj) || this._pbTypes.TabPageType.IsInstanceOfType(obj))
					return this.GetPropertyValue(obj, "Text") as string;
				else if (this._pbTypes.ListViewItemType.IsInstanceOfType(obj) || this._pbTypes.TreeViewItemType.IsInstanceOfType(obj))
					return this.GetPropertyValue(obj, "Label") as string;
			}
			// The extraction delegate decides how values such as a nested Label or a plain object
			// become text. The XML fallback works as in GetTCNodeCaption.
			if (obj is HeaderedContentControl || obj is HeaderedItemsControl)
			{
				object value = this.GetPropertyValue(obj, "Header");
				string text = null;
				if (!textRetrieverDelegate(value, out text) && this._areXmlTypesLoaded && this.GetPropertyValue(obj, "HeaderTemplate") == null && this.GetPropertyValue(obj, "HeaderTemplateSelector") == null && !TryGetStringFromPropertyValueFromXmlSource(value, out text))
					return null;
				return text;
			}
			else if (obj is ContentControl)
			{
				object value = this.GetPropertyValue(obj, "Content");
				string text = null;
				if (!textRetrieverDelegate(value, out text) && this._areXmlTypesLoaded && this.GetPropertyValue(obj, "ContentTemplate") == null && this.GetPropertyValue(obj, "ContentTemplateSelector") == null && !TryGetStringFromPropertyValueFromXmlSource(value, out text))
					return null;
				return text;
			}
			else if (obj is Glyphs)
			{
				return (string)this.GetPropertyValue(obj, "UnicodeString");
			}
			else if (obj is AccessText)
			{
				return (string)this.GetPropertyValue(obj, "Text");
			}
			else if (obj is Run)
			{
				// Run is tested before the general TextElement case, so its Text property is used
				// rather than a content range.
				return (string)this.GetPropertyValue(obj, "Text");
			}
			else if (obj is TextElement)
			{
				TextPointer start = (TextPointer)this.GetPropertyValue(obj, "ContentStart");
				TextPointer end = (TextPointer)this.GetPropertyValue(obj, "ContentEnd");
				return new TextRange(start, end).Text;
			}
			return null;
		}

		/// <summary>
		/// Retrieves object's text
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>Object's text</returns>
		public string GetObjectText(DependencyObject obj)
		{
			// Uses the variant that also unwraps Label, Decorator and ContentPresenter contents
			// and accepts any ToString result other than the bare type name.
			return this.GetObjectText(obj, this.TryGetStringFromPropertyValue2);
		}

		/// <summary>
		/// Get index of node
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>Index of node</returns>
		public int GetTCNodeIndex(DependencyObject obj)
		{
			// The index starts at 1. Root visuals get 1, and objects without a TC parent get 0.
			int result;
			Visual visual = obj as Visual;
			if (visual != null && this.IsVisualRoot(visual))
				return 1; // If the object is an root visual (e.g. HwndSource and its derived classes like Window, Page, Frame)
			string name = obj.GetType().Name;
			DependencyObject parent = this.GetParent(obj);
			if (parent == null)
				return 0;
			// An item container of an ItemsControl parent gets its item position plus 1, provided
			// the generator maps that position back to the same container.
			if (parent is ItemsControl)
			{
				ItemContainerGenerator generator = (ItemContainerGenerator)this.GetPropertyValue(parent, "ItemContainerGenerator");
				if (generator != null)
				{
					result = generator.IndexFromContainer(obj);
					if (result >= 0 && generator.ContainerFromIndex(result) == obj)
					{
						result++;
						return result;
					}
				}
			}
			// Otherwise the object is numbered among siblings with the same short type name.
			// Type.Name is used, so equal names from different namespaces share one counter. 0
			// means the object was not found among its parent's children.
			DependencyObject[] siblings = GetChildren(parent, false);
			int curIndex = 1;
			result = 0;
			foreach (DependencyObject candidateObj in siblings)
			{
				if (candidateObj == obj)
				{
					result = curIndex;
					break;
				}
				else if (candidateObj.GetType().Name == name)
					curIndex++;
			}
			return result;
		}

		/// <summary>
		/// Get index of node. This function optimally works for huge lists of children.
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>Index of node</returns>
		public int GetTCNodeIndex2(DependencyObject obj)
		{
			// Same numbering as GetTCNodeIndex, but siblings come in panel order, and each
			// ItemsControl's items are counted as one block of Items.Count, so a long list is not
			// walked item by item.
			if (!this.IsTCTreeNode(obj))
				return 0;
			Visual visual = obj as Visual;
			if (visual != null && this.IsVisualRoot(visual))
				return 1; // If the object is an root visual (e.g. HwndSource and its derived classes like Window, Page, Frame)
			string name = obj.GetType().Name;
			DependencyObject parent = this.GetParent(obj);
			if (parent == null)
				return 0;
			DependencyObject[] siblings = GetChildren(parent, true);
			ItemsControl currentControl = null;
			int currentValue = 1;
			int result = 0;
			foreach (DependencyObject candidateObj in siblings)
			{
				// itemIndex stays -1 for a child that is not a container, or whose generator maps
				// the index to a different container; such a child is counted singly.
				ItemsControl ic = ItemsControl.ItemsControlFromItemContainer(candidateObj);
				int itemIndex = -1;
				if (ic != null)
				{
					ItemContainerGenerator generator = ic.ItemContainerGenerator;
					if (generator != null)
					{
						itemIndex = generator.IndexFromContainer(candidateObj);
						if (itemIndex >= 0 && candidateObj != generator.ContainerFromIndex(itemIndex))
							itemIndex = -1;
					}
				}
				if (itemIndex < 0)
				{
					if (candidateObj == obj)
					{
						result = currentValue;
						break;
					}
					if (candidateObj.GetType().Name == name)
						currentValue++;
				}
				else
				{
					if (candidateObj == obj)
					{
						// Example: three earlier same-type siblings bring currentValue to 4. A
						// list of 10 items adds 10 at its first matching container, giving 14. For
						// a target at item index 4, if its list was already counted the result is
						// 14 - 10 + 4 = 8; if it is the first container met, the result is 4 + 4 =
						// 8.
						if (ic == currentControl) // optimization of searching (to avoid skipping all elements of huge lists of children, just for optimization)
							result = currentValue - ic.Items.Count + itemIndex;
						else
							result = currentValue + itemIndex;
						break;
					}
					// The block is added only once per ItemsControl, and only when the container's
					// type name matches the target's.
					if (candidateObj.GetType().Name == name && ic != currentControl)
					{
						currentValue += ic.Items.Count;
						currentControl = ic;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Checks whether the property value of an object is unique in a list
		/// </summary>
		/// <param name="pattern">Object</param>
		/// <param name="prop">Property</param>
		/// <param name="searchObjects">List of objects</param>
		/// <returns>True - property value is unique, false - of it is not.</returns>
		protected bool IsPropertyValueUnique(DependencyObject pattern, PropertyInfo prop, IEnumerable<DependencyObject> searchObjects)
		{
			// A null list means there is nothing to clash with.
			if (searchObjects == null)
				return true;
			object patternValue = this.GetPropertyValue(pattern, prop);
			
			foreach (DependencyObject obj in searchObjects)
			{
				// Null slots, as produced by ChooseByType and ChooseDerived, are skipped, and so
				// is the pattern itself.
				if (obj != null && obj != pattern)
				{
					
					object objValue = this.GetPropertyValue(obj, prop);
					// A null value is unique only if every other value is non-null. Non-null
					// values are compared with Equals.
					if (patternValue == null)
					{
						if (objValue != null)
							continue;
						return false;
					}
					else
					{
						if (patternValue.Equals(objValue))
							return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Checks whether the name of an object is unique in a list
		/// </summary>
		/// <param name="pattern">Object</param>
		/// <param name="searchObjects">List of objects</param>
		/// <returns>True - the name is unique, false - of it is not.</returns>
		protected bool IsNameUnique(DependencyObject pattern, IEnumerable<DependencyObject> searchObjects)
		{
			if (searchObjects == null)
				return true;
			// Names are compared across all siblings regardless of type. An empty name clashes
			// with any other empty or missing name.
			PropertyInfo feProperty = typeof(FrameworkElement).GetProperty("Name");
			PropertyInfo fceProperty = typeof(FrameworkContentElement).GetProperty("Name");

			string patternValue = null;
			if (pattern is FrameworkElement)
				patternValue = (string)this.GetPropertyValue(pattern, feProperty);
			if (pattern is FrameworkContentElement)
				patternValue = (string)this.GetPropertyValue(pattern, fceProperty);

			foreach (DependencyObject obj in searchObjects)
			{
				if (obj != null && obj != pattern)
				{
					string objValue = null;
					if (obj is FrameworkElement)
						objValue = (string)this.GetPropertyValue(obj, feProperty);
					if (obj is FrameworkContentElement)
						objValue = (string)this.GetPropertyValue(obj, fceProperty);
					if (string.IsNullOrEmpty(patternValue))
					{
						if (!string.IsNullOrEmpty(objValue))
							continue;
						return false;
					}
					else
					{
						if (patternValue.Equals(objValue))
							return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Checks name of a control and names of siblings with the same type
		/// </summary>
		/// <param name="obj">Control</param>
		/// <param name="searchObjects">Objects of the same level</param>
		/// <returns>True - the name is unique, false - if it is not</returns>
		internal bool IsObjectTextUnique(DependencyObject pattern, IEnumerable<DependencyObject> searchObjects)
		{
			if (searchObjects == null)
				return true;
			string patternValue = GetObjectText(pattern);

			foreach (DependencyObject obj in searchObjects)
			{
				// Only siblings of exactly the same runtime type are compared.
				if (obj != null && obj.GetType() == pattern.GetType() && obj != pattern)
				{
					string objValue = GetObjectText(obj);
					if (string.IsNullOrEmpty(patternValue))
					{
						if (!string.IsNullOrEmpty(objValue))
							continue;
						return false;
					}
					else
					{
						if (patternValue.Equals(objValue))
							return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Returns list of objects whose properties have the same value
		/// </summary>
		/// <param name="pattern">Object to search</param>
		/// <param name="prop">Property</param>
		/// <param name="searchObjects">List of objects where we search</param>
		/// <returns>List of objects with the same property value</returns>
		protected List<DependencyObject> ChooseByPropertyValue(DependencyObject pattern, PropertyInfo prop, IEnumerable<DependencyObject> searchObjects)
		{
			// Returns null, not an empty list, when nothing matches; IsObjectTextUnique treats
			// null as unique.
			if (searchObjects == null)
				return null;
			List<DependencyObject> result = null;
			object patternValue = this.GetPropertyValue(pattern, prop);
			foreach (DependencyObject obj in searchObjects)
			{
				if (obj != null && obj.GetType() == pattern.GetType() && obj != pattern)
				{
					object objValue = this.GetPropertyValue(obj, prop);
					if (patternValue == null)
					{
						if (objValue == null)
						{
							if (result == null)
								result = new List<DependencyObject>();
							result.Add(obj);
						}
					}
					else
					{
						if (patternValue.Equals(objValue))
						{
							if (result == null)
								result = new List<DependencyObject>();
							result.Add(obj);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns list of objects with the same type
		/// </summary>
		/// <param name="pattern">Object to search</param>
		/// <param name="searchObjects">Where two search</param>
		/// <returns>List of objects with the same type</returns>
		protected DependencyObject[] ChooseByType(DependencyObject pattern, DependencyObject[] from)
		{
			if (from == null)
				return null;
			// The result keeps the input's length and positions. Slots holding other types, and
			// the pattern's own slot, are null.
			DependencyObject[] result = new DependencyObject[from.Length];
			Type patternType = pattern.GetType();
			for (int i = result.Length - 1; i >= 0; i--)
			{
				result[i] = null;
				DependencyObject obj = from[i];
				if (patternType == obj.GetType() && pattern != obj)
					result[i] = obj;
			}
			return result;
		}

		/// <summary>
		/// Returns list of objects with the same type
		/// </summary>
		/// <param name="pattern">Object to search</param>
		/// <param name="searchObjects">Where two search</param>
		/// <returns>List of objects with the same type</returns>
		protected DependencyObject[] ChooseDerived(Type baseType, DependencyObject pattern, DependencyObject[] from)
		{
			if (from == null)
				return null;
			// Like ChooseByType, but also keeps instances of subclasses of baseType.
			DependencyObject[] result = new DependencyObject[from.Length];
			for (int i = result.Length - 1; i >= 0; i--)
			{
				result[i] = null;
				if (from[i] != null)
				{
					Type objType = from[i].GetType();
						if (objType.IsSubclassOf(baseType) || objType == baseType)
						{
							if (pattern != from[i])
								result[i] = from[i];
						}
					}
				}
			return result;
		}

		/// <summary>
		/// Returns true if an enumerator contains only nulls
		/// </summary>
		/// <param name="collection"></param>
		/// <returns></returns>
		private bool ContainsOnlyNulls(IEnumerable collection)
		{
			foreach (object obj in collection)
			{
				if (obj != null)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Send properties in np format to get a name, index and parent
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>Properties in np format</returns>
		public NMSchema GetNMProperties(DependencyObject obj, bool allowNames)
		{
			// Schemas are tried in a fixed priority: root visual, no parent, AutomationId, then
			// Name and Uid if names are allowed, then type-specific text or property schemas, and
			// finally the type with or without an index.
			Visual visual = obj as Visual;
			if (visual != null && this.IsVisualRoot(visual))
				return NMSchema.Type; // If the object is an root visual (e.g. HwndSource and its derived classes like Window, Page, Frame)
			DependencyObject parent = this.GetParent(obj);
			if (parent == null)
				return NMSchema.NoSchema;
			// AutomationId wins without any uniqueness check among siblings.
			if (!string.IsNullOrEmpty(AutomationProperties.GetAutomationId(obj)))
				return NMSchema.AutomationId;
			DependencyObject[] children = GetChildren(parent, false);
			DependencyObject[] siblings;
			
			// Names
			if (allowNames)
			{
				string objName = null;
				if (obj is FrameworkElement)
				{
					PropertyInfo prop = typeof(FrameworkElement).GetProperty("Name");
					objName = (string)this.GetPropertyValue(obj, prop);
				}
				else if (obj is FrameworkContentElement)
				{
					PropertyInfo prop = typeof(FrameworkContentElement).GetProperty("Name");
					objName = (string)this.GetPropertyValue(obj, prop);
				}
				// Name is tested against every sibling; Uid is tested only against UIElement
				// siblings.
				if (!string.IsNullOrEmpty(objName) && IsNameUnique(obj, children))
				{
					return NMSchema.Name;
				}
				if (obj is UIElement)
				{
					PropertyInfo uidProp = typeof(UIElement).GetProperty("Uid");
					if (!string.IsNullOrEmpty((string)this.GetPropertyValue(obj, uidProp)) && this.IsPropertyValueUnique(obj, uidProp, this.ChooseDerived(typeof(UIElement), obj, children)))
					{
						return NMSchema.Uid;
					}
				}
			}

			// Visual
			siblings = ChooseByType(obj, children);

			// From here siblings holds only same-type siblings, with null in every other slot.
			if (obj is TextBlock || obj is TextElement)
			{
				if (IsObjectTextUnique(obj, siblings))
					return NMSchema.Type_Text;
				return NMSchema.Type_Text_Index;
			}
			
			if (obj is AccessText)
			{
				if (IsPropertyValueUnique(obj, typeof(AccessText).GetProperty("Text"), siblings))
					return NMSchema.Type_NativeText;
				return NMSchema.Type_NativeText_Index;
			}
			
			if (obj is Glyphs)
			{
				if (IsPropertyValueUnique(obj, typeof(Glyphs).GetProperty("UnicodeString"), siblings))
					return NMSchema.Type_UnicodeString;
				return NMSchema.Type_UnicodeString_Index;
			}
			if (obj is RadioButton)
			{
				// RadioButtons are told apart by text only within their group. A button alone in
				// its group gets a null list and counts as unique.
				List<DependencyObject> groupSiblings = this.ChooseByPropertyValue(obj, typeof(RadioButton).GetProperty("GroupName"), siblings);
				if (IsObjectTextUnique(obj, groupSiblings))
				{
					return NMSchema.Type_GroupName_Text;
				}
				return NMSchema.Type_GroupName_Text_Index;
			}
			if (obj is HeaderedContentControl || obj is HeaderedItemsControl || obj is ContentControl)
			{
				if (IsObjectTextUnique(obj, siblings))
				{
					return NMSchema.Type_Text;
				}
				return NMSchema.Type_Text_Index;
			}
			if (obj is ItemsControl)
			{
				if (!string.IsNullOrEmpty((string)this.GetPropertyValue(obj, "DisplayMemberPath")) && IsPropertyValueUnique(obj, typeof(ItemsControl).GetProperty("DisplayMemberPath"), siblings))
					return NMSchema.Type_DisplayMemberPath;
				else
				{
					// No same-type sibling means the type alone identifies the object.
					if (ContainsOnlyNulls(siblings))
						return NMSchema.Type;
					return NMSchema.Type_Index;
				}
			}
			if (string.IsNullOrEmpty(GetObjectText(obj)))
			{
				if (ContainsOnlyNulls(siblings))
					return NMSchema.Type;
				return NMSchema.Type_Index;
			}
			if (IsObjectTextUnique(obj, siblings))
			{
				return NMSchema.Type_Text;
			}
			return NMSchema.Type_Text_Index;
		} // public NMSchema GetNMProperties(DependencyObject obj, bool allowNames)

		/// <summary>
		/// Converts points of a control to device coordinates of its top-level window
		/// </summary>
		/// <param name="visual">Control</param>
		/// <param name="points">Physical coordinates, pairs of double values (not pixels since device-independent pixels (DIPs)are used)</param>
		public void ConvertControlToWindow(Visual visual, double[] points)
		{
			// points holds x,y pairs in the visual's own coordinates and is overwritten in place;
			// an odd trailing value is left as it is. Without a presentation source, every value
			// becomes NaN.
			PresentationSource presentationSource = PresentationSource.FromVisual(visual);
			int vertexCount = points.Length / 2;
			if (presentationSource == null)
			{
				for (int i = points.Length - 1; i >= 0; i--)
					points[i] = double.NaN;
				return;
			}
			Visual rootVisual = presentationSource.RootVisual;
			// Convert coordinates to root visual
			GeneralTransform toRootTransform = visual.TransformToAncestor(rootVisual);
			// Transfrom applied to root visual
			Transform rootTransform = System.Windows.Media.VisualTreeHelper.GetTransform(rootVisual);
			// Transform applied to root visual if no other transform specified
			Vector rootOffset = System.Windows.Media.VisualTreeHelper.GetOffset(rootVisual);
			// Device transform
			Matrix transformToDevice = presentationSource.CompositionTarget.TransformToDevice;

			for (int i = 0; i < vertexCount; i++)
			{
				Point p = new Point(points[i * 2], points[i * 2 + 1]);
				p = toRootTransform.Transform(p);
				// The transform is applied to root visual
				if (rootTransform != null) // Don't move it into cycle
					p = rootTransform.Transform(p);
				else
					p = Vector.Add(rootOffset, p);
				// Example: at 144 DPI TransformToDevice scales by 1.5, so (10, 20) in root
				// coordinates becomes (15, 30) in device pixels.
				p = transformToDevice.Transform(p);
				points[i * 2] = p.X;
				points[i * 2 + 1] = p.Y;
			}
		} // public void ConvertControlToWindow(Visual visual, double[] points)

		/// <summary>
		/// Returns rectangle of a node
		/// </summary>
		/// <param name="fe">Node</param>
		/// <returns></returns>
		public void GetControlLocationInfo(FrameworkElement fe, out IntPtr window, out double[] vertexesInWindowCoordinates, out double actualWidth, out double actualHeight)
		{
			vertexesInWindowCoordinates = null;
			// Width and height are reported even when the element is in no window; the vertex
			// array is then null.
			actualWidth = fe.ActualWidth; // Size of rectangle
			actualHeight = fe.ActualHeight;
			window = GetObjectWindow(fe);
			if (window == IntPtr.Zero)
				return;
			// Vertex order is top-left, top-right, bottom-left, bottom-right.
			// TryGetTextElementWindowRect relies on the same order.
			vertexesInWindowCoordinates = new double[] { 0, 0, actualWidth, 0, 0, actualHeight, actualWidth, actualHeight };
			ConvertControlToWindow(fe, vertexesInWindowCoordinates);
		} // public void GetControlLocationInfo(FrameworkElement fe, out IntPtr window, out double[] vertexesInWindowCoordinates, out double actualWidth, out double actualHeight)

		/// <summary>
		/// Try to retrieve a string which is in the specified object
		/// </summary>
		/// <param name="value">Value</param>
		/// <param name="stringValue">string</param>
		/// <returns>True - success, false - no success</returns>
		protected bool TryGetStringFromPropertyValue(object value, out string stringValue)
		{
			// Accepts only a string, a TextBlock or an AccessText. Null falls through every cast
			// and returns false.
			stringValue = null;
			string stringContentValue = value as string;
			if (stringContentValue != null)
			{
				stringValue = stringContentValue;
				return true;
			}
			TextBlock textBlockValue = value as TextBlock;
			if (textBlockValue != null)
			{
				stringValue = (string)this.GetPropertyValue(textBlockValue, "Text");
				return true;
			}
			AccessText accessTextValue = value as AccessText;
			if (accessTextValue != null)
			{
				stringValue = (string)this.GetPropertyValue(accessTextValue, "Text");
				return true;
			}
			return false;
		} // protected bool TryGetStringFromPropertyValue(object value, out string stringValue)

		/// <summary>
		/// Try to retrieve a string which is in the specified object
		/// </summary>
		/// <param name="value">Value</param>
		/// <param name="stringValue">string</param>
		/// <returns>True - success, false - no success</returns>
		protected bool TryGetStringFromPropertyValue2(object value, out string stringValue)
		{
			stringValue = null;
			// Null is rejected up front because the ToString fallback below needs an instance.
			if (value == null)
				return false;
			string stringContentValue = value as string;
			if (stringContentValue != null)
			{
				stringValue = stringContentValue;
				return true;
			}
			TextBlock textBlockValue = value as TextBlock;
			if (textBlockValue != null)
			{
				stringValue = (string)this.GetPropertyValue(textBlockValue, "Text");
				return true;
			}
			AccessText accessTextValue = value as AccessText;
			if (accessTextValue != null)
			{
				stringValue = (string)this.GetPropertyValue(accessTextValue, "Text");
				return true;
			}
			Label labelValue = value as Label;
			if (labelValue != null)
			{
				// Label, Decorator and ContentPresenter are unwrapped recursively until a value
				// that carries a string, or a dead end, is reached.
				object labelContent = this.GetPropertyValue(labelValue, "Content");
				if (labelContent == null)
					return false;
				return this.TryGetStringFromPropertyValue2(labelContent, out stringValue);
			}
			Decorator decoratorValue = value as Decorator;
			if (decoratorValue != null)
			{
				object decoratorChild = this.GetPropertyValue(decoratorValue, "Child");
				if (decoratorChild == null)
					return false;
				return this.TryGetStringFromPropertyValue2(decoratorChild, out stringValue);
			}
			ContentPresenter contentPresenterValue = value as ContentPresenter;
			if (contentPresenterValue != null)
			{
				object contentPresenterContent = this.GetPropertyValue(contentPresenterValue, "Content");
				if (contentPresenterContent == null)
					return false;
				return this.TryGetStringFromPropertyValue2(contentPresenterContent, out stringValue);
			}
			// As a last resort, any ToString result is accepted except the bare full type name
			// that Object.ToString returns. Example: a Button's ToString,
			// "System.Windows.Controls.Button: OK", is accepted here.
			if (!value.GetType().FullName.Equals(value.ToString()))
			{
				stringValue = value.ToString();
				return true;
			}
			return false;
		} // protected bool TryGetStringFromPropertyValue2(object value, out string stringValue)

		/// <summary>
		/// Try to retrieve a string which is in the specified object
		/// </summary>
		/// <param name="value">Value</param>
		/// <param name="stringValue">string</param>
		/// <returns>True - success, false - no success</returns>
		protected bool TryGetStringFromPropertyValue3(object value, out string stringValue)
		{
			stringValue = null;
			if (value == null)
				return false;
			string stringContentValue = value as string;
			if (stringContentValue != null)
			{
				stringValue = stringContentValue;
				return true;
			}
			TextBlock textBlockValue = value as TextBlock;
			if (textBlockValue != null)
			{
				stringValue = (string)this.GetPropertyValue(textBlockValue, "Text");
				return true;
			}
			AccessText accessTextValue = value as AccessText;
			if (accessTextValue != null)
			{
				stringValue = (string)this.GetPropertyValue(accessTextValue, "Text");
				return true;
			}
			Label labelValue = value as Label;
			if (labelValue != null)
			{
				object labelContent = this.GetPropertyValue(labelValue, "Content");
				if (labelContent == null)
					return false;
				return this.TryGetStringFromPropertyValue2(labelContent, out stringValue);
			}
			Decorator decoratorValue = value as Decorator;
			if (decoratorValue != null)
			{
				object decoratorChild = this.GetPropertyValue(decoratorValue, "Child");
				if (decoratorChild == null)
					return false;
				return this.TryGetStringFromPropertyValue2(decoratorChild, out stringValue);
			}
			ContentPresenter contentPresenterValue = value as ContentPresenter;
			if (contentPresenterValue != null)
			{
				object contentPresenterContent = this.GetPropertyValue(contentPresenterValue, "Content");
				if (contentPresenterContent == null)
					return false;
				return this.TryGetStringFromPropertyValue2(contentPresenterContent, out stringValue);
			}
			// Stricter than TryGetStringFromPropertyValue2: a ToString result that contains the
			// full type name is rejected, so "System.Windows.Controls.Button: OK" yields false
			// here.
			stringContentValue = value.ToString();
			if (stringContentValue != null && !stringContentValue.Contains(value.GetType().FullName))
			{
				stringValue = stringContentValue;
				return true;
			}
			return false;
		} // protected bool TryGetStringFromPropertyValue3(object value, out string stringValue)

		/// <summary>
		/// Try to retrieve a string value from specified DependecyObect
		/// </summary>
		/// <param name="value">Value</param>
		/// <param name="stringValue">string</param>
		/// <returns>True - success, false - no success</returns>
		protected bool TryGetStringFromPropertyValueFromXmlSource(object value, out string stringValue)
		{
			// Callers reach this only after _areXmlTypesLoaded is set. Compiling this method
			// resolves the System.Xml references, so that guard keeps the method from pulling
			// System.Xml into a process that has not loaded it.
			stringValue = null;
			if (value is System.Xml.XmlAttribute)
			{
				stringValue = ((System.Xml.XmlAttribute)value).Value;
				return true;
			}
			if (value is System.Xml.XmlElement)
			{
				stringValue = ((System.Xml.XmlElement)value).InnerText;
				return true;
			}
			return false;
		} // protected bool TryGetStringFromPropertyValueFromXmlSource(object value, out string stringValue)

		/// <summary>
		/// Adds visual children which can be hooked. Children with a templated parent are replaced with their own visual children.
		/// </summary>
		/// <param name="visual">Node</param>
		/// <param name="children">Result list</param>
		/// <param name="correctOrder">Order children of panels as in their Children collection</param>
		protected void PushRealVisualChildren(Visual visual, List<DependencyObject> children, bool correctOrder)
		{
			// Must run on the visual's dispatcher thread, because the tree is read without
			// marshaling.
			int count = VisualTreeHelper.GetChildrenCount(visual);
			if (count == 0)
				return;
			DependencyObject[] visualChildren = new DependencyObject[count];
			for (int i = 0; i < count; i++)
				visualChildren[i] = VisualTreeHelper.GetChild(visual, i);

			Panel panel = visual as Panel;
			if (correctOrder && panel != null)
			{
				// A panel that is not an items host is always reordered. An items host is
				// reordered only while its private generator field is set.
				if (!panel.IsItemsHost || this._panelDangerousField.GetValue(panel) != null)
				{
					UIElementCollection panelChildren = (UIElementCollection)this.GetPropertyValue(panel, "Children");
					if (panelChildren != null)
					{
						// Fast path: when the counts match and every visual child sits in Children
						// at its own slot, the Children order is copied over.
						bool allInCollection = count == panelChildren.Count;
						if (allInCollection)
						{
							for (int i = 0; i < visualChildren.Length; i++)
							{
								UIElement element = visualChildren[i] as UIElement;
								int index = panelChildren.IndexOf(element);
								if (element == null || index < 0 || panelChildren[index] != element)
								{
									allInCollection = false;
									break;
								}
							}
						}
						if (allInCollection)
						{
							int i = 0;
							foreach (UIElement element in panelChildren)
							{
								visualChildren[i] = element;
								i++;
							}
						}
						else
						{
							// Otherwise each panel child that is found is moved forward to the
							// next free position, and the rest keep their relative order. Example:
							// visual order [C, A, B] with Children [A, B] becomes [A, C, B] and
							// then [A, B, C].
							int nextPosition = 0;
							foreach (UIElement element in panelChildren)
							{
								if (element == null)
									continue;
								int position = nextPosition;
								while (position < visualChildren.Length && visualChildren[position] != element)
									position++;
								if (position != visualChildren.Length)
								{
									for (int j = position; j > nextPosition; j--)
										visualChildren[j] = visualChildren[j - 1];
									visualChildren[nextPosition] = element;
									nextPosition++;
								}
							}
						}
					}
				}
			}

			foreach (DependencyObject child in visualChildren)
			{
				// Stops at the first null slot.
				if (child == null)
					break;
				Visual childVisual = child as Visual;
				if (childVisual == null)
					continue;
				// Template parts and visuals that cannot be hooked are transparent: their own
				// visual children are listed in their place.
				if (CanHookObjectBeCreated(childVisual))
				{
					FrameworkElement fe = childVisual as FrameworkElement;
					if (fe != null && GetTemplatedParent(fe) != null)
						PushRealVisualChildren(childVisual, children, correctOrder);
					else
						children.Add(childVisual);
				}
				else
					PushRealVisualChildren(childVisual, children, correctOrder);
			}
		} // protected void PushRealVisualChildren(Visual visual, List<DependencyObject> children, bool correctOrder)

		/// <summary>
		/// Adds logical children which can be hooked and are not visuals
		/// </summary>
		/// <param name="visual">Node</param>
		/// <param name="children">Result list</param>
		protected void PushNonVisualChildren(Visual visual, List<DependencyObject> children)
		{
			// Visual children were added already, so only non-visual logical children are taken
			// here.
			IEnumerator logicalChildren = this.LogicalTreeHelper_GetChildren(visual);
			if (logicalChildren == null)
				return;
			// An InvalidOperationException from enumeration ends the walk and keeps the children
			// gathered so far.
			try
			{
				while (this.LogicalChildrenIEnumerator_MoveNext(logicalChildren, visual))
				{
					object child = this.LogicalChildrenIEnumerator_getCurrent(logicalChildren, visual);
					if (CanHookObjectBeCreated(child) && !(child is Visual))
						children.Add((DependencyObject)child);
				}
			}
			catch (InvalidOperationException)
			{
			}
		} // protected void PushNonVisualChildren(Visual visual, List<DependencyObject> children)

		/// <summary>
		/// Adds logical children which can be hooked. Visuals which are not shown in any window are skipped.
		/// </summary>
		/// <param name="obj">Node</param>
		/// <param name="logicalChildren">Result list</param>
		protected void PushLogicalChildren(DependencyObject obj, List<DependencyObject> logicalChildren)
		{
			IEnumerator enumerator = this.LogicalTreeHelper_GetChildren(obj);
			if (enumerator == null)
				return;
			try
			{
				while (this.LogicalChildrenIEnumerator_MoveNext(enumerator, obj))
				{
					object child = this.LogicalChildrenIEnumerator_getCurrent(enumerator, obj);
					if (!CanHookObjectBeCreated(child))
						continue;
					Visual childVisual = child as Visual;
					// Visuals not attached to any presentation source are left out.
					if (childVisual != null && this.PresentationSource_FromVisual(childVisual) == null)
						continue;
					logicalChildren.Add((DependencyObject)child);
				}
			}
			catch (InvalidOperationException)
			{
			}
		} // protected void PushLogicalChildren(DependencyObject obj, List<DependencyObject> logicalChildren)

		/// <summary>
		/// Finds the closest visual (the visual itself or its visual ancestor) which can be a raw TC node
		/// </summary>
		/// <param name="visual">Visual</param>
		/// <returns>Raw TC node or null</returns>
		public Visual VisualToRawTCNode(Visual visual)
		{
			// Climbs the visual tree past template parts and visuals that cannot be hooked, and
			// returns null if the root is passed first. It calls VisualTreeHelper directly, so it
			// must run on the dispatcher thread.
			DependencyObject current = visual;
			DependencyObject templatedParent = null;
			if (visual is FrameworkElement)
				templatedParent = GetTemplatedParent((FrameworkElement)visual);
			while (!CanHookObjectBeCreated(current) || templatedParent != null)
			{
				DependencyObject parent = VisualTreeHelper.GetParent(current);
				if (parent == null)
					return null;
				current = (Visual)parent;
				templatedParent = null;
				if (current is FrameworkElement)
					templatedParent = GetTemplatedParent((FrameworkElement)current);
			}
			return (Visual)current;
		} // public Visual VisualToRawTCNode(Visual visual)

		/// <summary>
		/// Finds the closest object (the object itself or its ancestor) which can be a raw TC node
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>Raw TC node or null</returns>
		protected DependencyObject ObjectToRawTCNode(DependencyObject obj)
		{
			// Visuals go through the visual climb. Other objects climb the logical tree, and a
			// Visual3D with no logical parent continues through its visual parent.
			if (IsRawTCTreeNode(obj))
				return obj;
			if (obj is Visual)
				return VisualToRawTCNode((Visual)obj);
			DependencyObject logicalParent = LogicalTreeHelper_GetParent(obj);
			if (logicalParent != null)
				return ObjectToRawTCNode(logicalParent);
			System.Windows.Media.Media3D.Visual3D visual3D = obj as System.Windows.Media.Media3D.Visual3D;
			if (visual3D == null)
				return null;
			DependencyObject visualParent = VisualTreeHelper_GetParent(visual3D);
			if (visualParent == null)
				return null;
			return ObjectToRawTCNode(visualParent);
		} // protected DependencyObject ObjectToRawTCNode(DependencyObject obj)

		/// <summary>
		/// Finds the TC node corresponding to an object
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>TC node or null</returns>
		public DependencyObject ObjectToTCNode(DependencyObject obj)
		{
			DependencyObject rawNode = ObjectToRawTCNode(obj);
			if (rawNode == null)
				return null;
			return RawTCNodeToTCNode(rawNode);
		} // public DependencyObject ObjectToTCNode(DependencyObject obj)

		/// <summary>
		/// Finds the TC node corresponding to an object which is a visual or a hyperlink
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>TC node or null</returns>
		public DependencyObject ObjectToFullTCNode(DependencyObject obj)
		{
			// Like ObjectToTCNode, but content elements are raised further, to the nearest Visual
			// or Hyperlink ancestor; null if there is none.
			DependencyObject node = ObjectToTCNode(obj);
			if (node == null)
				return null;
			if (node is Visual || node is Hyperlink)
				return node;
			DependencyObject current = node;
			do
			{
				current = this.GetParent(current);
			}
			while (current != null && !(current is Visual) && !(current is Hyperlink));
			return current;
		} // public DependencyObject ObjectToFullTCNode(DependencyObject obj)

		/// <summary>
		/// Get name
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>Name</returns>
		public string GetNMName(DependencyObject obj)
		{
			// Any exception while probing yields null.
			try
			{
				Type type = obj.GetType();
				// Types derived from Window or NavigationWindow get no name here.
				if (type.IsSubclassOf(typeof(Window)) || type.IsSubclassOf(typeof(NavigationWindow)))
					return null;
				else
				{
					// The object's own text wins; the label search runs only when it is missing.
					string result1 = GetObjectTextNoTypename(obj);
					if (!string.IsNullOrEmpty(result1))
						return result1;
					// Only Controls and Images look for a label.
					UIElement control = obj as Control;
					if (control == null)
						control = obj as Image;
					if (control == null)
						return null;
					UIElement curParent = VisualTreeHelper_GetParent(control) as UIElement;
					// Decorator wrappers are climbed, so the label is sought next to the outermost
					// wrapper, in that wrapper's panel.
					while (curParent is Decorator)
					{
						control = curParent;
						curParent = VisualTreeHelper_GetParent(control) as UIElement;
					}
					if (curParent == null)
						return null;
					Grid grid = curParent as Grid;
					WPFServices_Internal.PretenderInfo leftLabel, topLabel;
					if (grid != null)
					{
						int cellRow = Grid.GetRow(control);
						int cellRowSpan = Grid.GetRowSpan(control);
						int cellColumn = Grid.GetColumn(control);
						int cellColumnSpan = Grid.GetColumnSpan(control);
						leftLabel = new WPFServices_Internal.PretenderInfo();
						topLabel = new WPFServices_Internal.PretenderInfo();
						if (cellRowSpan > 0 && cellColumnSpan > 0)
						{
							foreach (UIElement child in grid.Children)
							{
								// A Label whose Target is the object wins at once.
								if (child is Label && ((Label)child).Target == obj)
									return GetObjectTextNoTypename(child);
								int testCellRowSpan = Grid.GetRowSpan(child);
								int testCellRow = Grid.GetRow(child);
								int testCellColumnSpan = Grid.GetColumnSpan(child);
								int testCellColumn = Grid.GetColumn(child);
								// Left candidate: same row, a row span no larger than the
								// control's, and a one-column cell immediately to the left. A
								// second candidate there, a Label targeted elsewhere, or a Control
								// there rejects the left side.
								if (testCellRow == cellRow && testCellRowSpan <= cellRowSpan && testCellRowSpan > 0 &&
									testCellColumn == cellColumn - 1 && testCellColumnSpan == 1)
								{
									if (child is Label)
									{
										if (((Label)child).Target == null)
											leftLabel.Obj = child;
										else
											leftLabel.Reject();
									}
									else if (child is TextBlock)
										leftLabel.Obj = child;
									else if (child is Control)
										leftLabel.Reject();
								}
                   else if (testCellRow <= cellRow && testCellRow + testCellRowSpan > cellRow &&
                        testCellColumn <= cellColumn - 1 && testCellColumn + testCellColumnSpan > cellColumn - 1 
                        && child is Control)
                     leftLabel.Reject();
								
								// A Control whose cell only covers the neighbouring cell, without
								// meeting the exact layout above, also rejects that side. The top
								// candidate mirrors the left rule: the row just above, the same
								// column, one row tall, and a column span no larger than the
								// control's.
								if (testCellRow == cellRow - 1 && testCellRowSpan == 1 &&
									testCellColumn == cellColumn && testCellColumnSpan <= cellColumnSpan && testCellColumnSpan > 0)
								{
									if (child is Label)
									{
										if (((Label)child).Target == null)
											topLabel.Obj = child;
										else
											topLabel.Reject();
									}
									else if (child is TextBlock)
										topLabel.Obj = child;
									else if (child is Control)
										topLabel.Reject();
								}
                   else if (testCellRow <= cellRow - 1 && testCellRow + testCellRowSpan > cellRow - 1 &&
                              testCellColumn <= cellColumn && testCellColumn + testCellColumnSpan > cellColumn && child is Control)
                     topLabel.Reject();
							}
						}
						// Left wins over top. Example: for a control at row 2, column 1, a
						// TextBlock at (2,0) is the left candidate and one at (1,1) is the top
						// candidate; the text of the one at (2,0) is returned.
						if (leftLabel.Obj != null)
						{
							return GetObjectTextNoTypename(leftLabel.Obj);
						}
						else if (topLabel.Obj != null)
						{
							return GetObjectTextNoTypename(topLabel.Obj);
						}
						else
							return null;

          }
         StackPanel stackPanel = curParent as StackPanel;
         // In a StackPanel other than a toolbar panel, the previous sibling supplies the name if
         // it is a TextBlock, or a Label aimed at nothing or at this object.
         if (stackPanel != null && !(stackPanel is ToolBarPanel))
         {
            int index = stackPanel.Children.IndexOf(control);
            if (index >= 1)
            {
               UIElement prevObject = stackPanel.Children[index - 1];
               if (prevObject is TextBlock)
                  return GetObjectText(prevObject);
               Label label = prevObject as Label;
               if (label != null)
               {
                  if (label.Target == null || label.Target == obj)
                     return GetObjectText(label);
               }
            }
         }
				} // else of if (type.IsSubclassOf(typeof(Window)) || type.IsSubclassOf(typeof(NavigationWindow)))
			} // try
			catch (Exception)
			{
			}
			return null;
		} // public string GetNMName(DependencyObject obj)

		internal object GetPropertyValue(DispatcherObject obj, string PropertyName)
		{
			// Calls the getter named get_<PropertyName> through WPFInvoker at the shared priority,
			// so PropertyName is the bare property name.
			return WPFInvoker.CallMethod(obj, "get_" + PropertyName, null, _dispatcherPriority);
		}

		internal object GetPropertyValue(DispatcherObject obj, PropertyInfo property)
		{
			return WPFInvoker.GetProperty(obj, property, _dispatcherPriority);
		}

		private VisualTreeHelper_GetParent_Delegate _visualTreeHelper_GetParent_Delegate = new VisualTreeHelper_GetParent_Delegate(VisualTreeHelper.GetParent);
		protected DependencyObject VisualTreeHelper_GetParent(DependencyObject obj)
		{
			// These wrappers call the helper directly on the owning thread and marshal
			// synchronously otherwise. Their delegates are built once per instance.
			if (obj.CheckAccess())
				return VisualTreeHelper.GetParent(obj);
			else
				return (DependencyObject)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, this._visualTreeHelper_GetParent_Delegate, obj);
		} // protected DependencyObject VisualTreeHelper_GetParent(DependencyObject obj)
		
		private VisualTreeHelper_GetChildrenCount_Delegate _visualTreeHelper_GetChildrenCount_Delegate = new VisualTreeHelper_GetChildrenCount_Delegate(VisualTreeHelper.GetChildrenCount);
		protected int VisualTreeHelper_GetChildrenCount(DependencyObject obj)
		{
			if (obj.CheckAccess())
				return VisualTreeHelper.GetChildrenCount(obj);
			else
				return (int)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, this._visualTreeHelper_GetChildrenCount_Delegate, obj);
		} // protected int VisualTreeHelper_GetChildrenCount(DependencyObject obj)
		
		private VisualTreeHelper_GetChild_Delegate _visualTreeHelper_GetChild_Delegate = new VisualTreeHelper_GetChild_Delegate(VisualTreeHelper.GetChild);
		protected DependencyObject VisualTreeHelper_GetChild(DependencyObject obj, int childIndex)
		{
			if (obj.CheckAccess())
				return VisualTreeHelper.GetChild(obj, childIndex);
			else
				return (DependencyObject)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, this._visualTreeHelper_GetChild_Delegate, obj, childIndex);
		} // protected DependencyObject VisualTreeHelper_GetChild(DependencyObject obj, int childIndex)
		
		private VisualTreeHelper_GetTransform_Delegate _visualTreeHelper_GetTransform_Delegate = new VisualTreeHelper_GetTransform_Delegate(VisualTreeHelper.GetTransform);
		protected Transform VisualTreeHelper_GetTransform(Visual visual)
		{
			if (visual.CheckAccess())
				return VisualTreeHelper.GetTransform(visual);
			else
				return (Transform)WPFInvoker.SyncInvoke(visual.Dispatcher, WPFServices_Internal._dispatcherPriority, this._visualTreeHelper_GetTransform_Delegate, visual);
		} // protected Transform VisualTreeHelper_GetTransform(Visual visual)
		
		private VisualTreeHelper_GetOffset_Delegate _visualTreeHelper_GetOffset_Delegate = new VisualTreeHelper_GetOffset_Delegate(VisualTreeHelper.GetOffset);
		protected Vector VisualTreeHelper_GetOffset(Visual visual)
		{
			if (visual.CheckAccess())
				return VisualTreeHelper.GetOffset(visual);
			else
				return (Vector)WPFInvoker.SyncInvoke(visual.Dispatcher, WPFServices_Internal._dispatcherPriority, this._visualTreeHelper_GetOffset_Delegate, visual);
		} // protected Vector VisualTreeHelper_GetOffset(Visual visual)

		private VisualTreeHelper_HitTest_Delegate _visualTreeHelper_HitTest_Delegate = new VisualTreeHelper_HitTest_Delegate(VisualTreeHelper.HitTest);
		protected void VisualTreeHelper_HitTest(Visual rootVisual, HitTestFilterCallback filterCallback, HitTestResultCallback resultCallback, HitTestParameters hitTestParameters)
		{
			if (rootVisual.CheckAccess())
			{
				try
				{
					VisualTreeHelper.HitTest(rootVisual, filterCallback, resultCallback, hitTestParameters);
				}
				catch
				{
				}
			}
			else
				WPFInvoker.SyncInvoke(rootVisual.Dispatcher, WPFServices_Internal._dispatcherPriority, this._visualTreeHelper_HitTest_Delegate, new object[]{rootVisual, filterCallback, resultCallback, hitTestParameters});
		} // protected void VisualTreeHelper_HitTest(Visual rootVisual, HitTestFilterCallback filterCallback, HitTestResultCallback resultCallback, HitTestParameters hitTestParameters)

		private LogicalTreeHelper_GetParent_Delegate _logicalTreeHelper_GetParent_Delegate = new LogicalTreeHelper_GetParent_Delegate(LogicalTreeHelper.GetParent);
		protected DependencyObject LogicalTreeHelper_GetParent(DependencyObject obj)
		{
			if (obj.CheckAccess())
				return LogicalTreeHelper.GetParent(obj);
			else
				return (DependencyObject)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, this._logicalTreeHelper_GetParent_Delegate, obj);
		} // protected DependencyObject LogicalTreeHelper_GetParent(DependencyObject obj)
		
		private Delegate _logicalTreeHelper_GetChildren_Delegate;
		protected IEnumerator LogicalTreeHelper_GetChildren(DependencyObject obj)
		{
			if (obj.CheckAccess())
			{
				IEnumerable result = LogicalTreeHelper.GetChildren(obj);
				if (result == null)
					return null;
				return result.GetEnumerator();
			}
			else
			{
				// The delegate points back at this method, so the marshaled call re-enters it on
				// the dispatcher thread, where CheckAccess succeeds. The returned enumerator must
				// then be advanced through the two wrappers below.
				if (this._logicalTreeHelper_GetChildren_Delegate == null)
					this._logicalTreeHelper_GetChildren_Delegate = Delegate.CreateDelegate(typeof(LogicalTreeHelper_GetChildren_Delegate), this, "LogicalTreeHelper_GetChildren");
				return (IEnumerator)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, this._logicalTreeHelper_GetChildren_Delegate, obj);
			}
		} // protected IEnumerator LogicalTreeHelper_GetChildren(DependencyObject obj)
		
		protected object LogicalChildrenIEnumerator_getCurrent(IEnumerator enumerator, DependencyObject objForSynchronization)
		{
			if (objForSynchronization.CheckAccess())
				return enumerator.Current;
			else
			{
				// A new delegate is bound on every call because the target enumerator differs each
				// time.
				Delegate propGetDelegate = Delegate.CreateDelegate(typeof(IEnumerator_getCurrent_Delegate), enumerator, typeof(IEnumerator).GetMethod("get_Current"));
				return WPFInvoker.SyncInvoke(objForSynchronization.Dispatcher, WPFServices_Internal._dispatcherPriority, propGetDelegate);
			}
		} // protected object LogicalChildrenIEnumerator_getCurrent(IEnumerator enumerator, DependencyObject objForSynchronization)
		
		protected bool LogicalChildrenIEnumerator_MoveNext(IEnumerator enumerator, DependencyObject objForSynchronization)
		{
			if (objForSynchronization.CheckAccess())
				return enumerator.MoveNext();
			else
			{
				Delegate methodCallDelegate = Delegate.CreateDelegate(typeof(IEnumerator_MoveNext_Delegate), enumerator, typeof(IEnumerator).GetMethod("MoveNext"));
				return (bool)WPFInvoker.SyncInvoke(objForSynchronization.Dispatcher, WPFServices_Internal._dispatcherPriority, methodCallDelegate);
			}
		} // protected bool LogicalChildrenIEnumerator_MoveNext(IEnumerator enumerator, DependencyObject objForSynchronization)

		private PresentationSource_FromVisual_Delegate _presentationSource_FromVisual_Delegate = new PresentationSource_FromVisual_Delegate(PresentationSource.FromVisual);
		protected PresentationSource PresentationSource_FromVisual(Visual obj)
		{
			if (obj.CheckAccess())
				return PresentationSource.FromVisual(obj);
			else
				return (PresentationSource)WPFInvoker.SyncInvoke(obj.Dispatcher, WPFServices_Internal._dispatcherPriority, this._presentationSource_FromVisual_Delegate, obj);
		} // protected PresentationSource PresentationSource_FromVisual(Visual obj)
		
		protected DependencyObject FrameworkElement_getTemplatedParent(FrameworkElement fe)
		{
			if (fe.CheckAccess())
				return fe.TemplatedParent;
			else
			{
				Delegate methodCallDelegate = Delegate.CreateDelegate(typeof(FrameworkElement_getTemplatedParent_Delegate), fe, "get_TemplatedParent");
				return (DependencyObject)WPFInvoker.SyncInvoke(fe.Dispatcher, WPFServices_Internal._dispatcherPriority, methodCallDelegate);
			}
		} // protected DependencyObject FrameworkElement_getTemplatedParent(FrameworkElement fe)

		protected GeneralTransform Visual_TransformToDescendant(Visual visual, Visual descendant)
		{
			if (visual.CheckAccess())
				return visual.TransformToDescendant(descendant);
			else
			{
				Delegate methodCallDelegate = Delegate.CreateDelegate(typeof(Visual_TransformToDescendant_Delegate), visual, "TransformToDescendant");
				return (GeneralTransform)WPFInvoker.SyncInvoke(visual.Dispatcher, WPFServices_Internal._dispatcherPriority, methodCallDelegate, descendant);
			}
		} // protected GeneralTransform Visual_TransformToDescendant(Visual visual, Visual descendant)

		protected IInputElement IContentHost_InputHitTest(IContentHost contentHost, Point point)
		{
			DispatcherObject contentHostObject = contentHost as DispatcherObject;
			if (contentHostObject.CheckAccess())
				return contentHost.InputHitTest(point);
			else
			{
				Delegate methodCallDelegate = Delegate.CreateDelegate(typeof(IContentHost_InputHitTest_Delegate), contentHost, typeof(IContentHost).GetMethod("InputHitTest"));
				return (IInputElement)WPFInvoker.SyncInvoke(contentHostObject.Dispatcher, WPFServices_Internal._dispatcherPriority, methodCallDelegate, point);
			}
		} // protected IInputElement IContentHost_InputHitTest(IContentHost contentHost, Point point)
		
		protected IList<Rect> IContentHost_GetRectangles(IContentHost contentHost, ContentElement child)
		{
			DispatcherObject contentHostObject = contentHost as DispatcherObject;
			if (contentHostObject.CheckAccess())
				return contentHost.GetRectangles(child);
			else
			{
				Delegate methodCallDelegate = Delegate.CreateDelegate(typeof(IContentHost_GetRectangles_Delegate), contentHost, typeof(IContentHost).GetMethod("GetRectangles"));
				return (IList<Rect>)WPFInvoker.SyncInvoke(contentHostObject.Dispatcher, WPFServices_Internal._dispatcherPriority, methodCallDelegate, child);
			}
		} // protected IList<Rect> IContentHost_GetRectangles(IContentHost contentHost, ContentElement child)

		/// <summary>
		/// Returns attached properties which are set (or animated) on the object and can be read
		/// </summary>
		/// <param name="obj">Object</param>
		/// <returns>Attached properties</returns>
		public IList<AttachedPropertyInfo> GetAttachedPropertiesInfo(DependencyObject obj)
		{
			List<AttachedPropertyInfo> result = new List<AttachedPropertyInfo>();
			// The filter asks for both set and unset values, so every valid attached property is
			// listed. Default-valued properties are dropped below unless they are animated.
			Attribute[] filter = new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.SetValues | PropertyFilterOptions.UnsetValues | PropertyFilterOptions.Valid) };
			foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(obj, filter))
			{
				DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(property);
				if (descriptor == null || !descriptor.IsAttached)
					continue;
				ValueSource valueSource = DependencyPropertyHelper.GetValueSource(obj, descriptor.DependencyProperty);
				if (valueSource.BaseValueSource == BaseValueSource.Default && !valueSource.IsAnimated)
					continue;
				AttachedPropertyInfo info = new AttachedPropertyInfo(descriptor);
				Type typeToApply = info.GetTypeToApply();
				if (typeToApply == null)
					continue;
				// A property declared for DependencyObject applies to anything. Otherwise the
				// object must be assignable to the declared target type.
				if (typeToApply != typeof(DependencyObject) && !typeToApply.IsAssignableFrom(obj.GetType()))
					continue;
				MethodInfo getMethod = info.GetGetMethod();
				// The getter must return object or exactly the property type.
				if (getMethod.ReturnType == typeof(object) || getMethod.ReturnType == info.GetPropertyType())
					result.Add(info);
			}
			return result;
		} // public IList<AttachedPropertyInfo> GetAttachedPropertiesInfo(DependencyObject obj)

		/// <summary>
		/// Returns the attached property of the object with the given owner type name and property name (case-insensitive)
		/// </summary>
		/// <param name="obj">Object</param>
		/// <param name="ownerType">Short name of the owner type</param>
		/// <param name="propertyName">Property name</param>
		/// <returns>Attached property or null</returns>
		public AttachedPropertyInfo GetAttachedPropertyInfo(DependencyObject obj, string ownerType, string propertyName)
		{
			Attribute[] filter = new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.SetValues | PropertyFilterOptions.UnsetValues | PropertyFilterOptions.Valid) };
			foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(obj, filter))
			{
				DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(property);
				if (descriptor == null || !descriptor.IsAttached)
					continue;
				DependencyProperty dependencyProperty = descriptor.DependencyProperty;
				// The owner type is matched by its short name, case-insensitively, and so is the
				// property name. The first property that fits is returned.
				if (!string.Equals(dependencyProperty.OwnerType.Name, ownerType, StringComparison.InvariantCultureIgnoreCase) || !string.Equals(dependencyProperty.Name, propertyName, StringComparison.InvariantCultureIgnoreCase))
					continue;
				AttachedPropertyInfo info = new AttachedPropertyInfo(descriptor);
				Type typeToApply = info.GetTypeToApply();
				if (typeToApply == null)
					continue;
				if (typeToApply != typeof(DependencyObject) && !typeToApply.IsAssignableFrom(obj.GetType()))
					continue;
				MethodInfo getMethod = info.GetGetMethod();
				if (getMethod.ReturnType == typeof(object) || getMethod.ReturnType == info.GetPropertyType())
					return info;
			}
			return null;
		} // public AttachedPropertyInfo GetAttachedPropertyInfo(DependencyObject obj, string ownerType, string propertyName)

		/// <summary>
		/// Check whether the specified node can be on the total tree and do not check if it is descendant/ancestor of some Visual
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>True - can, false - cannot</returns>
		protected bool IsRawTCTreeNode(DependencyObject obj)
		{
			// A visual qualifies when it is shown in some presentation source and is not a
			// template part. A hookable non-visual qualifies only if its logical parent does,
			// recursively.
			if (CanHookObjectBeCreated(obj))
			{
				Visual visual = obj as Visual;
				if (visual != null)
				{
					if (this.IsVisualTreeNode(visual))
					{
						FrameworkElement fe = obj as FrameworkElement;
						return (fe == null || GetTemplatedParent(fe) == null);
					}
				}
				else
				{
					DependencyObject logicalParent = LogicalTreeHelper_GetParent(obj);
					if (logicalParent == null)
						return false;
					return IsRawTCTreeNode(logicalParent);
				}
			}
			return false;
		} // protected bool IsRawTCTreeNode(DependencyObject obj)

		/// <summary>
		/// Checks whether a specified node can be on total tree
		/// </summary>
		/// <param name="obj">Node</param>
		/// <returns>True - yes, False - no</returns>
		public bool IsTCTreeNode(DependencyObject obj)
		{
			// Root visuals are always nodes, even when the rules or template checks would exclude
			// them.
			if (this.CanObjectBeTCNode(obj) && this.IsRawTCTreeNode(obj))
				return true;
			Visual visual = obj as Visual;
			return (visual != null && this.IsVisualRoot(visual));
		} // public bool IsTCTreeNode(DependencyObject obj)

		/// <summary>
		/// Finds templated parent of the control if it has one
		/// </summary>
		/// <param name="fe">Control</param>
		/// <returns>FrameworkElement which is the templated parent of fe not taking into account the root visual, parameters and DataTemplate firing</returns>
		public DependencyObject GetTemplatedParent(FrameworkElement fe)
		{
			// Elements generated from a DataTemplate report no templated parent, so they appear as
			// nodes of their own.
			DependencyObject result = this.GetRawTemplatedParent(fe);
			if (result == null)
				return null;
			if (this.IsDataTemplateControl(fe, result))
				return null;
			return result;
		} // public DependencyObject GetTemplatedParent(FrameworkElement fe)
		
		/// <summary>
		/// Finds templated parent of the control if it has one. Do not use directly, use GetTemplatedParent instead
		/// </summary>
		/// <param name="fe">Control</param>
		/// <returns>FrameworkElement which is the templated parent of fe not taking into account the root visual and parameters</returns>
		protected DependencyObject GetRawTemplatedParent(FrameworkElement fe)
		{
			// Without a real TemplatedParent, negative rules can make the visual parent act as
			// one, so the element is treated as a template part and hidden.
			DependencyObject templatedParent = fe.TemplatedParent;
			if (templatedParent == null)
			{
				Type controlType = fe.GetType();
				bool allObjectsPresented;
				bool find = this._negativeRulesTypesMap.TryGetValue(controlType, out allObjectsPresented);
				if (find && !allObjectsPresented)
					return null; // There is no rule which can change 'null' to another value
				DependencyObject visualParent = null;
				bool visualParentAcquired = false;
				allObjectsPresented = false;
				// For each rule, the element type must match, base types included, and then the
				// visual parent's type, if the rule names one. The first rule that fits returns
				// the visual parent.
				foreach (TCTreeCorrectionNegativeRule rule in _TCTreeCorrectionNegativeRules)
				{
					if (rule._objectType != null)
					{
						if (!controlType.IsSubclassOf(rule._objectType) && controlType != rule._objectType)
							continue;
						else
							allObjectsPresented = true;
					}
					if (rule._visualParentType != null)
					{
						if (!visualParentAcquired)
						{
							visualParent = VisualTreeHelper.GetParent(fe);
							visualParentAcquired = true;
						}
						if (visualParent == null)
							continue;
						Type visualParentType = visualParent.GetType();
						if (!visualParentType.IsSubclassOf(rule._visualParentType) && visualParentType != rule._visualParentType)
							continue;
					}
					if (!visualParentAcquired)
					{
						visualParent = VisualTreeHelper.GetParent(fe);
						visualParentAcquired = true;
					}			
					if (visualParent != null)
						return visualParent;
				}
				// The cache is written only on the first lookup for a type.
				if (!find)
					this._negativeRulesTypesMap[controlType] = allObjectsPresented;
				return null;
			}
			DependencyObject correctedTemplatedParent;
			// With a real templated parent, positive rules may move it one template level up or
			// clear it. The composite-control criteria may then move it up again.
			this.ApplyPositiveRulesToTemplatedParent(fe, templatedParent, out correctedTemplatedParent);
			if (correctedTemplatedParent != null)
				this.ApplyUserRulesToTemplatedParent(fe, correctedTemplatedParent, out correctedTemplatedParent);
			return correctedTemplatedParent;
		} // protected DependencyObject GetRawTemplatedParent(FrameworkElement fe)
		
		/// <summary>
		/// Applying positive user rules for templated parent. Checks both rules.
		/// Positive rule: if control is some type and templated parent is some type then change templated parent to another.
		/// </summary>
		/// <param name="fe">Control</param>
		/// <param name="templatedParent">Templated parent</param>
		/// <param name="correctedTemplatedParent">Out parameter, corrected templated parent</param>
		private void ApplyPositiveRulesToTemplatedParent(FrameworkElement fe, DependencyObject templatedParent, out DependencyObject correctedTemplatedParent)
		{
			// When a rule has no highest-templated-parent type, the templated parent is replaced
			// by its own raw templated parent. When it has one, the templated parent is cleared if
			// the outermost templated parent is of that type. Only the first rule that fully fits
			// applies.
			correctedTemplatedParent = templatedParent;
			Type controlType = fe.GetType();
			Type controlTemplatedParent = templatedParent.GetType();
			bool allObjectPresented;
			bool find = this._positiveRulesTypesMap.TryGetValue(controlType, out allObjectPresented);
			if (find && !allObjectPresented)
				return;
			Type highestLevelTemplatedParentType = null;
			string objectName = null;
			allObjectPresented = false;
			foreach (TCTreeCorrectionPositiveRule rule in _TCTreeCorrectionPositiveRules)
			{
				if (rule._objectType != null)
				{
					if (!controlType.IsSubclassOf(rule._objectType) && controlType != rule._objectType)
						continue;
					allObjectPresented = true;
				}
				if (rule._templatedParentType != null)
				{
					if (!controlTemplatedParent.IsSubclassOf(rule._templatedParentType) && controlTemplatedParent != rule._templatedParentType)
						continue;
				}
				if (rule._objectName != null)
				{
					// fe.Name is read once, and only if some rule names an object.
					if (objectName == null)
						objectName = fe.Name;
					if (!rule._objectName.Equals(objectName))
						continue;
				}
				if (rule._highestTemplatedParentType == null)
				{
					if (templatedParent is FrameworkElement)
						correctedTemplatedParent = this.GetRawTemplatedParent((FrameworkElement)templatedParent);
					else
						correctedTemplatedParent = null;
					break;
				}
				if (highestLevelTemplatedParentType == null)
				{
					if (templatedParent is FrameworkElement)
					{
						DependencyObject highestLevelTemplatedParent = GetHighestLevelTemplatedParent((FrameworkElement)templatedParent);
						if (highestLevelTemplatedParent == null)
							highestLevelTemplatedParentType = controlTemplatedParent;
						else
							highestLevelTemplatedParentType = highestLevelTemplatedParent.GetType();
					}
					else
						highestLevelTemplatedParentType = controlTemplatedParent;
				}
				if (highestLevelTemplatedParentType == null || highestLevelTemplatedParentType.IsSubclassOf(rule._highestTemplatedParentType) || highestLevelTemplatedParentType == rule._highestTemplatedParentType)
				{
					correctedTemplatedParent = null;
					break;
				}
			}
			if (!find)
				this._positiveRulesTypesMap[controlType] = allObjectPresented;
		} // private void ApplyPositiveRulesToTemplatedParent(FrameworkElement fe, DependencyObject templatedParent, out DependencyObject correctedTemplatedParent)
		
		/// <summary>
		/// Applying user severe rules for templated parent.
		/// User severe rule: set of patterns ignoring nothing templated parent, but objects below ignoring templated parent.
		/// </summary>
		/// <param name="fe"></param>
		/// <param name="correctedTemplatedParent"></param>
		private void ApplyUserRulesToTemplatedParent(FrameworkElement fe, DependencyObject templatedParent, out DependencyObject correctedTemplatedParent)
		{
			// A templated parent that matches the composite criteria, or that belongs to an
			// ItemsControl matching the item criteria, is skipped. The element takes the next
			// templated parent up, or none, and so shows inside the composite control.
			bool appropriateToCriterion = false;
			// Check the object
			if (_compositeControls != null)
			{
				appropriateToCriterion = this.IsAppropriateToCriteria(templatedParent, _compositeControls);
			}
			// Check its parent if it exists
			if (!appropriateToCriterion && _compositeItemsControls != null)
			{
				ItemsControl parent = ItemsControl.ItemsControlFromItemContainer(templatedParent);
				if (parent != null)
				{
					appropriateToCriterion = this.IsAppropriateToCriteria(parent, _compositeItemsControls);
				}
			}
			if (appropriateToCriterion)
			{
				if (templatedParent is FrameworkElement)
					correctedTemplatedParent = GetRawTemplatedParent((FrameworkElement)templatedParent);
				else
					correctedTemplatedParent = null;
			}
			else
				correctedTemplatedParent = templatedParent;
		} // private void ApplyUserRulesToTemplatedParent(FrameworkElement fe, DependencyObject templatedParent, out DependencyObject correctedTemplatedParent)
		
		/// <summary>
		/// Checks wether control is described in criteria
		/// </summary>
		/// <param name="control">Control</param>
		/// <param name="criteria">Criteria</param>
		private bool IsAppropriateToCriteria(DependencyObject control, TemplateShowingCriterion[] criteria)
		{
			// typeName matches either the short or the full type name. A criterion name never
			// matches a non-FrameworkElement unless that criterion name is null.
			string controlTypeName = control.GetType().Name;
			string controlTypeFullName = control.GetType().FullName;
			string name = null;
			FrameworkElement fe = control as FrameworkElement;
			if (fe != null)
				name = fe.Name;
			foreach (TemplateShowingCriterion controlCriterion in criteria)
			{
				if (controlCriterion.typeName == null || controlCriterion.typeName.Equals(controlTypeName) || controlCriterion.typeName.Equals(controlTypeFullName))
				{
					if (controlCriterion.name == null || controlCriterion.name.Equals(name))
					{
						// An entry with both fields null matches nothing.
						if (controlCriterion.name != null || controlCriterion.typeName != null)
							return true;
					}
				}
			}
			return false;
		} // private bool IsAppropriateToCriteria(DependencyObject control, TemplateShowingCriterion[] criteria)
		
		/// <summary>
		/// Returns highest level templated parent
		/// </summary>
		/// <param name="fe">Control</param>
		/// <returns>Control</returns>
		protected DependencyObject GetHighestLevelTemplatedParent(FrameworkElement fe)
		{
			// Follows TemplatedParent links until one is missing or is not a FrameworkElement.
			// Returns null when fe itself has none.
			DependencyObject result = null;
			DependencyObject templatedParent = this.FrameworkElement_getTemplatedParent(fe);
			while (templatedParent != null)
			{
				result = templatedParent;
				FrameworkElement tpElement = result as FrameworkElement;
				if (tpElement == null)
					templatedParent = null;
				else
					templatedParent = this.FrameworkElement_getTemplatedParent(tpElement);
			}
			return result;
		} // protected DependencyObject GetHighestLevelTemplatedParent(FrameworkElement fe)
		
		/// <summary>
		/// Checks whether control belongs to data template
		/// </summary>
		/// <param name="control">Control</param>
		/// <param name="templatedParent">Templated parent of control</param>
		/// <returns>True - control belongs to data template, false - control doesn't belong to data template</returns>
		protected bool IsDataTemplateControl(FrameworkElement control, DependencyObject templatedParent)
		{
			// A ContentPresenter as templated parent marks DataTemplate content. The control
			// counts as data-template content when the presenter has no templated parent, or when
			// the chain of templated parents ends without one. A GroupItem or a
			// non-FrameworkElement on that chain ends the test with false.
			if(templatedParent == null)
			{
				return false;
			}
			ContentPresenter presenter = templatedParent as ContentPresenter;
			if (presenter == null)
				return false;
			DependencyObject presenterTemplatedParent = this.GetRawTemplatedParent(presenter);
			if (presenterTemplatedParent == null)
				return true;
			// A TextBlock or AccessText placed directly by the presenter and not bound on Text is
			// the presenter's own text display, not user template content.
			if (control is TextBlock)
			{
				DependencyObject visualParent = this.VisualTreeHelper_GetParent(control);
				if (presenter == visualParent && !BindingOperations.IsDataBound(control, TextBlock.TextProperty))
					return false;
			}
			if (control is AccessText)
			{
				DependencyObject visualParent = this.VisualTreeHelper_GetParent(control);
				if (presenter == visualParent && !BindingOperations.IsDataBound(control, AccessText.TextProperty))
					return false;
			}
			if (presenterTemplatedParent is GroupItem)
				return false;
			FrameworkElement nextLevelParent = presenterTemplatedParent as FrameworkElement;
			if (nextLevelParent == null)
				return false;
			DependencyObject raw = GetRawTemplatedParent(nextLevelParent);
			if (raw == null)
				return true;
			return IsDataTemplateControl(nextLevelParent, raw);
		} // protected bool IsDataTemplateControl(FrameworkElement control, DependencyObject templatedParent)
		
		/// <summary>
		/// Checks whether the specified Visual belongs to some Visual tree (i.e. one of windows)
		/// </summary>
		/// <param name="visual">Visual object</param>
		/// <returns>True - visual is where. False - does not.</returns>
		protected bool IsVisualTreeNode(Visual visual)
		{
			return PresentationSource_FromVisual(visual) != null;
		}

		/// <summary>
		/// Compiled away unless TRACE_WPF is defined; calls, including the evaluation of their
		/// arguments, vanish too.
		/// </summary>
		[Conditional("TRACE_WPF")]
		protected void TraceNetType(string msg, object obj)
		{
			if (obj != null)
			{
				Trace.WriteLine(msg + obj.GetType().FullName + " (hash = " + obj.GetHashCode().ToString() + ")");
			}
		} // protected void TraceNetType(string msg, object obj)
		
		/// <summary>
		/// Keeps the first visual hit in z-order, front first. Hits on the designer overlay type
		/// named below are passed over, so the element beneath is reported.
		/// </summary>
		protected class HitTestHelper
		{
			public DependencyObject HitObject;
			public WPFServices_Internal _services;
			
			public HitTestHelper(WPFServices_Internal services)
			{
				_services = services;
			}
			
			public HitTestResultBehavior HitTestCallback(HitTestResult result)
			{
				this.HitObject = result.VisualHit;
				if (this.HitObject != null && this.HitObject.GetType().FullName.Equals("Microsoft.Windows.Design.Interaction.DesignerView+OpaqueElement"))
					return HitTestResultBehavior.Continue;
				else
					return HitTestResultBehavior.Stop;
			} // public HitTestResultBehavior HitTestCallback(HitTestResult result)
		}
		
		/// <summary>
		/// Skips invisible subtrees but lets elements with IsHitTestVisible false be hit.
		/// FilterHitTest below skips those as well.
		/// </summary>
		private HitTestFilterBehavior SoftFilterHitTest(DependencyObject obj)
		{
			UIElement element = obj as UIElement;
			if (element == null)
				return HitTestFilterBehavior.Continue;
			if (!element.IsVisible)
				return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
			return HitTestFilterBehavior.Continue;
		} // private HitTestFilterBehavior SoftFilterHitTest(DependencyObject obj)
		
		private HitTestFilterBehavior FilterHitTest(DependencyObject obj)
		{
			UIElement element = obj as UIElement;
			if (element == null)
				return HitTestFilterBehavior.Continue;
			if (!element.IsVisible)
				return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
			if (!element.IsHitTestVisible)
				return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
			return HitTestFilterBehavior.Continue;
		} // private HitTestFilterBehavior FilterHitTest(DependencyObject obj)

		/// <summary>
		/// Returns object (node) by screen coordinates
		/// </summary>
		/// <param name="dispatcherObject">Object that is a root visual, or a child</param>
		/// <param name="screenX">X coordinate of a point</param>
		/// <param name="screenY">Y coordinate of a point</param>
		/// <param name="ignoreHitTestVisibility">Whether to ignore hit test visibility (current move point inside UI element whether the purpose or not)</param>
		/// <returns>Node under the point</returns>
		public DependencyObject HitTest(DispatcherObject dispatcherObject, int screenX, int screenY, bool ignoreHitTestVisibility)
		{
			// Accepts a PresentationSource directly. Any other object is mapped to the nearest
			// visual up its logical tree, and from there to its presentation source; null when no
			// visual or source is found.
			PresentationSource presentSource = dispatcherObject as PresentationSource;
			if (presentSource == null)
			{
				Visual objVisual = dispatcherObject as Visual;
				if (objVisual == null) // If the passed in object is not visual. Now go to parents and try to find visual. If visual is not found return null.
				{
					DependencyObject curObject = (DependencyObject)dispatcherObject;
					do
					{
						curObject = this.LogicalTreeHelper_GetParent(curObject);
						if (curObject == null)
							return null;
						objVisual = curObject as Visual;
					}
					while (objVisual == null);
				}
				presentSource = PresentationSource_FromVisual(objVisual); // Get presentation source
				if (presentSource == null)
					return null;
			}
			Visual rootVisual = presentSource.RootVisual; // Extract root visual from it
			if (rootVisual == null)
				return null;
			// Screen pixels are converted to root-visual coordinates.
			Point point = rootVisual.PointFromScreen(new Point(screenX, screenY));
			WPFServices_Internal.HitTestHelper callbackHelper = new HitTestHelper(this);
			if (ignoreHitTestVisibility)
				this.VisualTreeHelper_HitTest(rootVisual, new HitTestFilterCallback(this.SoftFilterHitTest), new HitTestResultCallback(callbackHelper.HitTestCallback), new PointHitTestParameters(point));
			else
				this.VisualTreeHelper_HitTest(rootVisual, new HitTestFilterCallback(this.FilterHitTest), new HitTestResultCallback(callbackHelper.HitTestCallback), new PointHitTestParameters(point));
			// A hit on a non-UIElement visual that cannot be hooked, or on an IContentHost, may
			// belong to content inside a content host. The loop climbs visual parents up to the
			// first UIElement or Visual3D; at each IContentHost it hit-tests the host's content in
			// the host's coordinates, and a content element found there replaces the visual hit.
			if ((!this.CanHookObjectBeCreated(callbackHelper.HitObject) && !(callbackHelper.HitObject is UIElement) && callbackHelper.HitObject is Visual) || callbackHelper.HitObject is IContentHost)
			{
				DependencyObject curParent = callbackHelper.HitObject;
				// Possibly the parent contains IContentHost! This is a special case (for example StickyNote annotations). Seek in parents for IContentHost.
				do
				{
					IContentHost parentContentHost = curParent as IContentHost;
					if (parentContentHost != null)
					{
						Visual parentVisual = curParent as Visual;
						if (parentVisual == null)
							break;
						Point pointInParent = (Point)WPFInvoker.CallMethod(this.Visual_TransformToDescendant(rootVisual, parentVisual), "Transform", new object[] { point }, WPFServices_Internal._dispatcherPriority);
						DependencyObject subObj = this.IContentHost_InputHitTest(parentContentHost, pointInParent) as DependencyObject;
						if (subObj != null)
							return subObj;
					}
					if (curParent is UIElement || curParent is System.Windows.Media.Media3D.Visual3D)
						break;
					curParent = VisualTreeHelper_GetParent(curParent);
				}
				while (curParent != null);
			}
			return callbackHelper.HitObject;
		} // public DependencyObject HitTest(DispatcherObject dispatcherObject, int screenX, int screenY, bool ignoreHitTestVisibility)

		/// <summary>
		/// Check whether control or visual child elements are in point
		/// </summary>
		/// <param name="fe">Control</param>
		/// <param name="screenX">Point position</param>
		/// <param name="screenY">Point position</param>
		/// <returns>True - control or visual child elements is in point, False - not</returns>
		public bool IsObjectOrVisualChildUnderPoint(FrameworkElement fe, int screenX, int screenY)
		{
			// The strict filter is tried first. If that hit lies outside fe, a second pass ignores
			// IsHitTestVisible.
			PresentationSource presentSource = PresentationSource_FromVisual(fe);
			if (presentSource == null)
				return false;
			Visual rootVisual = presentSource.RootVisual; // Extract root visual from it
			if (rootVisual == null)
				return false;
			Point point = rootVisual.PointFromScreen(new Point(screenX, screenY));
			WPFServices_Internal.HitTestHelper callbackHelper = new HitTestHelper(this);
			this.VisualTreeHelper_HitTest(rootVisual, new HitTestFilterCallback(this.FilterHitTest), new HitTestResultCallback(callbackHelper.HitTestCallback), new PointHitTestParameters(point));
			if (IsObjectVisualChild(callbackHelper.HitObject, fe))
				return true;
			callbackHelper = new HitTestHelper(this);
			this.VisualTreeHelper_HitTest(rootVisual, new HitTestFilterCallback(this.SoftFilterHitTest), new HitTestResultCallback(callbackHelper.HitTestCallback), new PointHitTestParameters(point));
			return IsObjectVisualChild(callbackHelper.HitObject, fe);
		} // public bool IsObjectOrVisualChildUnderPoint(FrameworkElement fe, int screenX, int screenY)

		/// <summary>
		/// Checks whether obj is of visual child of of
		/// </summary>
		/// <param name="obj">Child whether</param>
		/// <param name="of">Parent whether</param>
		/// <returns>True - yes, False - no</returns>
		private bool IsObjectVisualChild(DependencyObject obj, FrameworkElement of)
		{
			// Content elements are first raised along their logical parents to the nearest visual.
			if (obj == null)
				return false;
			if (obj is Visual || obj is System.Windows.Media.Media3D.Visual3D)
				return of.IsAncestorOf(obj);
			DependencyObject current = obj;
			// Find parent visual object which is closest to the specified one (may be logical parent)
			do
			{
				current = LogicalTreeHelper_GetParent(current);
				if (current == null)
					return false;
			}
			while (!(current is Visual));
			return of.IsAncestorOf(current);
		} // private bool IsObjectVisualChild(DependencyObject obj, FrameworkElement of)
		
		/// <summary>
		/// Tries to get window rectangle of text element (reverse engineering WPF ../Controls/Primitives/DocumentViewerBase.cs)
		/// </summary>
		/// <param name="te">Text element</param>
		/// <param name="contentHost">Control</param>
		/// <param name="rect">(OUT) rectangle with window coordinates</param>
		/// <returns></returns>
		private bool TryGetTextElementWindowRect(TextElement te, IContentHost contentHost, out Rect rect)
		{
			// Unions all rectangles the host reports for the element, converts the four corners to
			// window device coordinates, and returns the axis-aligned box. Returns false when the
			// host is not a visual or reports no rectangles.
			rect = new Rect();

			// Need visual tree
			Visual visualContentHost = contentHost as Visual;
			if (visualContentHost == null)
				return false;

			// Try to acquire rectangles
			IList<Rect> rectangles = this.IContentHost_GetRectangles(contentHost, te);
			if (rectangles == null)
				return false;
			if (rectangles.Count == 0)
				return false;

			double rectLeft = rectangles[0].Left;
			double rectTop = rectangles[0].Top; 
			double rectRight = rectangles[0].Right;
			double rectBottom = rectangles[0].Bottom;
			for (int i = 1; i < rectangles.Count; i++)
			{
				if (rectangles[i].Left < rectLeft)
					rectLeft = rectangles[i].Left;
				if (rectangles[i].Top < rectTop)
					rectTop = rectangles[i].Top;
				if (rectangles[i].Right > rectRight)
					rectRight = rectangles[i].Right;
				if (rectangles[i].Bottom > rectBottom)
					rectBottom = rectangles[i].Bottom;
			}

			double[] vertexes = { rectLeft, rectTop, rectRight, rectTop, rectLeft, rectBottom, rectRight, rectBottom };
			this.ConvertControlToWindow(visualContentHost, vertexes);
			// Corners are top-left, top-right, bottom-left and bottom-right, at indices 0 to 3.
			// Under an affine transform they form a parallelogram, whose extreme X values, and
			// extreme Y values, lie on opposite corners. i ^ 3 gives the opposite corner: 0 pairs
			// with 3, and 1 pairs with 2.
			int minXIdx = 0, minYIdx = 0;
			for (int i = 1; i < 4; i++)
			{
				if (vertexes[i * 2] < vertexes[minXIdx * 2])
					minXIdx = i;
				if (vertexes[i * 2 + 1] < vertexes[minYIdx * 2 + 1])
					minYIdx = i;
			}

			rect.X = vertexes[minXIdx * 2];
			rect.Y = vertexes[minYIdx * 2 + 1];
			// Example: with no rotation, minXIdx and minYIdx are both 0, and width and height are
			// taken from corner 3, the bottom-right.
			rect.Width = vertexes[(minXIdx ^ 3) * 2] - rect.Left;
			rect.Height = vertexes[(minYIdx ^ 3) * 2 + 1] - rect.Top;
			return true;
		} // private bool TryGetTextElementWindowRect(TextElement te, IContentHost contentHost, out Rect rect)

		/// <summary>
		/// Tries to get window rectangle of text element recursively reverse engineering WPF ../Controls/Primitives/DocumentViewerBase.cs
		/// </summary>
		/// <param name="te">Text element</param>
		/// <param name="searchFrom">Search recursively from</param>
		/// <param name="rect">(OUT) rectangle with window coordinates</param>
		/// <returns></returns>
		private bool TryGetTextElementWindowRect(TextElement te, Visual searchFrom, out Rect rect)
		{
			rect = new Rect();
			// Direct children that are content hosts are tried first; only then does the search go
			// deeper, child by child.
			int count = VisualTreeHelper_GetChildrenCount(searchFrom);
			DependencyObject[] children = new DependencyObject[count];
			for (int i = 0; i < count; i++)
			{
				DependencyObject obj = VisualTreeHelper_GetChild(searchFrom, i);
				IContentHost contentHost = obj as IContentHost;
				if (contentHost != null)
				{
					if (this.TryGetTextElementWindowRect(te, contentHost, out rect))
						return true;
				}
				children[i] = obj;
			}
			foreach (DependencyObject childObj in children)
			{
				Visual childVisual = childObj as Visual;
				if (childVisual != null)
				{
					if (this.TryGetTextElementWindowRect(te, childVisual, out rect))
					return true;
				}
			}
			return false;
		} // private bool TryGetTextElementWindowRect(TextElement te, Visual searchFrom, out Rect rect)
		
		/// <summary>
		/// Retrieves window rectangle of a text element (reverse engineering WPF ../Controls/Primitives/DocumentViewerBase.cs)
		/// </summary>
		/// <param name="te">Text element</param>
		/// <returns>Rectangle with window coordinates. If window coordinates cannot be retrieved returns rectangle in the top left corner with zero width and height.</returns>
		public Rect GetTextElementWindowRect(TextElement te)
		{
			Rect result;
			// A NaN position with zero size marks failure.
			Rect zeroResult = new Rect(Double.NaN, Double.NaN, 0, 0);
			DependencyObject visualParent = te;
			// The search starts at the nearest visual among the element's logical ancestors.
			do
			{
				visualParent = LogicalTreeHelper_GetParent(visualParent);
			}
			while (visualParent != null && !(visualParent is Visual));
			if (visualParent != null)
			{
				IContentHost contentHost = visualParent as IContentHost;
				if (contentHost != null)
				{
					if (this.TryGetTextElementWindowRect(te, contentHost, out result))
						return result;
					else
						return zeroResult;
				}
				Visual visual = visualParent as Visual;
				if (visual != null)
				{
					if (this.TryGetTextElementWindowRect(te, visual, out result))
						return result;
					else
						return zeroResult;
				}
			}
			return zeroResult;
		} // public Rect GetTextElementWindowRect(TextElement te)

		/// <summary>
		/// Retrieves all window handles
		/// </summary>
		/// <returns>Window handles</returns>
		public IntPtr[] GetWindows()
		{
		   // Handles of every HwndSource known to the process. Sources whose handle is IntPtr.Zero
		   // are left out.
		   List<IntPtr> windows = new List<IntPtr>();
			foreach (object source in PresentationSource.CurrentSources)
			{
				HwndSource hwnd = source as HwndSource;
				if (hwnd != null)
				{
					IntPtr handle = hwnd.Handle;
					if (handle != IntPtr.Zero)
						windows.Add(handle);
				}
			}
			return windows.ToArray();
		} // public IntPtr[] GetWindows()

		private string GetRootName(IntPtr window)
		{
			HwndSource hwnd = HwndSource.FromHwnd(window);
			if (hwnd == null)
				return null;
			FrameworkElement rootElement = GetPropertyValue(hwnd, "RootVisual") as FrameworkElement;
			if (rootElement == null)
				return null;
			return (string)this.GetPropertyValue(rootElement, "Name");
		} // private string GetRootName(IntPtr window)

		/// <summary>
		/// Text without the type-name fallback, as used by GetNMName.
		/// </summary>
		private string GetObjectTextNoTypename(DependencyObject obj)
		{
			return GetObjectText(obj, TryGetStringFromPropertyValue3);
		} // private string GetObjectTextNoTypename(DependencyObject obj)

		private delegate bool GetTextFromPropertyValueDelegate(object value, out string text); 
		private delegate System.Windows.DependencyObject FrameworkElement_getTemplatedParent_Delegate();
		private delegate int VisualTreeHelper_GetChildrenCount_Delegate(System.Windows.DependencyObject obj);
		private delegate System.Windows.DependencyObject VisualTreeHelper_GetChild_Delegate(System.Windows.DependencyObject obj, int childIndex);
		private delegate System.Windows.Media.Transform VisualTreeHelper_GetTransform_Delegate(System.Windows.Media.Visual visual);
		private delegate void VisualTreeHelper_HitTest_Delegate(System.Windows.Media.Visual rootVisual, System.Windows.Media.HitTestFilterCallback filterCallback, System.Windows.Media.HitTestResultCallback resultCallback, System.Windows.Media.HitTestParameters hitTestParameters);
		private delegate System.Windows.DependencyObject LogicalTreeHelper_GetParent_Delegate(System.Windows.DependencyObject obj);
		private delegate System.Collections.IEnumerator LogicalTreeHelper_GetChildren_Delegate(System.Windows.DependencyObject obj);
		private delegate System.Windows.Media.GeneralTransform Visual_TransformToDescendant_Delegate(System.Windows.Media.Visual descendant);
		private delegate System.Windows.Vector VisualTreeHelper_GetOffset_Delegate(System.Windows.Media.Visual visual);
		private delegate System.Windows.DependencyObject VisualTreeHelper_GetParent_Delegate(System.Windows.DependencyObject obj);
		private delegate System.Windows.PresentationSource PresentationSource_FromVisual_Delegate(System.Windows.Media.Visual obj);
		private delegate System.Windows.IInputElement IContentHost_InputHitTest_Delegate(System.Windows.Point point);
		private delegate System.Collections.ObjectModel.ReadOnlyCollection<System.Windows.Rect> IContentHost_GetRectangles_Delegate(System.Windows.ContentElement child);
		private delegate bool IEnumerator_MoveNext_Delegate();
		private delegate object IEnumerator_getCurrent_Delegate();

		/// <summary>
		/// Positive corrections for template parts of the document viewers and sticky notes;
		/// ApplyPositiveRulesToTemplatedParent applies the first entry that fits.
		/// </summary>
		private static TCTreeCorrectionPositiveRule[] _TCTreeCorrectionPositiveRules = new TCTreeCorrectionPositiveRule[]
		{
			new TCTreeCorrectionPositiveRule(typeof(RepeatButton), typeof(System.Windows.Controls.FlowDocumentPageViewer), null, null),
			new TCTreeCorrectionPositiveRule(typeof(RepeatButton), typeof(System.Windows.Controls.FlowDocumentReader), null, null),
			new TCTreeCorrectionPositiveRule(typeof(RepeatButton), typeof(System.Windows.Controls.FlowDocumentScrollViewer), null, null),
			new TCTreeCorrectionPositiveRule(typeof(Slider), typeof(System.Windows.Controls.FlowDocumentPageViewer), null, null),
			new TCTreeCorrectionPositiveRule(typeof(Slider), typeof(System.Windows.Controls.FlowDocumentReader), null, null),
			new TCTreeCorrectionPositiveRule(typeof(Slider), typeof(System.Windows.Controls.FlowDocumentScrollViewer), null, null),
			new TCTreeCorrectionPositiveRule(typeof(ToggleButton), typeof(System.Windows.Controls.FlowDocumentReader), null, null),
			new TCTreeCorrectionPositiveRule(typeof(ToolBar), null, typeof(System.Windows.Controls.DocumentViewer), null),
			new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Button), null, typeof(System.Windows.Controls.DocumentViewer), null),
			new TCTreeCorrectionPositiveRule(typeof(System.Windows.Controls.Menu), null, typeof(System.Windows.Controls.StickyNoteControl), null),
			new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_CloseButton"),
			new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_TitleThumb"),
			new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_ResizeBottomRightThumb"),
			new TCTreeCorrectionPositiveRule(null, null, typeof(System.Windows.Controls.StickyNoteControl), "PART_ContentControl"),
			new TCTreeCorrectionPositiveRule(typeof(MenuItem), null, typeof(System.Windows.Controls.StickyNoteControl), null)
		}; // private static TCTreeCorrectionPositiveRule[] _TCTreeCorrectionPositiveRules
		
		/// <summary>
		/// Negative corrections, applied in GetRawTemplatedParent to elements that have no
		/// TemplatedParent. The first entry that fits wins, and some entries name their type by
		/// string.
		/// </summary>
		private static TCTreeCorrectionNegativeRule[] _TCTreeCorrectionNegativeRules = new TCTreeCorrectionNegativeRule[]
		{
			new TCTreeCorrectionNegativeRule(typeof(RepeatButton), typeof(Track)),
			new TCTreeCorrectionNegativeRule(typeof(Thumb), typeof(Track)),
			new TCTreeCorrectionNegativeRule("MS.Internal.Documents.FlowDocumentView", null),
			new TCTreeCorrectionNegativeRule("System.Windows.Controls.TextBoxView", null),
			new TCTreeCorrectionNegativeRule("MS.Internal.Annotations.Component.AnnotationAdorner", null),
			new TCTreeCorrectionNegativeRule(typeof(TextBlock), typeof(AccessText))
		}; // private static TCTreeCorrectionNegativeRule[] _TCTreeCorrectionNegativeRules
	} // internal class WPFServices_Internal
} // namespace RalneRex.TestComplete15.Hook

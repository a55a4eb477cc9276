/*
 * Forwards WPF events to a COM-side ItcWPFEventHandler, tagging each with the integer id it was
 * registered under. Initialize must come first: it stores the handler and builds the single
 * RoutedEventHandler delegate that every routed subscription shares. Routed events are mapped to
 * ids and added to root elements even when already handled. Direct CLR events become listeners
 * that call a type's add_ and remove_ accessors through reflection on each control whose type
 * matches. Dispose detaches both kinds, then releases and clears the handler under the same lock
 * that the forwarding methods check.
 */
namespace RalneRex.TestComplete15.Hook
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8CF0389B-1BA2-44dd-8AF7-9810B93B0CE9")]
    [SuppressUnmanagedCodeSecurity]
    public class WPFEventHandlingHelper
    {
        /// <summary>
        /// Set to null by Dispose; both forwarding methods check it under lock(this) and drop
        /// events once it is null.
        /// </summary>
        private ItcWPFEventHandler _TCRoutedEventHandler;
        /// <summary>
        /// A single shared instance; RemoveHandler needs this same delegate to detach what
        /// AddHandler attached.
        /// </summary>
        private Delegate _routedEventsHandler;
        private delegate void DoUnsubscribeFromRoutedEventsDelegate(Dispatcher dispatcher, List<UIElement> uiElements);
        private delegate void RemoveHandlerDelegate(RoutedEvent routedEvent, Delegate handler);
        /// <summary>
        /// Holds at most one listener per event id.
        /// </summary>
        private List<DirectEventListener> _directEventListeners = new List<DirectEventListener>();

        /// <summary>
        /// Elements already subscribed, so that a repeated call cannot attach the handler twice.
        /// </summary>
        private List<UIElement> _rootVisuals = new List<UIElement>();
        private Dictionary<RoutedEvent, int> _routedEvents = new Dictionary<RoutedEvent, int>();
        private List<object> _controls = new List<object>();

        public void Initialize([MarshalAs(UnmanagedType.Interface)] object TCRoutedEventHandler)
        {
            _TCRoutedEventHandler = (ItcWPFEventHandler)TCRoutedEventHandler;
            // The method is found by name, so renaming EventHandlerProcedure or changing its
            // signature makes this call fail.
            _routedEventsHandler = Delegate.CreateDelegate(
                typeof(RoutedEventHandler),
                this,
                GetType().GetMethod("EventHandlerProcedure"));
            Trace.Assert(_routedEventsHandler != null);
        }

        public void RegisterRoutedEvent(FieldInfo eventField, int eventId)
        {
            // The field must be static, since it is read with a null target. Registering the same
            // event again overwrites its id.
            _routedEvents[(RoutedEvent)eventField.GetValue(null)] = eventId;
        }

        public void Dispose()
        {
            UnsubscribeFromRoutedEvents();
            UnsubscribeFromDirectEvents();

            // Taken after unsubscribing so that an event already inside a forwarding method
            // finishes before the handler is released.
            lock (this)
            {
                if (_TCRoutedEventHandler != null)
                {
                    Marshal.ReleaseComObject(_TCRoutedEventHandler);
                    _TCRoutedEventHandler = null;
                }
            }
        }

        private class DirectEventListener
        {
            private WPFEventHandlingHelper _owner;
            private int _eventID;
            private MethodInfo _addMethod;
            private MethodInfo _removeMethod;
            private Type _controlType;

            /// <summary>
            /// DeclaredOnly means the event must be declared on controlType itself; otherwise the
            /// accessor lookup returns null.
            /// </summary>
            public DirectEventListener(WPFEventHandlingHelper owner, int eventID, Type controlType, string eventName)
            {
                _owner = owner;
                _eventID = eventID;
                _controlType = controlType;
                string name = "add_" + eventName;
                _addMethod = controlType.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.InvokeMethod);
                name = "remove_" + eventName;
                _removeMethod = controlType.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.InvokeMethod);
            }

            public int EventID
            {
                get {
                    return _eventID;
                }
            }

            /// <summary>
            /// An exact type match or any subclass qualifies; for example, a listener for Control
            /// accepts a Button.
            /// </summary>
            public bool IsSupportedForControl(object control)
            {
                Type controlType = control.GetType();
                if (controlType == _controlType)
                    return true;

                return controlType.IsSubclassOf(_controlType);
            }

            public void SubscribeToControlEvent(object control)
            {
                _addMethod.Invoke(control, new object[] { new EventHandler(DirectEventHandler) });
            }

            public void UnsubscribeFromControlEvent(object control)
            {
                // A fresh delegate still removes the earlier one, because delegate equality
                // compares target and method, and both are the same here.
                _removeMethod.Invoke(control, new object[] { new EventHandler(DirectEventHandler) });
            }

            private void DirectEventHandler(object sender, EventArgs args)
            {
                _owner.DispatchDirectEvent(sender, args, _eventID);
            }
        }
        
        public void EventHandlerProcedure(object sender, RoutedEventArgs args)
        {
            // Handlers are added only for keys of _routedEvents, so the lookup finds the id
            // registered for that event.
            int eventID = _routedEvents[args.RoutedEvent];
            lock (this)
            {
                if (_TCRoutedEventHandler == null)
                    return;

                _TCRoutedEventHandler.OnRoutedEvent(sender, args, eventID);
            }
        }

        /// <summary>
        /// Only events registered before this call are attached; an element that is already in the
        /// list returns at once.
        /// </summary>
        public void SubscribeToRoutedEvents([MarshalAs(UnmanagedType.Interface)] object uiElement)
        {
            Trace.Assert(_routedEventsHandler != null);
            Trace.Assert(uiElement is UIElement);

            UIElement element = (UIElement)uiElement;
            lock (this)
            {
                if (_rootVisuals.Contains(element))
                    return;
                _rootVisuals.Add(element);
            }
            foreach (RoutedEvent routedEvent in _routedEvents.Keys) {
                // On the element's own thread the handler is added directly; otherwise
                // WPFInvoker.CallMethod runs AddHandler on the element's dispatcher and waits for
                // it.
                if (element.CheckAccess())
                    element.AddHandler(routedEvent, _routedEventsHandler, true);
                else
                    WPFInvoker.CallMethod(element, "AddHandler", 
                        new object[] { routedEvent, _routedEventsHandler, true }, 
                        DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Runs on the thread of the dispatcher that owns the given elements.
        /// </summary>
        private void DoUnsubscribeFromRoutedEvents(Dispatcher dispatcher, List<UIElement> uiElements)
        {
            foreach (UIElement element in uiElements) {
                foreach (RoutedEvent routedEvent in _routedEvents.Keys) {
                    element.RemoveHandler(routedEvent, _routedEventsHandler);
                }
            }
        }

        /// <summary>
        /// The list is copied and cleared under the lock, and removal happens afterwards. Example:
        /// two elements on another thread and one on the current thread give one immediate removal
        /// and one queued call covering two elements. Queued removals are asynchronous, so this
        /// returns before they finish.
        /// </summary>
        public void UnsubscribeFromRoutedEvents()
        {
            Trace.Assert(_routedEventsHandler != null);

            Dictionary<Dispatcher, List<UIElement>> elementsByDispatchers = new Dictionary<Dispatcher, List<UIElement>>();
            lock (this)
            {
                // group the elements by their dispatcher
                foreach (UIElement element in _rootVisuals) {
                    if (!elementsByDispatchers.ContainsKey(element.Dispatcher))
                        elementsByDispatchers[element.Dispatcher] = new List<UIElement>();
                    elementsByDispatchers[element.Dispatcher].Add(element);
                }
                _rootVisuals.Clear();
            }

            // and unsubscribe from the events in their own threads.
            // Invocation is needed in case a target element was not yet destroyed
            Delegate unsubscribeFromRoutedEvents = Delegate.CreateDelegate(
                typeof(DoUnsubscribeFromRoutedEventsDelegate), 
                this, 
                "DoUnsubscribeFromRoutedEvents"
                );
            foreach (KeyValuePair<Dispatcher, List<UIElement>> elements in elementsByDispatchers)
            {
                // Dispatchers that are shutting down are skipped, and their elements keep no entry
                // in _rootVisuals.
                if (elements.Key.HasShutdownStarted)
                    continue;
                if (elements.Key.CheckAccess())
                    DoUnsubscribeFromRoutedEvents(elements.Key, elements.Value);
                else
                    elements.Key.BeginInvoke(unsubscribeFromRoutedEvents, new object[] { elements.Key, elements.Value });
            }
        }

        public bool AreEqualEvents(FieldInfo event1Field, [MarshalAs(UnmanagedType.Interface)] object event2)
        {
            // Compares by reference, since both operands are typed as object.
            return (event1Field.GetValue(null) == event2);
        }

        internal void DispatchDirectEvent(object sender, EventArgs args, int eventID)
        {
            lock (this)
            {
                if (_TCRoutedEventHandler == null)
                    return;

                _TCRoutedEventHandler.OnDirectEvent(sender, args, eventID);
            }
        }

        public void RegisterDirectEvent(Type controlType, string eventName, int eventID)
        {
            foreach (DirectEventListener listener in _directEventListeners)
            {
                // A repeated event id is ignored even if the type or event name differs.
                if (listener.EventID == eventID)
                    return;
            }
            _directEventListeners.Add(new DirectEventListener(this, eventID, controlType, eventName));
        }

        public void SubscribeToDirectEvents([MarshalAs(UnmanagedType.Interface)] object control)
        {
            lock (this)
            {
                // Each control is subscribed once, and only listeners registered before this call
                // apply to it.
                if (_controls.Contains(control))
                    return;
                _controls.Add(control);
            }
            foreach (DirectEventListener listener in _directEventListeners)
            {
                if (listener.IsSupportedForControl(control))
                    listener.SubscribeToControlEvent(control);
            }
        }

        public void UnsubscribeFromDirectEvents()
        {
            // The lock is held while the remove accessors run, so forwarding through
            // DispatchDirectEvent waits until the loop ends.
            lock (this)
            {
                foreach (object control in _controls)
                {
                    foreach (DirectEventListener listener in _directEventListeners)
                    {
                        if (listener.IsSupportedForControl(control))
                            listener.UnsubscribeFromControlEvent(control);
                    }
                }
                _controls.Clear();
            }
        }
    }
}

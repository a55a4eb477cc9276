namespace RalneRex.TestComplete15.Hook
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Threading;
    using System.Windows.Threading;

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("195E0657-FA8F-4df4-B8AA-1E9E5D4DB53B")]
    [SuppressUnmanagedCodeSecurity]
    public class WPFInvoker
    {
        /// <summary>
        /// Default per-attempt wait of 20 seconds, shared by all instances because the field is
        /// static.
        /// </summary>
        private static TimeSpan _waitInterval = new TimeSpan(0, 0, 20);
        /// <summary>
        /// One attempt, so the retry loop body runs once and SetWaitInterval's division leaves the
        /// timeout unchanged.
        /// </summary>
        private const int _attemptCount = 1;

        private class AuxiliaryStruct
        {
            public Delegate _delegate;
            public ManualResetEvent _event;
            public object[] _parameters;
            public object _result;
        }

        // The reason that DispatcherObject.Invoke method is not used.
        // In this case it will be impossible to check timeout expiration
        // and if an application is locked no generation of exception is possible 
        [return: MarshalAs(UnmanagedType.Interface)]
        public object SyncInvoke(
            [MarshalAs(UnmanagedType.Interface)] object dispatcher, 
            int priority, 
            [MarshalAs(UnmanagedType.Interface)] object delegat, 
            IntPtr param)
        {
            // The IntPtr becomes the only argument, so the delegate must take exactly one
            // parameter that accepts it.
            return SyncInvoke((Dispatcher)dispatcher, 
                (DispatcherPriority)priority, 
                (Delegate)delegat, 
                new object[] { param });
        }

        /// <summary>
        /// Timeout is in milliseconds and split across attempts: 5000 gives 5 seconds per attempt.
        /// The value is static and affects every SyncInvoke call.
        /// </summary>
        public void SetWaitInterval(int timeout)
        {
            _waitInterval = new TimeSpan(0, 0, 0, 0, timeout / _attemptCount);
        }
        
        [ComVisible(false)]
        public static object SyncInvoke(
            Dispatcher dispatcher, 
            DispatcherPriority priority,
            Delegate delegat,
            params object[] parameters)
        {
            DispatcherOperationStatus status = DispatcherOperationStatus.Pending;
            for (int i = 0; i < _attemptCount; i++)
            {
                AuxiliaryStruct auxStruct = new AuxiliaryStruct();
                auxStruct._delegate = delegat;
                // Every path out of this block has either waited for the event or aborted the
                // operation before it ran, so InvokeDelegate never sets a disposed event.
                using (auxStruct._event = new ManualResetEvent(false))
                {
                    auxStruct._parameters = parameters;
                    DispatcherOperation operation = dispatcher.BeginInvoke(priority, _invokeDelegate, auxStruct);
                    // The timeout bounds only the wait for the dispatcher to start the operation.
                    // Once it starts, the cases below wait without limit.
                    status = operation.Wait(_waitInterval);
                    switch (status)
                    {
                        // The operation wass finished correctly
                        case DispatcherOperationStatus.Completed:
                            return auxStruct._result;
                        // The operation was aborted or timeout is expired for next step
                        case DispatcherOperationStatus.Pending:
                            // Abort fails once the operation has started or finished, so the
                            // result must then be awaited.
                            if (!operation.Abort())
                            {
                                auxStruct._event.WaitOne();
                                return auxStruct._result;
                            }
                            // After a successful abort, or an Aborted status, the loop ends and
                            // EMethodCallFailed reports the last status.
                            break;
                        // The operation started, but it is not finished. Wait for it.
                        case DispatcherOperationStatus.Executing:
                            auxStruct._event.WaitOne();
                            return auxStruct._result;
                    }
                }
            }
            throw new EMethodCallFailed(status);
        }

        private static void InvokeDelegate(AuxiliaryStruct auxStruct)
        {
            try
            {
                auxStruct._result = auxStruct._delegate.DynamicInvoke(auxStruct._parameters);
            }
            finally
            {
                // Set in finally so the waiting caller is released even when the delegate throws.
                // In that case _result stays null.
                auxStruct._event.Set();
            }
        }

        private delegate void InvokeDelegate_Delegate(AuxiliaryStruct auxStruct);
        
        /// <summary>
        /// Bound by method name during type initialization, so renaming InvokeDelegate breaks every
        /// use of WPFInvoker.
        /// </summary>
        private static Delegate _invokeDelegate =
            Delegate.CreateDelegate(typeof(InvokeDelegate_Delegate), typeof(WPFInvoker), "InvokeDelegate"); 

        
        // Invokes method in the safe manner (supportes synchronization)
        [ComVisible(false)]
        public static object CallMethod(DispatcherObject instance, string methodName, object[] parameters, DispatcherPriority priority)
        {
            // On the owning thread the call runs directly. Otherwise it is queued to the
            // instance's dispatcher and awaited with the shared timeout.
            if (instance.CheckAccess())
            {
                return CallMethodImmediately(instance, methodName, parameters);                
            }
            else
            {
                return SyncInvoke(
                    instance.Dispatcher,
                    priority,
                    _callMethodImmediately_Delegate,
                    new object[] { instance, methodName, parameters });
            }            
        }

        // Call a method of an instance (soundness)
        private delegate object CallMethodImmediately_Delegate(object instance, string methodName, object[] parameters);
        // Delegate object is created for calling WPF methods in synchronous context 
        private static Delegate _callMethodImmediately_Delegate =
            Delegate.CreateDelegate(typeof(CallMethodImmediately_Delegate), typeof(WPFInvoker), "CallMethodImmediately");
        // It MAY be thread-insafe, and synchronization of the calls is a necessity!
        private static object CallMethodImmediately(object instance, string methodName, object[] parameters)
        {
            // Only public instance methods are found, and the overload is chosen from the runtime
            // argument types.
            return instance.GetType().InvokeMember(methodName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, instance, parameters);
        }

        // Invokes static method in the safe manner (supportes synchronization)
        [ComVisible(false)]
        public static object CallStaticMethod(
            Type type, 
            string methodName, 
            object[] parameters, 
            DispatcherObject syncObject,
            DispatcherPriority priority)
        {
            // syncObject only chooses the thread. The static method runs with no instance.
            Dispatcher d = syncObject.Dispatcher;
            if (syncObject.CheckAccess())
            {
                return CallStaticMethodImmediately(type, methodName, parameters);
            }
            else
            {
                return SyncInvoke(
                    d,
                    priority,
                    _callStaticMethodImmediately_Delegate,
                    new object[] { type, methodName, parameters });
            }
        }

        // Call a static method (soundness)
        private delegate object CallStaticMethodImmediately_Delegate(Type type, string methodName, object[] parameters);
        // Delegate object is created for calling WPF methods in synchronous context 
        private static Delegate _callStaticMethodImmediately_Delegate =
            Delegate.CreateDelegate(typeof(CallStaticMethodImmediately_Delegate), typeof(WPFInvoker), "CallStaticMethodImmediately");
        // It MAY be thread-insafe, and synchronization of the calls is a necessity!
        private static object CallStaticMethodImmediately(Type type, string methodName, object[] parameters)
        {
            return type.InvokeMember(methodName,
                BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, parameters);
        }

        // Invokes property getter in the safe manner (supportes synchronization)
        [ComVisible(false)]
        public static object GetProperty(DispatcherObject instance, PropertyInfo property, DispatcherPriority priority)
        {
            if (instance.CheckAccess())
            {
                // The null index restricts this to non-indexed properties.
                return property.GetValue(instance, null);
            }
            else
            {
                return SyncInvoke(
                    instance.Dispatcher,
                    priority,
                    _getPropertyImmediately_Delegate,
                    new object[] { instance, property });
            }
        }

        // Gets property value (soundness)
        private delegate object GetPropertyImmediately_Delegate(object instance, PropertyInfo property);
        // Delegate object is created for calling WPF methods in synchronous context 
        private static Delegate _getPropertyImmediately_Delegate =
            Delegate.CreateDelegate(typeof(GetPropertyImmediately_Delegate), typeof(WPFInvoker), "GetPropertyImmediately");
        // It MAY be thread-insafe, and synchronization of the calls is a necessity!
        private static object GetPropertyImmediately(object instance, PropertyInfo property)
        {
            return property.GetValue(instance, null);
        }
    }

    internal class EMethodCallFailed : Exception
    {
        public EMethodCallFailed(DispatcherOperationStatus status)
            : base (string.Format(WPFHelpersMessages.sMethodCallFailed, status.ToString()))
        {
            // This HResult is the error code COM callers receive for the failure.
            HResult = -2080374783;
        }
    }
}

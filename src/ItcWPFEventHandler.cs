/*
 * Imports an IUnknown-based COM callback interface with one method for routed events and one for
 * direct events. Each method receives the sender and event args as interface pointers plus an
 * integer event ID.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace RalneRex.TestComplete15.Hook
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("7D05D350-2967-47d4-9934-84EA82B45249")]
    [SuppressUnmanagedCodeSecurity]
    public interface ItcWPFEventHandler
    {
        void OnRoutedEvent([MarshalAs(UnmanagedType.Interface)] object Sender, [MarshalAs(UnmanagedType.Interface)] object EventArgs, int RoutedEventID);

        void OnDirectEvent([MarshalAs(UnmanagedType.Interface)] object Sender, [MarshalAs(UnmanagedType.Interface)] object EventArgs, int DirectEventID);
    }
}

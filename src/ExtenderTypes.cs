/*
 * Declares four enums of control type names, the IWPFServicesExtender contract and
 * WPFInvokeDelegate. The contract has a Check method, a Ready flag, and a GetObjectText method
 * that returns a bool and hands the text back through an out object. WPFInvokeDelegate takes a raw
 * IntPtr.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using RalneRex.TestComplete15.Hook;
using System.Windows.Automation;

namespace RalneRex.TestComplete15.Hook
{
    enum DXCoreTypes
    {
        CheckEdit,
        BarControl, BarItemLinkControl, BarItemLinkInfo,
        GalleryItemGroupControl, GalleryItemControl
    };

    enum OldDXEditorsTypes
    {
        CheckEdit
    };

    // DXBars
    enum OldDXBarsTypes
    {
        BarControl, BarItemLinkControl
    };


    enum DXRibbonTypes
    {
        RibbonPageGroupsControl, RibbonPageGroupControl, RibbonPageHeaderControl,
        BackstageItem
    };

    interface IWPFServicesExtender
    {
        void Check();

        bool Ready { get; }

        bool GetObjectText(DependencyObject obj, out Object text);
    };

    public delegate void WPFInvokeDelegate(IntPtr data);
} // namespace RalneRex.TestComplete15.Hook

/*
 * Shows progress on a window's taskbar button through the Windows taskbar COM interface, and
 * declares an enum of build outcomes.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows.Forms;

enum BuildResult { Ok, Failed, PlayPrevious, Cancelled }

partial class TaskbarProgress
{
    [ComImport,Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ITaskbarList3 { void HrInit(); void AddTab(IntPtr hwnd); void DeleteTab(IntPtr hwnd); void ActivateTab(IntPtr hwnd); void SetActiveAlt(IntPtr hwnd); void MarkFullscreenWindow(IntPtr hwnd,[MarshalAs(UnmanagedType.Bool)]bool full); void SetProgressValue(IntPtr hwnd,ulong done,ulong total); void SetProgressState(IntPtr hwnd,int flags); }
    readonly ITaskbarList3 tb;
    public TaskbarProgress(){ tb=(ITaskbarList3)new CTaskbarList(); tb.HrInit(); }
    /// <summary>
    /// Values above 1.5 clear the bar, negative values show a full bar in the error state, and
    /// anything else sets normal progress in thousandths, so 0.25 becomes 250 of 1000; any COM
    /// failure is swallowed.
    /// </summary>
    public void Set(IntPtr hwnd,double v){try{if(v>1.5){tb.SetProgressState(hwnd,0);return;}if(v<0){tb.SetProgressState(hwnd,4);tb.SetProgressValue(hwnd,100,100);return;}tb.SetProgressState(hwnd,2);tb.SetProgressValue(hwnd,(ulong)(v*1000),1000);}catch{}}
}

/*
 * Declares the native entry points of flutter_windows.dll and a few user32 window calls. Handles
 * flow through them in order: create an engine from Properties, get its messenger, create a sized
 * view controller on it, then get the view and its HWND. The user32 calls then place, size, show
 * and focus that HWND. Messages arrive per channel through MessageCallback and are answered with
 * SendResponse.
 */
using System.Runtime.InteropServices;

namespace FenvaRa.Native;

internal static class FlutterNative
{
    private const string Engine = "flutter_windows.dll";

    /// <summary>
    /// Sequential layout with Unicode strings makes each string field a UTF-16 pointer, so field
    /// order and types must match the native struct exactly; reordering or retyping a field shifts
    /// every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Properties
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Assets;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Icu;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Aot;

        public nint EntryPoint;
        public int Argc;
        public nint Argv;

        public int GpuPreference;
        public int UiThreadPolicy;
        public int AccessibilityMode;
        public int ImpellerSwitch;

        /// <summary>
        /// I1 marshals this as a single byte rather than the default four-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool EnableGpu;
    }

    /// <summary>
    /// Only a function pointer reaches native code, so the caller must keep this delegate
    /// referenced for as long as it stays registered, or it may be collected.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void MessageCallback(
        nint messenger,
        nint message,
        nint userData);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Message
    {
        /// <summary>
        /// Length gives the byte count of the payload at Data, and Response is the handle later
        /// passed to FlutterDesktopMessengerSendResponse.
        /// </summary>
        public nuint StructSize;
        public nint Channel;
        public nint Data;
        public nuint Length;
        public nint Response;
    }

    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FlutterDesktopEngineCreate(
        ref Properties properties);

    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FlutterDesktopEngineGetMessenger(
        nint engine);

    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FlutterDesktopViewControllerCreate(
        int width,
        int height,
        nint engine);

    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FlutterDesktopViewControllerGetView(
        nint controller);

    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint FlutterDesktopViewGetHWND(
        nint view);

    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FlutterDesktopViewControllerDestroy(
        nint controller);

    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FlutterDesktopViewControllerForceRedraw(
        nint controller);

    /// <summary>
    /// The return value tells whether the engine claimed the window message; result is only
    /// meaningful when it returns true.
    /// </summary>
    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool FlutterDesktopViewControllerHandleTopLevelWindowProc(
        nint controller,
        nint hwnd,
        uint message,
        nuint wparam,
        nint lparam,
        out nint result);

    /// <summary>
    /// The channel name is marshaled as a UTF-8 string.
    /// </summary>
    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FlutterDesktopMessengerSetCallback(
        nint messenger,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string channel,
        MessageCallback callback,
        nint userData);

    /// <summary>
    /// The length argument gives the number of bytes from data to send.
    /// </summary>
    [DllImport(
        Engine,
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern void FlutterDesktopMessengerSendResponse(
        nint messenger,
        nint response,
        byte[] data,
        nuint length);

    [DllImport("user32.dll")]
    internal static extern nint SetParent(
        nint child,
        nint parent);

    [DllImport("user32.dll")]
    internal static extern bool MoveWindow(
        nint window,
        int x,
        int y,
        int width,
        int height,
        bool repaint);

    [DllImport("user32.dll")]
    internal static extern nint SetFocus(
        nint window);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(
        nint window,
        int command);
}

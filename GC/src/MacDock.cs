/*
 * Keeps the launcher process out of the macOS Dock using two independent attempts. The first calls
 * Carbon's TransformProcessType to turn the current process into a UI element. The second uses the
 * Objective-C runtime to send setActivationPolicy: to the shared NSApplication. Each attempt has
 * its own try block, so if one fails the other still runs. On other systems the method returns at
 * once.
 */
using System.Runtime.InteropServices;

namespace GC;

/// <summary>macOS：启动器不应占 Dock，也不应弹出独立无图标的前端模块。</summary>
internal static class MacDock
{
    private const string Objc = "/usr/lib/libobjc.dylib";
    private const string Carbon = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const long ActivationPolicyAccessory = 1;
    private const int TransformToUIElement = 4;

    /// <summary>
    /// Sequential layout keeps the two 32-bit halves in the order the native function expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessSerialNumber
    {
        public uint HighLongOfPSN;
        public uint LowLongOfPSN;
    }

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint objc_getClass(string name);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sel_registerName(string name);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    /// <summary>
    /// The same native entry point is bound a second time with one extra 64-bit argument, for
    /// selectors that take a value.
    /// </summary>
    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_int(nint receiver, nint selector, long arg);

    [DllImport(Carbon, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetCurrentProcess(out ProcessSerialNumber psn);

    [DllImport(Carbon, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TransformProcessType(ref ProcessSerialNumber psn, int transformState);

    public static void HideFromDock()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        try
        {
            // The transform is attempted only when fetching the process number returns status 0.
            if (GetCurrentProcess(out var psn) == 0)
                TransformProcessType(ref psn, TransformToUIElement);
        }
        catch
        {
            // ignore
        }

        try
        {
            var app = objc_getClass("NSApplication");
            // Returns early when the class or shared instance cannot be obtained, so no message is
            // sent to a null receiver.
            if (app == IntPtr.Zero)
                return;

            var shared = objc_msgSend(app, sel_registerName("sharedApplication"));
            if (shared == IntPtr.Zero)
                return;

            objc_msgSend_int(
                shared,
                sel_registerName("setActivationPolicy:"),
                ActivationPolicyAccessory);
        }
        catch
        {
            // ignore
        }
    }
}

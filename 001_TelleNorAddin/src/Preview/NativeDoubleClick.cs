/*
 * Installs a mouse hook for the creating thread and reports a left double-click that lands inside
 * the element returned by the target callback, by queuing the invoke action on that thread's
 * dispatcher at Input priority. A press counts as a double-click when Windows sends a native
 * double-click message. It also counts when it is a second left press within the system
 * double-click time and within half the system double-click width and height of the previous
 * press. The constructor throws Win32Exception if the hook cannot be installed, and Dispose
 * removes the hook.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
namespace TelleNor.Addin.Preview;
/// <summary>
/// Double-click-to-fit through a thread mouse hook, because the preview
/// control consumes its own click sequence. Single/double detection uses the
/// system double-click time and distance.
/// </summary>
internal sealed class NativeDoubleClick : IDisposable
{
    private const int WH_MOUSE = 7;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int SM_CXDOUBLECLK = 36;
    private const int SM_CYDOUBLECLK = 37;
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEHOOKSTRUCT
    {
        public POINT Pt;
        public IntPtr Hwnd;
        public uint HitTestCode;
        public IntPtr ExtraInfo;
    }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    private readonly Func<FrameworkElement> _target;
    private readonly Action _invoke;
    private readonly HookProc _proc;
    private readonly Dispatcher _dispatcher;
    private IntPtr _hook;
    private long _lastTicks;
    private POINT _lastPoint;
    public NativeDoubleClick(Func<FrameworkElement> target, Action invoke)
    {
        _target = target;
        _invoke = invoke;
        // The delegate is kept in a field so it lives as long as this object; the native hook
        // holds only a function pointer, which the garbage collector does not track.
        _proc = Proc;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Passing the current thread id limits the hook to mouse messages of this thread, so the
        // hook procedure runs on the same thread as the dispatcher captured above.
        _hook = SetWindowsHookEx(WH_MOUSE, _proc, IntPtr.Zero, GetCurrentThreadId());
        if (_hook == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
    /// <summary>
    /// Queuing the action instead of running it keeps the work out of the hook callback, which
    /// returns before the action runs.
    /// </summary>
    private void Invoke() =>
        _dispatcher.BeginInvoke(DispatcherPriority.Input, _invoke);
    private IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            int message = wParam.ToInt32();
            // A negative code must be passed on unprocessed, so only non-negative codes are
            // examined.
            if (code >= 0 && (message == WM_LBUTTONDOWN || message == WM_LBUTTONDBLCLK))
            {
                var data = (MOUSEHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MOUSEHOOKSTRUCT));
                if (Inside(data.Pt))
                {
                    // Example: with a 500 ms double-click time and a double-click width of 4, a
                    // press 300 ms after the last one and 2 pixels away counts as arrived, because
                    // 2 <= 4 / 2.
                    long now = Environment.TickCount;
                    bool arrived = message == WM_LBUTTONDBLCLK
                                   || (now - _lastTicks <= GetDoubleClickTime()
                                       && Math.Abs(data.Pt.X - _lastPoint.X) <= GetSystemMetrics(SM_CXDOUBLECLK) / 2
                                       && Math.Abs(data.Pt.Y - _lastPoint.Y) <= GetSystemMetrics(SM_CYDOUBLECLK) / 2);
                    if (arrived)
                    {
                        // Zeroing the time makes the next press be timed against zero, so it
                        // normally starts a new pair instead of pairing with this one.
                        _lastTicks = 0;
                        Invoke();
                    }
                    else
                    {
                        // This press becomes the first half of a possible pair.
                        _lastTicks = now;
                        _lastPoint = data.Pt;
                    }
                }
            }
        }
        catch (Exception)
        {
            // never let the hook break mouse input
        }
        // The message goes on to the next hook on every path, including after an exception, so the
        // preview control still gets its clicks.
        return CallNextHookEx(_hook, code, wParam, lParam);
    }
    private bool Inside(POINT pt)
    {
        var element = _target();
        if (element == null)
        {
            return false;
        }
        if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return false;
        }
        // PointToScreen throws for an element without a presentation source, so such an element
        // counts as outside.
        if (PresentationSource.FromVisual(element) == null)
        {
            return false;
        }
        // Both corners are converted and ordered with min and max, so the screen rectangle is
        // correct even if a transform mirrors the axes.
        var origin = element.PointToScreen(new Point(0, 0));
        var corner = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        double minX = Math.Min(origin.X, corner.X), maxX = Math.Max(origin.X, corner.X);
        double minY = Math.Min(origin.Y, corner.Y), maxY = Math.Max(origin.Y, corner.Y);
        return pt.X >= minX && pt.X <= maxX && pt.Y >= minY && pt.Y <= maxY;
    }
    public void Dispose()
    {
        // A second Dispose finds the handle zeroed and does nothing.
        if (_hook == IntPtr.Zero)
        {
            return;
        }
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }
}

/*
 * Wraps two user32 calls in catch-all try blocks, so any failure to call them is swallowed. The
 * DPI call then does nothing, and WindowRect returns an empty rectangle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace QuaneTix
{
    /// <summary>Windows（user32）の呼び出し。Windows 以外では何もしない。</summary>
    internal static class Win
    {
        struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        static extern bool DpiAware();

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

        public static void SetProcessDPIAware()
        {
            try { DpiAware(); } catch { }
        }

        /// <summary>窓の画面上の位置と大きさ（わからなければ空）</summary>
        public static Rectangle WindowRect(IntPtr hwnd)
        {
            try
            {
                RECT r;
                // A zero handle is never passed on. RECT holds edges, not a size, so it is
                // converted with FromLTRB.
                if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out r))
                    return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            }
            catch { }
            return Rectangle.Empty;
        }
    }
}

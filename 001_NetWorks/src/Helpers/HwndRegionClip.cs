/*
 * Controls how much of a WebView2 control's native window is drawn, by hiding or showing that
 * window and by setting a rectangular Win32 window region on it. Both entry points do nothing for
 * a null control or while its Handle is zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace NetWorks.Helpers
{
    public static class HwndRegionClip
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOWNA = 8;

        [DllImport("user32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int SetWindowRgn(nint hWnd, nint hRgn, bool bRedraw);

        [DllImport("gdi32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern nint CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

        [DllImport("gdi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool DeleteObject(nint hObject);

        [DllImport("user32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        public static void SetNativeVisible(WebView2? webView, bool visible)
        {
            if (webView == null) return;
            nint hwnd = webView.Handle;
            if (hwnd == nint.Zero) return;
            // SW_SHOWNA shows the window without activating it, so keyboard focus stays where it
            // was.
            ShowWindow(hwnd, visible ? SW_SHOWNA : SW_HIDE);
        }

        /// <param name="localRectPhysicalPixels">Visible portion in WebView-local physical pixels. Null removes the clip.</param>
        public static void Apply(WebView2? webView, Rect? localRectPhysicalPixels)
        {
            if (webView == null) return;
            nint hwnd = webView.Handle;
            if (hwnd == nint.Zero) return;

            // A null rectangle removes the region, so the whole window draws again.
            if (localRectPhysicalPixels is not { } rect)
            {
                SetWindowRgn(hwnd, nint.Zero, true);
                return;
            }

            // Edges are rounded outward and clamped so the region is never inverted: left and top
            // are floored and kept at zero or above, right and bottom are ceiled and kept no
            // smaller than left and top; Left -3.5, Top 10.2, Right 99.1, Bottom 5 become 0, 10,
            // 100, 10, a zero-height region.
            int left = (int)Math.Floor(Math.Max(0, rect.Left));
            int top = (int)Math.Floor(Math.Max(0, rect.Top));
            int right = (int)Math.Ceiling(Math.Max(left, rect.Right));
            int bottom = (int)Math.Ceiling(Math.Max(top, rect.Bottom));

            nint hrgn = CreateRectRgn(left, top, right, bottom);
            // If no region could be created, the current clip is left unchanged.
            if (hrgn == nint.Zero) return;

            // On success, the system owns hrgn — do not delete it.
            if (SetWindowRgn(hwnd, hrgn, true) == 0)
            {
                // SetWindowRgn returns zero on failure; the region then still belongs here and is
                // freed so the GDI object does not leak.
                DeleteObject(hrgn);
            }
        }
    }
}

/*
 * Declares SendMessageTimeout from user32, together with the broadcast handle that sends a message
 * to all top-level windows.
 */
using System;
using System.Runtime.InteropServices;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class NativeMethods
    {
        public static readonly IntPtr HwndBroadcast = new IntPtr(0xffff);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam,
            uint fuFlags, uint uTimeout, IntPtr lpdwResult);
    }
}

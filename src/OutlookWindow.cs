using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace OutlookGoogleCalendarSync.Helpers
{
    /// <summary>Finds Outlook's active window, to own the add-in's windows and messages.</summary>
    internal static class OutlookWindow
    {
        /// <summary>Null when Outlook has no active window or its handle can't be had; never throws.</summary>
        public static IWin32Window TryGetOwner(Application application)
        {
            try
            {
                // Explorer and Inspector windows expose their handle through IOleWindow.
                if (application?.ActiveWindow() is IOleWindow window &&
                    window.GetWindow(out var handle) == 0 && handle != IntPtr.Zero)
                {
                    return new Owner(handle);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        [ComImport]
        [Guid("00000114-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IOleWindow
        {
            [PreserveSig]
            int GetWindow(out IntPtr handle);

            [PreserveSig]
            int ContextSensitiveHelp(bool enterMode);
        }

        private sealed class Owner : IWin32Window
        {
            public Owner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}

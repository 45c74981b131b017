/*
 * Wraps a few Windows API calls for the WPF client: finding the local application data folder,
 * reading a window's screen rectangle, starting a border drag-resize, and playing a sound file.
 * The wrapper methods turn managed arguments, such as a Window into its handle, into the native
 * call's parameters.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace Client.Tools
{
    public static class APIHelper
    {
        [DllImport("shell32.dll")]
        private static extern Boolean SHGetSpecialFolderPath(IntPtr hwndOwner, [Out()] StringBuilder lpszPath, Int32 nFolder, Boolean fCreate);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwndOwner, ref Rectangle rect);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const Int32 CSIDL_LOCAL_APPDATA = 28;
        private const int WM_SYSCOMMAND = 274;
        private const int SC_SIZE = 61440;

        /// <summary>
        /// Added to SC_SIZE to pick the edge or corner being dragged: Right gives 61440 + 2 =
        /// 61442.
        /// </summary>
        public enum SizeDirection
        {
            Top = 3,
            Bottom = 6,
            Right = 2,
            Left = 1,

            TopRight = 5,
            TopLeft = 4,

            BottomRight = 8,
            BottomLeft = 7
        }

        [DllImport("winmm.DLL", SetLastError = true)]
        private static extern bool PlaySound(string szSound, IntPtr hMod, PlaySoundFlags flags);

        [Flags]
        public enum PlaySoundFlags : int
        {
            SND_SYNC = 0x0000,
            SND_ASYNC = 0x0001,
            SND_NODEFAULT = 0x0002,
            SND_LOOP = 0x0008,
            SND_NOSTOP = 0x0010,
            SND_NOWAIT = 0x00002000,
            SND_FILENAME = 0x00020000,
            SND_RESOURCE = 0x00040004
        }

        public static void ShowMainWindow()
        {
        }

        public static string GetLocalAppPath()
        {
            StringBuilder path = new StringBuilder(260);
            // fCreate is false, so the folder is not created when it is absent, and a false return
            // becomes an exception rather than an empty path.
            if (SHGetSpecialFolderPath(IntPtr.Zero, path, CSIDL_LOCAL_APPDATA, false) == false)
            {
                throw new Exception("Unable to retrieve local application data folder.");
            }

            return path.ToString();
        }

        public static Rectangle GetWindowRect(Window window)
        {
            Rectangle rect = new Rectangle();
            // The native return value is ignored, so the rectangle is returned as the call filled
            // it or as it was constructed.
            GetWindowRect(new WindowInteropHelper(window).Handle, ref rect);

            return rect;
        }

        public static void DragSize(IntPtr handle, SizeDirection direction)
        {
            // SendMessage waits until the window has handled each message, so the second message
            // is sent only after the size command returns.
            SendMessage(handle, WM_SYSCOMMAND, (IntPtr)(SC_SIZE + (int)direction), IntPtr.Zero);
            SendMessage(handle, 0x0202, IntPtr.Zero, IntPtr.Zero);
        }

        public static void PlaySound(string path)
        {
            // SND_FILENAME treats path as a file name, and SND_ASYNC returns at once while the
            // sound plays; a zero module handle is passed.
            PlaySound(path, new IntPtr(), PlaySoundFlags.SND_FILENAME | PlaySoundFlags.SND_ASYNC);
        }
    }
}

/*
 * Declares the Win32 calls and constants used for single-instance signalling, window activation
 * and volume queries. WM_SHOWTALVATIX is registered once when the type is first used, and Program
 * broadcasts it to every top-level window when a second copy starts. BringProcessToFront restores
 * a minimised main window before bringing it to the foreground. FileSystemFeature holds the
 * file-system flag bits that GetVolumeInformation returns through its FileSystemFlags output.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace VeldaTor
{
    class NativeMethods
    {
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process of the
        /// session, so separate instances agree on this value.
        /// </summary>
        public static readonly int WM_SHOWTALVATIX = RegisterWindowMessage("WM_SHOWSOLROLIA");

        public const int HWND_BROADCAST = 0xffff;
        public const int WM_SYSCOMMAND = 0X0112;
        public const int SC_MINIMIZE = 0xf020;
        const int SW_RESTORE = 9;

        [Flags]
        public enum FileSystemFeature : uint
        {
            CaseSensitiveSearch = 0x00000001,
            CasePreservedNames = 0x00000002,
            UnicodeOnDisk = 0x00000004,
            PersistentACLS = 0x00000008,
            FileCompression = 0x00000010,
            VolumeQuotas = 0x00000020,
            SupportsSparseFiles = 0x00000040,
            SupportsReparsePoints = 0x00000080,
            VolumeIsCompressed = 0x00008000,
            SupportsObjectIDs = 0x00010000,
            SupportsEncryption = 0x00020000,
            NamedStreams = 0x00040000,
            ReadOnlyVolume = 0x00080000,
            SequentialWriteOnce = 0x00100000,
            SupportsTransactions = 0x00200000,
        }

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);
        [DllImport("user32")]
        static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("user32")]
        static extern bool ShowWindow(IntPtr handle, int nCmdShow);
        [DllImport("user32")]
        static extern bool IsIconic(IntPtr handle);


        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetVolumeInformation(
            string RootPathName,
            StringBuilder VolumeNameBuffer,
            int VolumeNameSize,
            out uint VolumeSerialNumber,
            out uint MaximumComponentLength,
            out FileSystemFeature FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            int nFileSystemNameSize);

        public static void BringProcessToFront(Process process)
        {
            // MainWindowHandle is zero when the process has no main window.
            IntPtr handle = process.MainWindowHandle;
            // A minimised window is restored first, since SetForegroundWindow alone does not
            // un-minimise it.
            if (IsIconic(handle))
            {
                ShowWindow(handle, SW_RESTORE);
            }

            SetForegroundWindow(handle);
        }
    }
}

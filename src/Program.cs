/*
 * Starts the application as a single instance guarded by a named mutex derived from the assembly's
 * Guid. A second copy broadcasts the registered show message and exits, while the first installs a
 * crash handler, sets the en-US culture and runs the main form. The crash handler appends the
 * exception to crash.log under the user's application-data folder, shows an error box and exits
 * the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace VeldaTor
{
    static class Program
    {
        /// <summary>
        /// The assembly must carry a GuidAttribute; its value names the mutex, so every copy of the
        /// same build shares one mutex.
        /// </summary>
        static string appGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The Global prefix makes the mutex visible across all sessions, and holding it
            // through Application.Run keeps it owned for the program's lifetime.
            using (Mutex mutex = new Mutex(false, "Global\\" + appGuid))
            {
                // A zero timeout tests ownership without waiting, and the test fails while another
                // copy holds the mutex.
                if (!mutex.WaitOne(0, false))
                {
                    NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWTALVATIX, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                // Fixes number formatting and parsing to en-US on this thread, which the METAR
                // request and parsing depend on.
                Application.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new VeldaTorForm());
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                Exception e = (Exception)args.ExceptionObject;
                // If this folder is missing, the writer throws and the message box is skipped, but
                // the finally block still calls Application.Exit.
                string crashLogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + Application.CompanyName + @"\" + Application.ProductName + @"\crash.log";
                using (StreamWriter w = new StreamWriter(crashLogPath, true))
                {
                    w.WriteLine(DateTime.Now.ToString("F"));
                    w.WriteLine("\t" + e.Message);
                    w.WriteLine(e.StackTrace);
                    w.WriteLine();
                }

                MessageBox.Show("An unexpected error has occured! Please send the crash.log file to support@flightdesk.example", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Application.Exit();
            }
        }
    }
}

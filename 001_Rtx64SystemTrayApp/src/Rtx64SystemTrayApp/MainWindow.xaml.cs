/*
 * Hosts the WPF window behind the tray icon. The constructor takes a named mutex without waiting,
 * which allows one instance per session; if that fails it kills its own process. It then shows the
 * ProcessIcon and publishes itself for ContextMenus.Exit_Click. Closing disposes the icon, and
 * NativeMethods supplies the two user32 calls used to focus windows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace Rtx64SystemTrayApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// This is set only after the constructor completes; Exit_Click closes the window through
        /// it.
        /// </summary>
        public static MainWindow instance;
        internal static ProcessIcon pi;
        private const string MutextName = @"RTX64SystemTrayApp";
        internal static Mutex SingleInstanceMutex;

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                SingleInstanceMutex = new Mutex(false, MutextName);
                // The mutex is never released here, so this process owns it for its whole lifetime
                // and later copies fail this test.
                if (!SingleInstanceMutex.WaitOne(0))
                    throw new Exception("Failed get mutex");
            }
            catch (Exception)
            {
                try
                {
                    Process.GetCurrentProcess().Kill();
                }
                catch (Exception)
                {
                }
                // These lines run only if killing the process failed.
                ProcessIcon.programIsRunning = false;
                Close();
            }
            DisplayIcon();
            instance = this;
        }

        private void DisplayIcon()
        {
            pi = new ProcessIcon();
            pi.Display();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            pi.Dispose();
        }
    }

    internal class NativeMethods
    {
        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("USER32.DLL")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }

}

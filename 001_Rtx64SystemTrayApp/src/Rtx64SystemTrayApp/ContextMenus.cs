/*
 * Builds the tray icon's context menu and runs its commands. Menu entries are added only for
 * helper executables found under install directories, which come from environment variables with
 * registry fallbacks. Each click handler does its work on a thread-pool task, either launching a
 * process or showing a message box. Each time the menu opens, CheckAvailableOptions probes the
 * control panel's named mutex and stores the result in a static flag. GoToControlPanelPage reads
 * that flag and either messages the running control panel or starts a new one. Exit clears the
 * shared running flag, closes the message bus and closes the main window on its dispatcher.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using RennoLix.RTX64.Utility;
using RTX64MessageBusManaged;
using Rtx64SystemTrayApp.Properties;

namespace Rtx64SystemTrayApp
{
    /// <summary>
    /// Create and the click handlers are instance members, so a menu needs an instance; the running
    /// flag and mutex are static and shared by every instance.
    /// </summary>
    internal class ContextMenus
    {
        // mutex name used by the control panel
        private const string ControlPanelMutextName = @"RTX64ControlPanelMutex";
        /// <summary>
        /// This is recreated and disposed on every menu opening, so between openings it holds no
        /// handle and only serves as a probe.
        /// </summary>
        internal static Mutex SingleInstanceMutex;

        /// <summary>
        /// Returns true if the control panel is running otherwise false.
        /// </summary>
        private static bool CplIsRunng { get; set; }

        /// <summary>
        /// The environment variable wins; a null, empty or whitespace value falls back to the
        /// machine environment key in the registry. Callers append "bin\..." with no separator, so
        /// the value must end in a backslash to form a valid path.
        /// </summary>
        public static string Rtx64Common
        {
            get
            {
                var regVal = Environment.GetEnvironmentVariable("RTX64Common");

                if (string.IsNullOrWhiteSpace(regVal))
                    regVal = GetRtx64CommonRegValue();

                return regVal;
            }
        }

        private string _rtx64dir = string.Empty;
        /// <summary>
        /// The value is cached after the first non-empty read, because Create reads it several
        /// times. An empty result is not cached and is fetched again on the next access.
        /// </summary>
        public string Rtx64Dir
        {
            get {

                if (string.IsNullOrEmpty(_rtx64dir))
                {
                    // This is a 2048-character buffer, with its capacity passed by reference to
                    // Utility.GetRtx64Dir.
                    var size = 2048;
                    var sb = new StringBuilder(size);
                    Utility.GetRtx64Dir(sb, ref size);

                    _rtx64dir = sb.ToString();
                }
                return _rtx64dir;
            }
        }

        /// <summary>
        /// This follows the same pattern as Rtx64Common, but its registry fallback picks an SDK
        /// install by feature level.
        /// </summary>
        public string Rtx64SdkDir
        {
            get
            {
                var regVal = Environment.GetEnvironmentVariable("RTX64SDKDIR4");

                if (string.IsNullOrWhiteSpace(regVal))
                    regVal = GetRtx64SdkdirRegValue();

                return regVal;
            }
        }

        /// <summary>
        /// Find Control Panel and bring it into focus
        /// </summary>
        /// <param name="title">Control Panel's title</param>
        internal static void BringToFront(string title)
        {
            // Get a handle to the window with the given title.
            IntPtr handle = NativeMethods.FindWindow(null, title);

            // Verify that the window exists.
            if (handle == IntPtr.Zero)
            {
                // The method returns quietly when no window has exactly this title.
                return;
            }

            // Make the window the foreground application
            _ = NativeMethods.SetForegroundWindow(handle);
        }

        /// <summary>
        /// The same topic id goes to all three help lookups in Rtx64_Help_Click.
        /// </summary>
        private static readonly string HelpTopic = 4001019.ToString();

        /// <summary>
        /// Items appear in this order: header, the optional activation entry, the control panel
        /// group, the diagnostics group, Help, then Exit. A separator precedes each group. Files
        /// are checked only while building, so tools installed later appear only in a newly created
        /// menu.
        /// </summary>
        public ContextMenuStrip Create()
        {
            // Add the default menu options.
            var returnMenu = new ContextMenuStrip();
            ToolStripSeparator sep;

            // Windows
            var mainHeader = new ToolStripLabel("RTX64") {Padding = new Padding(0, 0, 0, 5), Font = new Font("segoe ui", 15.0f)};
            returnMenu.Items.Add(mainHeader);
            returnMenu.ShowImageMargin = false;

            var item = new ToolStripMenuItem() {Text = "Activate and Configure..."};
            item.Click += Rtx64_Activation_And_Config_Click;
            // The activation item is created and wired in every case, but it is added only when
            // its executable exists.
            if (File.Exists(Rtx64Common + @"bin\RTX64ActivationGUI.exe"))
            {
                item.Enabled = true;
                returnMenu.Items.Add(item);
            }

            if (File.Exists(Rtx64Dir + @"bin\Rtx64ControlPanel.exe"))
            {
                sep = new ToolStripSeparator();
                returnMenu.Items.Add(sep);

                // The "CPL" tag marks the three entries that act on the control panel.
                item = new ToolStripMenuItem() { Text = "Launch the RTX64 Control Panel...", Tag = "CPL" };
                item.Click += Launch_ControlPanel_Click;
                returnMenu.Items.Add(item);

                item = new ToolStripMenuItem() {Text = "Configure the RTSS Subsystem...", Tag = "CPL"};
                item.Click += Config_SubsystemPanel_Click;
                returnMenu.Items.Add(item);

                item = new ToolStripMenuItem() {Text = "Configure and Control the Network...", Tag = "CPL"};
                item.Click += Config_TCPIPStackPanel_Click;
                returnMenu.Items.Add(item);
            }

            // The diagnostics separator is added if any one of the three tools exists, and each
            // tool then gets its own item only if its file exists.
            if (File.Exists(Rtx64Dir + @"bin\RTX64TaskManager.exe") || File.Exists(Rtx64Dir + @"bin\Analyzer.exe") || File.Exists(Environment.GetEnvironmentVariable("WINDIR") + @"\System32\Eventvwr.msc"))
            {
                sep = new ToolStripSeparator();
                returnMenu.Items.Add(sep);

                if (File.Exists(Rtx64Dir + @"bin\RTX64TaskManager.exe"))
                {
                    item = new ToolStripMenuItem() {Text = "View Running Tasks..."};
                    item.Click += Rtx64_TaskManager_Click;
                    item.Image = Resources.Explorer;
                    returnMenu.Items.Add(item);
                }

                if (File.Exists(Rtx64Dir + @"bin\Analyzer.exe"))
                {
                    item = new ToolStripMenuItem() {Text = "Analyze System..."};
                    item.Click += Rtx64_Analyzer_Click;
                    item.Image = Resources.Explorer;
                    returnMenu.Items.Add(item);
                }

                if (File.Exists(Environment.GetEnvironmentVariable("SYSTEMROOT") + @"\System32\Eventvwr.msc"))
                {
                    item = new ToolStripMenuItem() {Text = "View Event Viewer Logs..."};
                    item.Click += Open_EventViewer_Click;
                    item.Image = Resources.Explorer;
                    returnMenu.Items.Add(item);
                }
            }

            sep = new ToolStripSeparator();
            returnMenu.Items.Add(sep);

            item = new ToolStripMenuItem() { Text = "Help..." };
            item.Click += Rtx64_Help_Click;
            item.Image = Resources.About;
            returnMenu.Items.Add(item);

            //Separator
            sep = new ToolStripSeparator();
            returnMenu.Items.Add(sep);

            // Exit application
            item = new ToolStripMenuItem() {Text = "Exit"};
            item.Click += new EventHandler(Exit_Click);
            item.Image = Resources.Exit;
            returnMenu.Items.Add(item);

            //Check if the control panel is running when the menu opens.
            returnMenu.Opening += CheckAvailableOptions;

            return returnMenu;
        }

        /// <summary>
        /// WaitOne(0) tests the mutex without blocking. Acquiring it means no other process holds
        /// it, so the control panel is taken as not running and the mutex is released at once.
        /// Failing to acquire it means another process owns it.
        /// </summary>
        private static void CheckAvailableOptions(object sender, CancelEventArgs e)
        {
            // The flag is reset first, so a non-menu sender leaves it false.
            CplIsRunng = false;

            if (!(sender is ContextMenuStrip))
                return;

            bool gotMutex = false;/* Using Mutex to check existence of application */
            // Creating the Mutex with initiallyOwned false opens the existing named mutex, or
            // creates it, without taking ownership.
            ContextMenus.SingleInstanceMutex = new Mutex(false, ControlPanelMutextName);
            try
            {
                if (ContextMenus.SingleInstanceMutex.WaitOne(0))
                {//Proceed if CPL Not Running
                    CplIsRunng = false;
                    gotMutex = true;
                }
                else
                {
                    CplIsRunng = true;
                }
            }
            finally
            {
                // Only a thread that owns the mutex may release it; ReleaseMutex on an unowned
                // mutex throws, hence the gotMutex guard.
                if (gotMutex)
                {
                    //Release ownership 
                    ContextMenus.SingleInstanceMutex.ReleaseMutex();
                }
                // Disposing closes the handle, so the next opening starts with a fresh Mutex
                // object.
                ContextMenus.SingleInstanceMutex?.Dispose();
            }
        }

        private static void Open_EventViewer_Click(object sender, EventArgs e)
        {
            Task.Run(() => {
                var sysroot = Environment.GetEnvironmentVariable("SYSTEMROOT");
                // Without SYSTEMROOT no path can be built; a missing .msc file is ignored without
                // any message.
                if (String.IsNullOrWhiteSpace(sysroot))
                {
                    System.Windows.Forms.MessageBox.Show("Could not locate the SystemRoot. SYSTEMROOT Environment Variable Missing.", "RTX64 SystemTray");
                    return;
                }
                sysroot += @"\System32\";
                if (File.Exists(sysroot + @"Eventvwr.msc")) 
                    Process.Start(sysroot + @"Eventvwr.msc");
            });
        }

        /// <summary>
        /// The file is rechecked at click time. The using block only releases the Process handle
        /// and does not wait for the tool to exit. Launch exceptions are shown together with their
        /// message.
        /// </summary>
        private void Rtx64_Activation_And_Config_Click(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    if (File.Exists(Rtx64Common + @"bin\RTX64ActivationGUI.exe"))
                        using (Process.Start(Rtx64Common + @"bin\RTX64ActivationGUI.exe"))
                        {
                        }
                    else
                        System.Windows.Forms.MessageBox.Show(
                            "Could not locate the RTX64 Activation and Configuration Utility.  Rtx64Common Environment Variable Missing.",
                            "RTX64 SystemTray");
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Could not launch the RTX64 Activation and Configuration Utility for the following reason:\r\n" +
                        ex.Message + ".", "RTX64 SystemTray");
                }
            });
        }

        private void Rtx64_Help_Click(object sender, EventArgs e)
        {
            // The && chain short-circuits: online help is tried only if both local lookups return
            // false. The error box appears only when all three fail.
            Task.Run(() =>
            {
                // try local SDK help, then local Runtime help, then fall back to online help.
                if (!Utility.OpenLocalSDKHelpTopic(HelpTopic)
                    && !Utility.OpenLocalRuntimeHelpTopic(HelpTopic)
                    && !Utility.OpenOnlineHelpTopic(HelpTopic))
                {
                    var nErr = Marshal.GetLastWin32Error();
                    System.Windows.Forms.MessageBox.Show(Utility.OpenHelpTopicFailureMessage, "RTX64 SystemTray",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
        }

        private void Rtx64_TaskManager_Click(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                // Windows file lookups ignore case, so this matches the file that Create tested
                // under different casing.
                var taskMgrPath = Rtx64Dir + @"bin\Rtx64TaskManager.exe";

                if (File.Exists(taskMgrPath))
                    using (Process.Start(taskMgrPath))
                    {
                    }
                else
                    System.Windows.Forms.MessageBox.Show(
                        "Could not Locate Rtx64TaskManager. Location $" + taskMgrPath, "RTX64 SystemTray");
            });
        }

        private void Rtx64_Analyzer_Click(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                var analyzerePath = Rtx64Dir + @"bin\Analyzer.exe";
                if (File.Exists(analyzerePath))
                    using (Process.Start(analyzerePath, "/log"))
                    {
                    }
                else
                    System.Windows.Forms.MessageBox.Show(
                        "Could not locate Analyzer. Location $" + analyzerePath, "RTX64 SystemTray");
            });
        }

        private void Config_SubsystemPanel_Click(object sender, EventArgs e)
        {
           Task.Run(() =>
           {
               // This targets the subsystem page; the other two handlers differ only in the page
               // name, and an empty name means open without navigating.
               GoToControlPanelPage("ConfigSubsystem.xaml");
           });
        }

        private void Config_TCPIPStackPanel_Click(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                GoToControlPanelPage("ConfigStackBehavior.xaml");
            });
        }

        private void Launch_ControlPanel_Click(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                GoToControlPanelPage("");
            });
        }

        /// <summary>
        /// The method has two paths, chosen by the flag from the last menu opening. If the control
        /// panel is running, it sends a navigation command over the message bus and focuses the
        /// window. Otherwise it resolves the install directory from the Rtx64Dir variable, then the
        /// registry, and starts the executable in a BackgroundWorker.
        /// </summary>
        private static void GoToControlPanelPage(string page)
        {
            // If the control panel is already running, do not attempt to open a second copy.
            if (CplIsRunng)
            {
                // Ask the running control panel to navigate to the page.
                if (!string.IsNullOrEmpty(page))
                {
                    var navCommand = Utility.FormatCplCommand("NavigateToPageCmd", page, true);
                    // ASCII encoding turns any non-ASCII character in the command into '?'.
                    var navBytes = Encoding.ASCII.GetBytes(navCommand);
                    MessageBusAPIs.RtmbSend(100001, (RTMB_MESSAGE_TYPE)2, navBytes, false);
                }

                // Bring the window into focus.
                BringToFront(@"RTX64 4.5 Control Panel");
                return;
            }

            // Verify Ctrl panel exists
            var rtx64Dir = Environment.GetEnvironmentVariable("Rtx64Dir");
            if (string.IsNullOrWhiteSpace(rtx64Dir))
            {
                // Registry.GetValue returns null when the key is absent and the default when the
                // value is absent; the whitespace check catches both.
                rtx64Dir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RennoLix\RTX64", @"RTX64DIR", string.Empty);
                if (string.IsNullOrWhiteSpace(rtx64Dir))
                {
                    System.Windows.Forms.MessageBox.Show("Could not locate RTX64ControlPanel.exe. Registry value HKLM\\SOFTWARE\\RennoLix\\RTX64\\RTX64Dir is missing or empty.", "RTX64 SystemTray");
                    return;
                }
            }
            // Earlier checks guarantee the string is non-empty, so indexing its last character is
            // valid. For example, "C:\X" becomes "C:\X\", which gives
            // "C:\X\bin\Rtx64ControlPanel.exe".
            if (rtx64Dir[rtx64Dir.Length - 1] != '\\')
                rtx64Dir += @"\";
            // A missing executable ends the call silently, unlike a missing directory setting.
            if (!File.Exists(rtx64Dir + @"bin\Rtx64ControlPanel.exe"))
                return;

            // The worker is started from a thread-pool thread, so RunWorkerCompleted also runs on
            // a pool thread rather than a UI thread. Disposing the worker after RunWorkerAsync
            // returns does not stop the queued DoWork.
            using (var worker = new BackgroundWorker())
            {
                worker.DoWork += (o, args) =>
                {
                    using (var proc = new Process { EnableRaisingEvents = true, StartInfo = { FileName = rtx64Dir + @"bin\RTX64ControlPanel.exe" } })
                    {
                        // Pass the navigation command via the command line to control panel.
                        proc.StartInfo.Arguments = string.IsNullOrEmpty(page) ? "" : "NavigateToPageCmd " + page;
                        proc.StartInfo.UseShellExecute = false;
                        // CreateNoWindow affects only console windows; a GUI program still shows
                        // its own window.
                        proc.StartInfo.CreateNoWindow = true;

                        // Start returns once the process is created, without waiting for it to
                        // exit. Disposing the Process only releases the handle, and the control
                        // panel keeps running.
                        proc.Start();
                        proc.Dispose();
                    }
                };

                worker.RunWorkerCompleted += (o, args) =>
                {
                    // This runs after DoWork has finished and focuses the control panel by title.
                    BringToFront(@"RTX64 4.5 Control Panel");
                };

                // Start asynchronously
                worker.RunWorkerAsync();
            }
        }

        private static void Exit_Click(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                // The confirmation runs on a pool thread, so the box has no owner window.
                var dr = System.Windows.Forms.MessageBox.Show(
                    "This will terminate the RTX64 system tray for your current logged in session and you will no longer receive notifications of RTX64 Subsystem issues. Are you sure you want to continue?",
                    "Exiting Rtx64 SystemTray", MessageBoxButtons.YesNo);

                if (dr != DialogResult.Yes)
                    return;

                // The shared running flag is cleared before the message bus is closed.
                ProcessIcon.programIsRunning = false;

                MessageBusAPIs.RtmbClose();

                // The window must be closed on its own dispatcher thread. Invoke blocks until
                // Close returns, and Close raises Window_Closing, which disposes the tray icon.
                MainWindow.instance.Dispatcher.Invoke(() => { MainWindow.instance.Close(); });
            });
        }

        private static string GetRtx64CommonRegValue()
        {
            // This reads the machine-wide environment key; Registry.GetValue returns null if the
            // key is absent and "" if only the value is absent.
            return (string) Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "RTX64COMMON", string.Empty);
        }

        /// <summary>
        /// The 64-bit view is opened first. Feature levels 4 down to 1 are then scanned for the
        /// highest SDK feature installed, and the SDKs subkey whose name starts with that digit is
        /// chosen. Any exception, such as a missing SDKs key, a missing subkey or an empty subkey
        /// name, yields an empty string, and every opened key is closed in finally.
        /// </summary>
        private static string GetRtx64SdkdirRegValue()
        {
            RegistryKey rk = null, sub = null, rtsdks = null;
            try
            {
                // 32 bit registry view may be redirected if SDK is installed.  Use 
                // x64 view explicitly.
                rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                rtsdks = rk.OpenSubKey(@"SOFTWARE\RennoLix\RTX64SDKs\");
                var rtx64Dir = string.Empty;

                // Get SDK Installation with highest version for which full install exists
                var maxSDKFeatInstalled = 4;
                // Counting down means the first success is the highest level. The break leaves
                // that level in maxSDKFeatInstalled, and the plbFile output is ignored.
                for (; maxSDKFeatInstalled > 0; maxSDKFeatInstalled--)
                {
                    string plbFile = "";
                    if (Product.IsFeatureInstalledEx("SDK64", maxSDKFeatInstalled, out plbFile))
                        break;
                }

                foreach (var sdkInstallerDir in rtsdks.GetSubKeyNames())
                {
                    // Only the first character is compared. For example, with level 3 installed,
                    // subkeys "2.0" and "3.1" select "3.1", and names with a non-digit first
                    // character are skipped.
                    if (Int32.TryParse(sdkInstallerDir.Substring(0, 1), out int sdkmaxVersion))
                        if (sdkmaxVersion == maxSDKFeatInstalled)
                        {
                            rtx64Dir = sdkInstallerDir;
                            break;
                        }
                }
                sub = rtsdks.OpenSubKey(rtx64Dir);

                // If RTX64SDKDIR is absent, GetValue returns null, so the result is null rather
                // than empty.
                return (string)sub.GetValue("RTX64SDKDIR");
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                if (rk != null)
                    rk.Close();

                if (rtsdks != null)
                    rtsdks.Close();

                if (sub != null)
                    sub.Close();
            }
        }
    }
}

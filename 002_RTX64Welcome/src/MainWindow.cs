/*
 * Runs a single-instance welcome window for the SDK. The constructor takes a named mutex, sets the
 * "don't show again" box from a per-user registry flag, and closes at once when started with
 * /checkRegKey if that flag says not to show. Its buttons start processes or open help topics, and
 * a background task fetches the help page to set HaveNetworkConnection, repeating whenever network
 * availability changes. On closing, the window releases the mutex and writes the checkbox state
 * back to the same registry key, creating any missing key levels first. Several paths and the help
 * URL are read lazily and cached in static fields.
 */
namespace RTX64Welcome {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Win32;
    using RennoLix.RTX64;
    using RennoLix.RTX64.Config;
    using RennoLix.RTX64.Utility;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Net;
    using System.Threading.Tasks;
    using System.Security;
    using System.Text;

    public partial class MainWindow
    {
        /// <summary>
        /// Display names for license editions, keyed by the enum value.
        /// </summary>
        private static readonly Dictionary<LicenseInfo.ProductEdition, string> ProductEditionDict = new Dictionary<LicenseInfo.ProductEdition, string>()
        {
            {LicenseInfo.ProductEdition.Basic, "Basic"},
            {LicenseInfo.ProductEdition.Entry, "Entry"},
            {LicenseInfo.ProductEdition.Premium, "Premium"},
            {LicenseInfo.ProductEdition.Professional, "Professional"},
            {LicenseInfo.ProductEdition.Solo, "Solo"},
            {LicenseInfo.ProductEdition.Ultimate, "Ultimate"}
        };

        /// <summary>
        /// Win32 lookup of a top-level window by exact title; a null class name matches any window
        /// class.
        /// </summary>
        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Win32 call that asks the system to activate the given window; BringToFront uses it with
        /// the handle from FindWindow.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Check if RTX64 Samples installed
        /// </summary>
        /// <returns>True if the samples folder exists.</returns>
        public bool AreSamplesInstalled
        {
            get
            {
                // If the Public variable is unset, interpolation inserts an empty string and the
                // path becomes rooted at the current drive's "\Documents\...".
                var dirInfo = new DirectoryInfo($"{Environment.GetEnvironmentVariable("Public")}\\Documents\\RennoLix\\RTX64 SDK\\4.5\\Samples");
                return dirInfo.Exists;
            }
        }

        private static string _sdkPath;

        /// <summary>
        /// Caches the variable on first read; while it is unset or empty the cache stays empty, so
        /// each access reads the environment again.
        /// </summary>
        public static string SDKPath => string.IsNullOrEmpty(_sdkPath) ? (_sdkPath = Environment.GetEnvironmentVariable("RTX64SDKDIR4")) : _sdkPath;

        private static string Rtx64Common
        {
            get
            {
                var rtx64Common = Environment.GetEnvironmentVariable("RTX64Common");
                // Falls back to the machine-wide Environment registry value when the process has
                // no non-blank value; nothing is cached. GetStandardBrowserPath appends "bin\..."
                // with no separator, so the value is used as a directory prefix ending in a
                // backslash.
                return string.IsNullOrWhiteSpace(rtx64Common) ? rtx64Common = GetRtx64CommonRegValue() : rtx64Common;
            }
        }

        public static string BasePath
        {
            get
            {
                // Directory holding the assembly that declares MainWindow, computed once and then
                // reused.
                return string.IsNullOrEmpty(_basePath)
                    ? (_basePath = Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(MainWindow)).Location))
                    : _basePath;
            }
        }
        private static string _basePath;

        private static string Rtx64HelpUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(_rtx64HelpUrl))
                    return _rtx64HelpUrl;
                // Read from the local-machine hive on first use, then served from _rtx64HelpUrl.
                _rtx64HelpUrl = RTX64Registry.ReadRegistry(Registry.LocalMachine, "SOFTWARE\\RennoLix\\RTX64SDKS\\4.5.0",
                    "HelpUrl").ToString();
                return _rtx64HelpUrl;
            }
        }
        private static string _rtx64HelpUrl;

        /// <summary>
        /// Written only by UpDateNetworkConnectivity on thread-pool tasks, so the value can change
        /// while other code is reading it.
        /// </summary>
        public static bool HaveNetworkConnection { get; set; }

        /// <summary>
        /// Treats the network as usable only if the help page can be fetched and contains a marker,
        /// not just when an adapter is up. The flag is cleared first, so any early return or
        /// exception leaves it false.
        /// </summary>
        private static void UpDateNetworkConnectivity()
        {
            HaveNetworkConnection = false;
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                HaveNetworkConnection = false;
                return;
            }
            // The probe targets the help URL read from the registry.
            var webRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(Rtx64HelpUrl));
            WebResponse response = null;
            try
            {
                // first see if there is a proxy set.
                var httpProxy = Environment.GetEnvironmentVariable("HTTP_PROXY");
                // A proxy is used only when HTTP_PROXY is set; otherwise the request keeps its
                // default proxy.
                if (!string.IsNullOrEmpty(httpProxy))
                {
                    // there is a proxy
                    var proxyCredentials = Environment.GetEnvironmentVariable("HTTP_PROXY_CREDENTIALS");
                    WebProxy proxy;
                    proxy = new WebProxy
                    {
                        Address = new Uri(httpProxy.Contains("://") ? httpProxy : "http://" + httpProxy),
                    };
                    if (!string.IsNullOrEmpty(proxyCredentials))
                    {
                        // Expects "user:password"; Split breaks at every colon, so "u:p:x" gives
                        // user "u" and password "p", and a value with no colon sets no
                        // credentials.
                        var creds = proxyCredentials.Split(':');
                        if (creds.Length > 1)
                        {
                            var pwd2 = new SecureString();
                            foreach (var c in creds[1])
                            {
                                pwd2.AppendChar(c);
                            }
                            proxy.Credentials = new NetworkCredential(creds[0], pwd2);
                        }
                    }
                    webRequest.Proxy = proxy;
                }

                // GetResponse throws on network errors and error statuses; the catch below then
                // leaves HaveNetworkConnection false.
                response = webRequest.GetResponse();

                var dataStream = response.GetResponseStream();

                if (dataStream != null)
                {
                    using (var reader = new StreamReader(dataStream, Encoding.UTF8))
                    {
                        var html = ( reader.ReadToEnd());
                        if (!string.IsNullOrEmpty(html))
                        {
                            // A reply without the marker text, such as an error or portal page,
                            // counts as no connection.
                            HaveNetworkConnection = html.Contains("MadCap.Utilities.Url");
                        }
                    }
                }

                response.Close();
            }
            catch (Exception)
            {
                // Closes a response obtained before the failure; the exception itself is
                // discarded.
                if (response != null) { response.Close(); }
            }
        }

        public static void RegisterForNetworkConnectivity()
        {
            // Each availability change reruns the check on a new task; every call to this method
            // adds another handler.
            NetworkChange.NetworkAvailabilityChanged += async (sender, args) =>
            {
                await Task.Factory.StartNew(UpDateNetworkConnectivity);
            };
            // The first check starts at once and is not awaited, so the constructor does not block
            // on the web request.
            Task.Factory.StartNew(UpDateNetworkConnectivity);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The name is shared across processes; creating it unowned lets WaitOne(0) below try
            // to take it without waiting.
            SingleInstanceMutex = new System.Threading.Mutex(false, MutextName);
            // The checkbox shows the inverse of the stored flag: ShowWelcome true leaves the box
            // unchecked.
            DonTShowThisAgain.IsChecked = !ShowWelcome();
            // Another process holds the mutex, so its window is found by this window's title and
            // raised, and this process ends.
            if (!SingleInstanceMutex.WaitOne(0))
            {
                    BringToFront(Title);
                    Process.GetCurrentProcess().Kill();
                    Close();
            }
            var arguments = Environment.GetCommandLineArgs();
            // Only "/checkRegKey" as the first argument marks an automatic start; no arguments or
            // anything else counts as a user run.
            UserRun = arguments.Length <= 1 || !arguments[1].Equals("/checkRegKey");
            if (!UserRun)
            {
                // An automatic start closes straight away when the user has opted out.
                if (!ShowWelcome()) { Close(); }
            }
            RegisterForNetworkConnectivity();
            // WindowLoaded applies the same 50-pixel shift again.
            Left += 50;
            Top += 50;
        }
        /// <summary>
        /// Owned from construction until WindowClosing releases it; while it is held, later
        /// instances exit.
        /// </summary>
        internal static System.Threading.Mutex SingleInstanceMutex;
        internal static string MutextName = "RTX64WelcomeScreen4.5.0";

        /// <summary>
        /// Populate the edition information
        /// </summary>
        private void GetEditionData()
        {
            // Fixed text; nothing here reads the license or the installed build.
            RennoLixEdition.Text = "RTX64 SDK Version: 4.5.0\nBuild Number: 6850\nCopyright © 2010-2023 Example Vendor, Inc.\nAll rights reserved.";
        }

        /// <summary>
        /// Checks if the welcome screen should re-open
        /// </summary>
        /// <returns>True if the welcome screen should re-open</returns>
        private bool ShowWelcome()
        {
            string showKeyPath = "SOFTWARE\\RennoLix\\RTX64SDKs\\4.5.0.";
            // Remove drops the trailing dot, giving "SOFTWARE\RennoLix\RTX64SDKs\4.5.0".
            // WindowClosing builds the same path, so both must stay the same.
            showKeyPath = showKeyPath.Remove(showKeyPath.Length - 1);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(showKeyPath, true))
            {
                // A missing key or value means show; a stored value is cast to int, and any
                // non-zero value means show.
                if (key!=null && key.GetValue("ShowWelcome") is object val)
                    return (int)val != 0;
                return true;
            }
        }

        /// <summary>
        /// False only when launched with /checkRegKey.
        /// </summary>
        private bool UserRun { get; set; }

        /// <summary>
        /// Launch the app using the given name
        /// </summary>
        /// <param name="name">Name of the application being launched.</param>
        /// <param name="arguments"></param>
        private static void Launch(string name, string arguments = "")
        {
            try
            {
                // Starts the given name with its arguments; start failures are shown in an error
                // box along with the name and are not passed to the caller.
                Process proc = new Process
                {
                    StartInfo = {FileName = name, Arguments = arguments}
                };
                proc.Start();
            }
            catch (Exception exception)
            {
                var message = $"{exception.Message}\n\n{name}";
                MessageBox.Show(Application.Current.MainWindow, message, "RTX64 Welcome Screen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Close the window
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void CloseMouseUp(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Activate a purchased product on the welcome screen
        /// </summary>
        private void ActivatePurchasedIconMouseUp(object sender, RoutedEventArgs e)
        {
            // Starts the activation tool from the Common\bin folder under Program Files.
            Launch(System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"RennoLix\Common\bin"), "RTX64ActivationGUI.exe"));
        }

        /// <summary>
        /// Picks the browser executable by substring-matching the user's http association ProgId;
        /// an unmatched or missing ProgId keeps the iexplore.exe default.
        /// </summary>
        private static string GetStandardBrowserPath()
        {
            var browser = "iexplore.exe";

            // search user choice
            using (var httpUserChoice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                var exeSuffix = httpUserChoice?.GetValue("Progid");
                if (exeSuffix != null)
                {
                    var exeSuffixLower = exeSuffix.ToString().ToLower();
                    if (exeSuffixLower.Contains("chrome"))
                        browser="chrome.exe";
                    else if (exeSuffixLower.Contains("firefox"))
                        browser="firefox.exe";
                    else if (exeSuffixLower.Contains("safari"))
                        browser="safari.exe";
                    else if (exeSuffixLower.Contains("opera"))
                        browser="opera.exe";
                }
            }

            // if the browser is anything but Internet Explorer return the name
            if (string.Compare(browser, "iexplore.exe", StringComparison.CurrentCultureIgnoreCase)!=0)
                return browser;

            // if IE is not installed use the configuration HelpViewer
            var ieInstalled = InternetExplorerIsInstalled();

            // When the default is IE and IE is absent, the help viewer under Rtx64Common is used
            // instead.
            return (ieInstalled) ? browser : Rtx64Common + @"bin\RTX64HelpViewer.exe";
        }

        /// <summary>
        /// Do a check to see if the user relies on Internet Explorer.
        /// </summary>
        /// <returns>
        /// True if IE is on system installed.
        /// </returns>
        private static bool InternetExplorerIsInstalled()
        {
            // Checks only the Program Files location; a null folder path becomes an empty prefix.
            return File.Exists((Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) ?? "") + @"\Internet Explorer\iexplore.exe");
        }

        /// <summary>
        /// Delegates to the utility library and shows its failure message when it reports that the
        /// topic did not open.
        /// </summary>
        private static void OpenHelp(string page)
        {
            if (!RennoLix.RTX64.Utility.Utility.OpenSDKHelpTopic(page))
                MessageBox.Show(RennoLix.RTX64.Utility.Utility.OpenHelpTopicFailureMessage, "RTX64 Welcome Screen", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// View the help of the Id 4001024 show RTX64 Introduction
        /// </summary>
        private void ViewHelpIconMouseUp(object sender, RoutedEventArgs e)
        {
            OpenHelp("4001024");
        }

        private void GetStartedMouseUp(object sender, RoutedEventArgs e)
        {
            OpenHelp("4001001");
        }

        private void ViewSamplesMouseUp(object sender, RoutedEventArgs e)
        {
            // Passes the samples folder path to Launch.
            Launch(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "RennoLix\\RTX64 SDK\\4.5\\Samples"));
        }

        private void VisitTheLibraryIconMouseUp(object sender, RoutedEventArgs e)
        {
            Launch("https://www.vendor.example/en-resources/en-videos/");
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses routed to the window itself can start a drag.
            if (!(sender is MainWindow))
                return;
            try
            {
                // Presses over these regions are left to their controls and do not move the
                // window.
                UIElement[] dragDisallowedParents = { this.Getting_Started___Creating_a_RTX64_application_in__Visual_Studi, FOOTER, ICONS___LINKS };
                foreach (var item in dragDisallowedParents)
                    if (item.IsMouseOver)
                    {
                        e.Handled = false;
                        return;
                    }
            }
            catch (Exception)
            {
                // Any failure while reading these elements abandons the drag.
                return;
            }

            // DragMove needs the left button to be down, so presses without it, and right-button
            // presses, return here.
            if (e.RightButton == MouseButtonState.Pressed || e.LeftButton != MouseButtonState.Pressed)
                return;
            // Moves the window while the left button stays down.
            DragMove();
        }

        /// <summary>
        /// Get Edition data when window is loaded along with position the window after the SDKs window.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Fills the version text, then shifts the window again on top of the constructor's
            // offset.
            GetEditionData();
            Left += 50;
            Top += 50;
        }

        /// <summary>
        /// Change state to "Don't show this again" based on CheckBox value.
        /// </summary>
        /// <param name="sender">Sender information.</param>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Releasing the mutex lets a later instance start.
            SingleInstanceMutex.ReleaseMutex();
            // Change state to show or not to show based on checkbox state.
            if (!DonTShowThisAgain.IsChecked.HasValue) { DonTShowThisAgain.IsChecked = false; }

            string    showKeyPath = "SOFTWARE\\RennoLix\\RTX64SDKs\\4.5.0.";
            showKeyPath = showKeyPath.Remove(showKeyPath.Length - 1);
            try
            {
                // Creates each missing level of the path under HKEY_CURRENT_USER so that the
                // writable open below can succeed.
                MakeCheckRegKey(showKeyPath);
                using (var key = Registry.CurrentUser.OpenSubKey(showKeyPath, true))
                {
                    if (key == null)
                        throw new Exception($"RTX64Welcome.MainWindow.WindowClosing: Could not open registry key '{showKeyPath}'");
                    // Checked stores 0 (don't show) and unchecked stores 1, which ShowWelcome
                    // reads back as non-zero meaning show.
                    key.SetValue("ShowWelcome", (DonTShowThisAgain.IsChecked.Value) ? 0 : 1);
                }
            }
            catch (Exception exc)
            {
                var message = exc.Message;
                // Registry errors are reported, but closing is not cancelled.
                MessageBox.Show(this, message, "RTX64 Welcome Screen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the path one backslash-separated level at a time, creating each level that is
        /// missing. For "A\B\C" it checks "A\", then "A\B\", then "A\B\C".
        /// </summary>
        private static void MakeCheckRegKey(string regKeys)
        {
            string subKey = null;
            while (regKeys != null)
            {
                var index = regKeys.IndexOf('\\');
                if (index == -1)
                {
                    // The last segment is appended with no trailing backslash.
                    subKey += regKeys;
                    regKeys = null;
                }
                else
                {
                    subKey += regKeys.Substring(0, index) + "\\";
                    regKeys = regKeys.Substring(index + 1, regKeys.Length - index - 1);
                }
                using (RegistryKey checkKey = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (checkKey == null)
                        Registry.CurrentUser.CreateSubKey(subKey);
                }

            }
        }
        /// <summary>
        /// Raises the top-level window whose title matches exactly; does nothing when no window is
        /// found.
        /// </summary>
        public static void BringToFront(string title)
        {
            IntPtr handle = FindWindow(null, title);

            if (handle == IntPtr.Zero)
            {
                return;
            }

            SetForegroundWindow(handle);
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Only F1 opens help; marking the event handled stops it from reaching other handlers.
            if (e.Key != Key.F1)
                return;
            OpenHelp("1001");
            e.Handled = true;
        }

        private void DonTShowThisAgainChecked(object sender, RoutedEventArgs e)
        {

        }

        private void DonTShowThisAgainLabel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The lifted ! on bool? keeps null as null; WindowClosing then treats that as
            // unchecked.
            DonTShowThisAgain.IsChecked = !DonTShowThisAgain.IsChecked;
        }

        /// <summary>
        /// Reads the machine Environment key in the 64-bit registry view, so a 32-bit process sees
        /// the same value; a missing key or value gives an empty string.
        /// </summary>
        private static string GetRtx64CommonRegValue()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey env = machine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment"))
                {
                    return env != null ? (string)env.GetValue("RTX64Common", string.Empty) : string.Empty;
                }
            }
        }
    }
}

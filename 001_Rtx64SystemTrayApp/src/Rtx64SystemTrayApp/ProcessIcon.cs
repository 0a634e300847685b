/*
 * Shows a tray icon and keeps it current from three background threads that Display starts. One
 * thread polls six Windows services every five seconds, sets the icon image and tooltip from their
 * states, and writes warnings to the event log. Another thread receives message-bus messages and
 * turns them into balloon text. Both threads hand balloons to AddToMessageQueue, which stores a
 * copy of the title, text and icon kind, and the third thread alone dequeues them and shows at
 * most one every five seconds. All three loops watch the disposed and static programIsRunning
 * flags, which Dispose sets to stop them, and the monitor and receive threads also share
 * IsMessageBusDown and the receiveThread field.
 */
using RennoLix.RTX64.RTSS;
using RennoLix.RTX64.Utility;
using RennoLix.RTX64.Win32;
using Microsoft.Win32;
using RTX64MessageBusManaged;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RennoLix.RTX64.SolutionProject;

namespace Rtx64SystemTrayApp
{
    class ProcessIcon : IDisposable
    {
        /// <summary>
        /// Dispose sets this, and each of the three thread loops tests it, together with
        /// programIsRunning, before every pass.
        /// </summary>
        bool disposed;
        NotifyIcon ni;
        /// <summary>
        /// Time of the latest successful receive. The receive thread updates it, and the
        /// constructor seeds it so it does not hold DateTime's default.
        /// </summary>
        DateTime _lastMessageReceived;

        /// <summary>
        /// This is static, so every instance shares it. It becomes true as soon as any receive
        /// thread starts running.
        /// </summary>
        public static bool threadReady = false;
        /// <summary>
        /// Static run flag: the constructor sets it and Dispose clears it, and all three loops stop
        /// once it is false.
        /// </summary>
        public static bool programIsRunning = false;

        // Threads
        public Thread receiveThread;

        public Thread monitorServicesThread;
        public Thread displayMessagesThread;

        /// <summary>
        /// Only creates the tray icon. It stays invisible, and no thread runs, until Display is
        /// called.
        /// </summary>
        public ProcessIcon()
        {
            ni = new NotifyIcon();
            programIsRunning = true;
            _lastMessageReceived = DateTime.Now;
        }

        // Thread safety for the Queue.
        private static readonly object QueueLock = new object();

        // Thread safety for the GetServiceState/GetDeviceState checks.
        private static Object _serviceControlLock = new Object();

        // Display the icon in the system tray
        public void Display()
        {
            // Everything on ni is set up before the threads start, because the monitor thread
            // rewrites its Text and Icon and the display thread shows balloons on it.
            ni.MouseClick += new MouseEventHandler(ni_MouseClick);
            ni.Icon = Properties.Resources.SystemtrayPrimary;
            ni.Text = "RTX64 System Tray Application";
            ni.Visible = true;
            ni.ContextMenuStrip = new ContextMenus().Create();
            // The receive thread is started here and again by the monitor when the message bus
            // comes back, so this field can point to a newer thread later. A receive thread whose
            // loop finds a newer one here ends.
            receiveThread = new Thread(ReceiveMessagesThread);
            receiveThread.Start();
            monitorServicesThread = new Thread(MonitorServicesThread);
            // The monitor also restarts the receive thread when the message bus comes back after
            // being marked down.
            monitorServicesThread.Start();
            displayMessagesThread = new Thread(DisplayMessagesThread);
            displayMessagesThread.Start();
        }

        // Whether or not the Subsystem has started 1 or more times in this boot cycle.
        private bool SubsystemHasStartedBefore()
        {
            // Any failure yields false: a missing key, a missing value (unboxing null throws), a
            // value of another registry type, or a registry access error. The 64-bit view is
            // opened explicitly, so a 32-bit process reads the same key as a 64-bit one.
            try
            {
                // SoftWare\\RennoLix\\RTX64 (SubsystemStartCount)
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey sk = localKey.OpenSubKey(rtx64subkey))
                    {
                        if (sk == null)
                        {
                            return false;
                        }
                        else
                        {
                            Object rtx64val = sk.GetValue(subsystemStartCountValueName);
                            // The unboxing cast succeeds only for a DWORD value. A QWORD or string
                            // value throws and lands in the catch.
                            int numTimesSubStarted = (int)rtx64val;

                            // Any nonzero count means started, so a negative DWORD also returns
                            // true.
                            if (numTimesSubStarted != 0)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        enum InstallState
        {
            FinishedInstall = 0,
            RuntimeFullInstallHappening,
            RuntimeUpgradeHappening,
            SDKisInstalling,
        }

        // Helper method to determine whether a service is running.
        internal static ServiceControllerStatus? GetStateOfService(string serviceName)
        {
            // The static lock serializes service queries from all threads. A null result means the
            // service could not be queried, for example when no service of that name exists, and
            // callers treat null as not found.
            lock (_serviceControlLock)
            {
                ServiceController controller = null;
                ServiceControllerStatus serviceState = ServiceControllerStatus.Stopped;

                try
                {
                    controller = new ServiceController(serviceName);
                    controller.Refresh();
                    serviceState = controller.Status;
                }
                catch (Exception)
                {
                    // The constructor throws on an invalid name before the assignment, so
                    // controller can still be null here.
                    if (controller != null)
                    {
                        controller.Dispose();
                        controller = null;
                    }

                    return null;
                }

                controller.Dispose();
                return serviceState;
            }
        }

        internal enum InternalState
        {
            Unitialized,
            Started,
            Stopped,
            Error,
            Unknown
        }

        /// <summary>
        /// Members double as indexes into haveWeShownErrorMessage (MessageBus 0, Subsystem 1, LVS
        /// 2, DRS 3), so that array needs one slot per member.
        /// </summary>
        enum Service
        {
            MessageBus,
            Subsystem,
            LVS,
            DRS
        }

        const string machineRoot = "HKEY_LOCAL_MACHINE";
        /// <summary>
        /// SubsystemHasStartedBefore reads this under HKEY_LOCAL_MACHINE in the 64-bit registry
        /// view.
        /// </summary>
        const string rtx64subkey = @"SOFTWARE\RennoLix\RTX64";
        const string subsystemStartCountValueName = "SubsystemStartCount";

        // From MonitorServiceThread
        bool IsMessageBusDown = false;

        /// <summary>
        /// Each queued NotifyIcon only holds a balloon title, text and icon kind. It is never made
        /// visible.
        /// </summary>
        private readonly ConcurrentQueue<NotifyIcon> _queuedMessages = new ConcurrentQueue<NotifyIcon>();
        /// <summary>
        /// This is seeded at construction, so the first balloon appears no earlier than five
        /// seconds after the object is created.
        /// </summary>
        private DateTime _lastTimeBallonWasDisplayed = DateTime.Now;
        private int _ballonTimeoutInterval = 5; // seconds

        const string HalExtService = "Rtx_Halext";
        const string RtxRtssService = "Rtx_Rtss";
        /// <summary>
        /// This is the default server service name. MonitorServicesThread switches to a different
        /// name when the server subcomponent is installed.
        /// </summary>
        const string RtxServerService = "RTX64Server";
        const string RtxMessageBusService = "Rtx64MessageBus";
        const string RtxLVSService = "Rtx64LVS";
        const string RtxDRSService = "Rtx64DRS";

        void MonitorServicesThread()
        {
            // Minimum gap between repeated error balloons. Healthy, stopped or absent states reset
            // it to zero, so the first error after them is queued at once and the gap then returns
            // to five minutes. Example: healthy at T, bus down at T+5s queues a balloon, and the
            // next repeat waits until after T+5m5s.
            TimeSpan interval = new TimeSpan(0, 5, 0);
            // Starts at DateTime.MinValue, so the first error found always passes the interval
            // check.
            DateTime lastErrorMessage = new DateTime();
            // Gives mixed service states one poll of grace. The first pass through the final else
            // branch only clears this flag, and the error icon appears only if the next pass lands
            // there too.
            bool subWasRunning = true;
            // niFooHere only carries the monitor's balloon fields and is never shown. Queuing it
            // queues a copy of those fields.
            NotifyIcon niFooHere = new NotifyIcon();
            // Becomes true once the message bus has been seen running. A down bus is therefore
            // reported only after it was up at least once during this run.
            bool doesSubExist = false;

            // We only want Error messages once per boot cycle.
            // If something persists across boots it should be reported again.
            bool[] haveWeShownErrorMessage = new bool[] { true, true, true, true };

            // If SourceExists throws, el becomes null and logging is skipped. If the source is
            // merely absent, el has no Source, so WriteEntry throws and the exception is
            // swallowed. The flag then stays true, so the write is retried on each failing pass.
            EventLog el = new EventLog();
            try
            {
                if (EventLog.SourceExists("RTX64"))
                {
                    el.Source = "RTX64";
                }
            }
            catch (Exception)
            {
                el = null;
            }

            // True when the server feature is installed. Only then must the LVS and server
            // services exist for the critical check below to pass.
            bool isLVSRequired = false;
            string rtxServerSrvStr = RtxServerService;
            ServiceController drsController = new ServiceController(RtxDRSService);

            // If either feature lookup throws, the defaults stand: LVS is not required and the
            // default server service name is used.
            try
            {
                string strCompInstallPath;  // ignore
                isLVSRequired = Product.IsFeatureInstalledEx("RTX64", kFeatureId.kFtRTX64Server, out strCompInstallPath);
                if (Product.IsFeatureInstalledEx("RTX64", kFeatureId.kFtRTX64Server, kSubComponent.kSubComponent_Server, out strCompInstallPath))
                {
                    rtxServerSrvStr = "RtxServer";
                }
            }
            catch (Exception)
            {
            }

            while (!disposed && programIsRunning)
            {
                // Sleeping before the first poll means the first status update comes five seconds
                // after the thread starts. The flags are rechecked after the sleep so a disposed
                // icon is not touched.
                Thread.Sleep(5000);
                if (disposed || !programIsRunning) break;

                // A null state means the service could not be queried, and the checks below treat
                // it as not installed.
                ServiceControllerStatus? states_hal = GetStateOfService(HalExtService);
                ServiceControllerStatus? states_rtss = GetStateOfService(RtxRtssService);
                ServiceControllerStatus? states_rtxServer = GetStateOfService(rtxServerSrvStr);
                ServiceControllerStatus? states_mbus = GetStateOfService(RtxMessageBusService);
                ServiceControllerStatus? states_drs = GetStateOfService(RtxDRSService);
                ServiceControllerStatus? states_lvs = GetStateOfService(RtxLVSService);

                // Check that the required services are available
                if (states_drs == null || states_mbus == null || (isLVSRequired && (states_lvs == null || states_rtxServer == null)))
                {
                    ni.Text = "Critical services not found. Please reinstall RTX64 products";
                    ni.Icon = Properties.Resources.SystemtrayError;
                    niFooHere.BalloonTipIcon = ToolTipIcon.Error;
                    niFooHere.BalloonTipTitle = "Critical RTX64 services cannot be found.";
                    niFooHere.BalloonTipText = "Critical RTX64 services cannot be found. Please reinstall or repair your RTX64 products, or contact RennoLix support.";

                    if (DateTime.Now - lastErrorMessage > interval)
                    {
                        interval = new TimeSpan(0, 5, 0);
                        AddToMessageQueue(niFooHere);
                        lastErrorMessage = DateTime.Now;
                    }
                }
                else
                {
                    // A previous pass that saw the bus down ended the old receive loop through
                    // IsMessageBusDown. So a new receive thread is started when the bus runs
                    // again.
                    if (states_mbus == ServiceControllerStatus.Running)
                    {

                        if (IsMessageBusDown)
                        {
                            receiveThread = new Thread(ReceiveMessagesThread);
                            receiveThread.Start();
                            IsMessageBusDown = false;
                        }

                        doesSubExist = true;
                        // Seeing a service running re-arms its event log entry.
                        haveWeShownErrorMessage[(int)Service.MessageBus] = true;
                    }

                    if (states_drs == ServiceControllerStatus.Running)
                    {
                        haveWeShownErrorMessage[(int)Service.DRS] = true;
                    }
                    if (states_lvs == ServiceControllerStatus.Running)
                    {
                        haveWeShownErrorMessage[(int)Service.LVS] = true;
                    }

                    // The error branches are tried in a fixed order (message bus, DRS, LVS, then
                    // subsystem state), and only the first match runs on each pass. At most one
                    // balloon is therefore queued per poll.
                    if (states_mbus != ServiceControllerStatus.Running && doesSubExist)
                    {
                        niFooHere.BalloonTipIcon = ToolTipIcon.Error;
                        niFooHere.BalloonTipTitle = "RTX64 internal communication messaging is not available.";
                        niFooHere.BalloonTipText = "RTX64 internal communication is not functioning. Please contact RennoLix support.";

                        if (DateTime.Now - lastErrorMessage > interval)
                        {
                            interval = new TimeSpan(0, 5, 0);
                            AddToMessageQueue(niFooHere);
                            lastErrorMessage = DateTime.Now;
                        }

                        ni.Text = "RTX64 internal communication messaging is not available.";
                        ni.Icon = Properties.Resources.SystemtrayError;
                        if (haveWeShownErrorMessage[(int)Service.MessageBus] == true && el != null)
                        {
                            try
                            {
                                el.WriteEntry(niFooHere.BalloonTipText, EventLogEntryType.Warning);
                                haveWeShownErrorMessage[(int)Service.MessageBus] = false;
                            }
                            catch (Exception) { }
                        }

                        // Stops the current receive loop at its next check. The running branch
                        // above starts a fresh one when the bus returns.
                        IsMessageBusDown = true;
                    }
                    else if (states_drs != ServiceControllerStatus.Running &&
                        ServiceHelper.QueryStartMode(drsController) != (uint)ServiceStartMode.Disabled)
                    {
                        niFooHere.BalloonTipIcon = ToolTipIcon.Error;
                        niFooHere.BalloonTipTitle = "RTX64 dongle recognition support is not available.";
                        niFooHere.BalloonTipText = "RTX64 dongle recognition support is not available.  Please contact RennoLix support.";

                        ni.Text = "RTX64 dongle recognition support is not available.";
                        ni.Icon = Properties.Resources.SystemtrayError;

                        if (DateTime.Now - lastErrorMessage > interval)
                        {
                            interval = new TimeSpan(0, 5, 0);
                            AddToMessageQueue(niFooHere);
                            lastErrorMessage = DateTime.Now;
                        }

                        if (haveWeShownErrorMessage[(int)Service.DRS] == true && el != null)
                        {
                            try
                            {
                                el.WriteEntry(niFooHere.BalloonTipText, EventLogEntryType.Warning);
                                haveWeShownErrorMessage[(int)Service.DRS] = false;
                            }
                            catch (Exception) { }
                        }
                    }
                    else if (SubsystemHasStartedBefore() && states_lvs != ServiceControllerStatus.Running)
                    {
                        // LVS is reported missing only when the registry shows the subsystem has
                        // started at least once. Before that, a stopped LVS falls through to the
                        // subsystem state checks.
                        niFooHere.BalloonTipIcon = ToolTipIcon.Error;
                        niFooHere.BalloonTipTitle = "RTX64 validation is not available.";
                        niFooHere.BalloonTipText = "RTX64 license validation is not available. Please contact RennoLix support.";

                        ni.Text = "RTX64 validation is not available.";
                        ni.Icon = Properties.Resources.SystemtrayError;

                        if (DateTime.Now - lastErrorMessage > interval)
                        {
                            interval = new TimeSpan(0, 5, 0);
                            AddToMessageQueue(niFooHere);
                            lastErrorMessage = DateTime.Now;
                        }

                        if (haveWeShownErrorMessage[(int)Service.LVS] == true && el != null)
                        {
                            try
                            {
                                el.WriteEntry(niFooHere.BalloonTipText, EventLogEntryType.Warning);
                                haveWeShownErrorMessage[(int)Service.LVS] = false;
                            }
                            catch (Exception) { }
                        }
                    }
                    // A server service that is not found here is not required (else the critical
                    // branch above has run), so it does not keep the subsystem from running.
                    else if (states_hal == ServiceControllerStatus.Running && states_rtss == ServiceControllerStatus.Running &&
                       (states_rtxServer == ServiceControllerStatus.Running || states_rtxServer == null))
                    {
                        // A zero interval means the next error branch that matches queues its
                        // balloon on its first pass instead of waiting five minutes. Setting
                        // subWasRunning re-arms the grace logic below.
                        ni.Text = "The RTX64 Subsystem is running.";
                        ni.Icon = Properties.Resources.SystemtrayStarted;
                        interval = new TimeSpan(0, 0, 0);
                        subWasRunning = true;
                        haveWeShownErrorMessage[(int)Service.Subsystem] = true;
                    }
                    else if (states_hal != ServiceControllerStatus.Running && states_rtss != ServiceControllerStatus.Running &&
                            states_rtxServer != ServiceControllerStatus.Running && states_hal != null && states_rtss != null)
                    {
                        // Reached when none of the three subsystem services is running (an
                        // unqueried server service counts as not running) while the HalExtService
                        // and RtxRtssService services do exist.
                        ni.Text = "The RTX64 Subsystem is stopped.";
                        ni.Icon = Properties.Resources.SystemtrayStopped;
                        interval = new TimeSpan(0, 0, 0);
                        subWasRunning = true;
                    }
                    else if (states_hal == null && states_rtss == null && states_rtxServer == null)
                    {
                        // None of the three subsystem services exists, so the neutral icon is
                        // shown rather than an error.
                        ni.Icon = Properties.Resources.SystemtrayPrimary;
                        ni.Text = "RTX64 System Tray";
                        interval = new TimeSpan(0, 0, 0);
                        subWasRunning = true;
                    }
                    else
                    {
                        // Mixed states, such as HalExtService running while RtxRtssService is
                        // stopped, are treated as a transition. The first such pass only clears
                        // subWasRunning, and a second consecutive one, five seconds later, shows
                        // the error icon and logs once.
                        if (subWasRunning)
                        {
                            subWasRunning = false;
                        }
                        else
                        {
                            ni.Icon = Properties.Resources.SystemtrayError;
                            ni.Text = "The Subsystem has been transitioning for longer than expected.";
                            if (haveWeShownErrorMessage[(int)Service.Subsystem] == true && el != null)
                            {
                                try
                                {
                                    el.WriteEntry(ni.Text, EventLogEntryType.Warning);
                                    haveWeShownErrorMessage[(int)Service.Subsystem] = false;
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                }
            }
            // Both objects created before the loop are released only after the loop ends.
            drsController.Dispose();
            niFooHere.Dispose();
        }

        /// <summary>
        /// Called from the monitor and receive threads.
        /// </summary>
        internal void AddToMessageQueue(NotifyIcon iconstate)
        {
            // The lock pairs with the one held around TryDequeue. ConcurrentQueue is itself safe
            // for one enqueue at a time. The queue keeps a copy of the balloon fields, so the caller
            // may change or dispose iconstate afterwards.
            lock (QueueLock)
            {
                this._queuedMessages.Enqueue(new NotifyIcon { BalloonTipIcon = iconstate.BalloonTipIcon, BalloonTipTitle = iconstate.BalloonTipTitle, BalloonTipText = iconstate.BalloonTipText });
            }
        }

        /// <summary>
        /// This is the only consumer of the queue. A balloon waits at least five seconds after the
        /// previous one: if one is shown at T and the next is queued at T+1, the half-second polls
        /// skip it until the first check at or after T+5.
        /// </summary>
        private void DisplayMessagesThread()
        {
            while (!disposed && programIsRunning)
            {
                //If queue is empty then continue the loop
                if (_queuedMessages.Count == 0) 
                {
                    Thread.Sleep(500); //Sleep for half a second while waiting for a message
                }
                else if (DateTime.Compare(_lastTimeBallonWasDisplayed.AddSeconds(5), DateTime.Now) <= 0) //Check that 5 seconds have passed since last ballon
                {
                    // The lock is taken only after the timing check, so producers are not blocked
                    // during the sleeps.
                    lock (QueueLock)
                    {
                        if (this._queuedMessages.TryDequeue(out NotifyIcon niObj))
                        {
                            // Only the fields are copied onto ni, because queued NotifyIcons are
                            // carriers and never shown. The carrier is disposed once shown.
                            ni.BalloonTipText = niObj.BalloonTipText;
                            ni.BalloonTipTitle = niObj.BalloonTipTitle;
                            ni.BalloonTipIcon = niObj.BalloonTipIcon;
                            // Only this thread shows balloons, and all of them go on the single
                            // tray icon.
                            ni.ShowBalloonTip(_ballonTimeoutInterval);
                            niObj.Dispose();

                            //Update the last time a message was displayed
                            _lastTimeBallonWasDisplayed = DateTime.Now;
                        }
                    };
                }
                else
                {
                    Thread.Sleep(500);//Sleep for half a second while waiting for display time
                }
            }
        }

        private void ReceiveMessagesThread()
        {
            int subsystemID = -1;
            RTMB_MESSAGE_TYPE messageType = default(RTMB_MESSAGE_TYPE);
            byte[] messageData = new byte[4096];
          
            // Set as soon as any receive thread begins.
            threadReady = true;

            // Message loop
            while (!disposed && programIsRunning && !IsMessageBusDown && receiveThread == Thread.CurrentThread)
            {
                // A fresh carrier is made on each pass. AddToMessageQueue copies its fields, so it
                // is disposed at the end of the pass whether or not a balloon was queued.
                NotifyIcon niFooHere = new NotifyIcon();

                try
                {
                    int[] subsystems = new int[] { 0, 10 };
                    MessageBusAPIs.RtmbRecieve(subsystems, out messageType, out subsystemID, out messageData);
                }
                catch (Exception)
                {
                    // On a receive failure the loop waits five seconds, closes the bus and tries
                    // again. The loop condition is rechecked first, so a bus marked down or a
                    // newer receive thread ends this one.
                    Thread.Sleep(5000);
                    MessageBusAPIs.RtmbClose();
                    niFooHere.Dispose();
                    continue;
                }

                _lastMessageReceived = DateTime.Now;

                // Debug messages, and any type not listed, queue nothing.
                switch (messageType)
                {
                    case RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_DEBUG:
                        break;

                    case RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_NORMAL: //String message
                        // The whole returned buffer is decoded as ASCII, not only up to a
                        // terminator, and a line break is appended.
                        char[] msg = System.Text.Encoding.ASCII.GetChars(messageData, 0, messageData.Length);
                        niFooHere.BalloonTipText = string.Format("{0}\r\n", new string(msg));
                        niFooHere.BalloonTipTitle = "String Message:";
                        niFooHere.BalloonTipIcon = ToolTipIcon.Info;

                        AddToMessageQueue(niFooHere);
                        break;

                    case RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_LICENSE:
                        LicenseMessage licenseMessage = MessageBusAPIs.ByteArrayToLicenseMessage(messageData);
                        StringBuilder msgBldr = new StringBuilder();
                        msgBldr.AppendLine($"License error: {licenseMessage.ErrorCode}");
                        msgBldr.AppendLine($"Product: {licenseMessage.ProductName} - {licenseMessage.MajorVersion}.{licenseMessage.MinorVersion}");
                        msgBldr.AppendLine($"Message: {licenseMessage.Message}");
                        // The expiry line is added only when the message carries a non-blank date.
                        if (!string.IsNullOrWhiteSpace(licenseMessage.ExpireDate))
                        {
                            msgBldr.AppendLine($"License expired on {licenseMessage.ExpireDate}");
                        }

                        niFooHere.BalloonTipText = msgBldr.ToString();
                        niFooHere.BalloonTipTitle = "Licensing";
                        niFooHere.BalloonTipIcon = ToolTipIcon.Error;
                        AddToMessageQueue(niFooHere);
                        break;

                    case RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_NOTIFY: // Popup Icons/Text
                        NotifyMessage notifyMessage = MessageBusAPIs.ByteArrayToNotifyMessage(messageData);
                        niFooHere.BalloonTipTitle = notifyMessage.Title;
                        // A null body becomes an empty string.
                        niFooHere.BalloonTipText = notifyMessage.Body ?? "";
                        // The numeric icon type is cast straight to ToolTipIcon, where 0 to 3 mean
                        // None, Info, Warning and Error.
                        niFooHere.BalloonTipIcon = (ToolTipIcon)notifyMessage.IconType;
                        AddToMessageQueue(niFooHere);
                        break;
                }

                niFooHere.Dispose();
            }
        }

        /// <summary>
        /// The flags are set first so each loop stops at its next check. Hiding the icon before
        /// disposing it takes it off the tray right away.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            programIsRunning = false;
            ni.Icon = null;
            ni.Visible = false;
            ni.Dispose();
        }

        void ni_MouseClick(object sender, MouseEventArgs e)
        {
        }
    }
}

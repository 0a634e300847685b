/*
 * Drives the tray the way a user would, through TrayFixture, and checks the results from the
 * outside. Tool starts are read from the log that the fixture's script tools append to.
 * Control-panel commands are read off the message bus with RtmbRecieve. Balloons are captured when
 * the icon raises BalloonTipShown. The fixture sets process-wide environment variables and a
 * shared bus folder, so the tests run one at a time. One test starts this assembly again as a
 * separate process, which runs StartControlPanelNotRunning through Program.Main.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RTX64MessageBusManaged;
using Xunit;

namespace Rtx64SystemTrayApp.Tests
{
    public class TrayTests
    {
        /// <summary>
        /// Shown by the monitor whenever the fixture's machine lacks the critical services, so it
        /// can appear at any time and is filtered out where other balloons are counted.
        /// </summary>
        private const string CriticalTitle = "Critical RTX64 services cannot be found.";

        [Theory]
        [InlineData(true, new[] { "RTX64", "Activate and Configure...", "Launch the RTX64 Control Panel...", "Configure the RTSS Subsystem...",
            "Configure and Control the Network...", "View Running Tasks...", "Analyze System...", "View Event Viewer Logs...", "Help...", "Exit" })]
        [InlineData(false, new[] { "RTX64", "Help...", "Exit" })]
        public void MenuListsTheInstalledTools(bool installed, string[] expected)
        {
            using (var tray = new TrayFixture(installed))
            {
                // Separators are dropped, so only the item texts and their order are compared.
                var items = tray.Menu.Items.Cast<ToolStripItem>().Where(item => !(item is ToolStripSeparator)).Select(item => item.Text);
                Assert.Equal(expected, items);
            }
        }

        [Fact]
        public void MenuItemsStartTheirTools()
        {
            using (var tray = new TrayFixture())
            {
                tray.Click("Activate and Configure...");
                tray.Click("View Running Tasks...");
                tray.Click("Analyze System...");
                tray.Click("View Event Viewer Logs...");
                Assert.True(TrayFixture.WaitFor(() => tray.Started.Length == 4), string.Join("|", tray.Started));
                // The tools run as separate processes, so their log lines arrive in no fixed order
                // and are sorted ordinally before comparing. A tool started without arguments logs
                // "name " and shows as the bare name once Started trims it.
                Assert.Equal(new[] { "Analyzer.exe /log", "Eventvwr.msc", "RTX64ActivationGUI.exe", "Rtx64TaskManager.exe" }, tray.Started.OrderBy(line => line, StringComparer.Ordinal));
            }
        }

        /// <summary>
        /// Runs in a process of its own (Program.Main), since the test host swallows what is thrown
        /// on thread-pool threads, while a plain process, as the tray's, ends on it.
        /// </summary>
        [Fact]
        public void ControlPanelNotRunningIsStartedOnThePage()
        {
            // The assembly's own file is run as an executable. Standard error is read to the end
            // before waiting, so a full pipe cannot stall the child, and an unhandled exception's
            // text becomes the failure message.
            using (var run = Process.Start(new ProcessStartInfo(new Uri(typeof(TrayTests).Assembly.CodeBase).LocalPath) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = run.StandardError.ReadToEnd();
                Assert.True(run.WaitForExit(60000));
                Assert.True(run.ExitCode == 0, error);
            }
        }

        internal static void StartControlPanelNotRunning()
        {
            using (var tray = new TrayFixture())
            {
                // The menu is opened here while nobody holds RTX64ControlPanelMutex.
                // ControlPanelRunningGetsThePageOnTheMessageBus does the same while holding it,
                // and that is the only difference between the two cases.
                tray.Menu.Show(0, 0);
                tray.Menu.Close();
                tray.Click("Launch the RTX64 Control Panel...");
                Assert.True(TrayFixture.WaitFor(() => tray.Started.Length == 1));
                tray.Click("Configure the RTSS Subsystem...");
                Assert.True(TrayFixture.WaitFor(() => tray.Started.Length == 2));
                // The first click starts the panel bare; the second passes "NavigateToPageCmd
                // ConfigSubsystem.xaml".
                Assert.Equal(new[] { "RTX64ControlPanel.exe", "RTX64ControlPanel.exe NavigateToPageCmd ConfigSubsystem.xaml" }, tray.Started);
                // The panel's window is brought to the front after each start; the tray goes on.
                TrayFixture.WaitFor(() => false, 2);
            }
        }

        [Fact]
        public void ControlPanelRunningGetsThePageOnTheMessageBus()
        {
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            using (var tray = new TrayFixture())
            {
                // The mutex is taken and released on a thread of its own, because a Mutex belongs
                // to the thread that took it.
                var holder = new Thread(() =>
                {
                    using (var mutex = new Mutex(true, "RTX64ControlPanelMutex"))
                    {
                        held.Set();
                        release.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                held.Wait();
                tray.Menu.Show(0, 0);
                tray.Menu.Close();
                // The mutex is released before the click, yet the tray still uses the bus. The
                // check that matters is therefore the one made when the menu was opened.
                release.Set();
                holder.Join();

                var type = default(RTMB_MESSAGE_TYPE);
                var command = "";
                // This receiver takes the oldest message on subsystem 100001, polling every 100
                // ms. It is started before the click and blocks until the message lands.
                var receiver = new Thread(() =>
                {
                    MessageBusAPIs.RtmbRecieve(new[] { 100001 }, out type, out _, out var data);
                    command = Encoding.ASCII.GetString(data);
                });
                receiver.Start();
                tray.Click("Configure and Control the Network...");
                Assert.True(receiver.Join(10000));
                Assert.Equal((RTMB_MESSAGE_TYPE)2, type);
                // The text is command, space and page, ending in a NUL, as FormatCplCommand builds
                // it with terminate set to true.
                Assert.Equal("NavigateToPageCmd ConfigStackBehavior.xaml\0", command);
                // The pause gives any tool the tray might wrongly start time to log before
                // checking that none did.
                Thread.Sleep(1000);
                Assert.Empty(tray.Started);
            }
        }

        [Fact]
        public void HelpOpensTheTopicInTheHelpViewer()
        {
            using (var tray = new TrayFixture())
            {
                tray.Click("Help...");
                Assert.True(TrayFixture.WaitFor(() => tray.Started.Length == 1));
                Assert.StartsWith("RTX64HelpViewer.exe ", tray.Started[0]);
                // The fixture creates sdk\Help\Default.htm, so the local SDK help is opened and
                // the viewer gets the "Default.htm#cshid=4001019" argument.
                Assert.EndsWith(@"Help\Default.htm#cshid=4001019", tray.Started[0]);
            }
        }

        [Fact]
        public void MonitorReportsMissingServices()
        {
            using (var tray = new TrayFixture())
            {
                // Balloons are hooked before waiting, so the first balloon raised is not missed.
                var balloons = Balloons(tray);
                Assert.Equal("RTX64 System Tray Application", tray.NotifyIcon.Text);
                Assert.True(TrayFixture.WaitFor(() => balloons.Count > 0));
                Assert.Equal("Critical services not found. Please reinstall RTX64 products", tray.NotifyIcon.Text);
                Assert.Equal(Tuple.Create(CriticalTitle, ToolTipIcon.Error), Tuple.Create(balloons[0].Item1, balloons[0].Item3));
            }
        }

        [Fact]
        public void MessagesOnTheBusShowAsBalloons()
        {
            using (var tray = new TrayFixture())
            {
                var balloons = Balloons(tray);
                MessageBusAPIs.RtmbSend(0, RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_NORMAL, Encoding.ASCII.GetBytes("Hello"), false);
                // The numbers are ErrorCode 7, MajorVersion 4 and MinorVersion 5, which show as
                // "RTX64 - 4.5". In the next message the empty expiry is a lone NUL, which
                // ReadString returns as "", and the expected text then has no expiry line.
                MessageBusAPIs.RtmbSend(0, RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_LICENSE, Layout(new[] { 7, 4, 5 }, "RTX64", "Expired", "2026-12-01"), false);
                MessageBusAPIs.RtmbSend(0, RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_LICENSE, Layout(new[] { 8, 4, 5 }, "RTX64", "Not activated", ""), false);
                // An IconType of 2 maps to ToolTipIcon.Warning.
                MessageBusAPIs.RtmbSend(0, RTMB_MESSAGE_TYPE.RTMB_MESSAGE_TYPE_NOTIFY, Layout(new[] { 2 }, "Update", "Body"), false);

                Func<Tuple<string, string, ToolTipIcon>[]> shown = () => balloons.ToArray().Where(b => b.Item1 != CriticalTitle).ToArray();
                // Messages go out in send order because the receiver always takes the oldest file
                // name first.
                Assert.True(TrayFixture.WaitFor(() => shown().Length == 4, 60));
                Assert.Equal(new[]
                {
                    Tuple.Create("String Message:", "Hello\r\n", ToolTipIcon.Info),
                    Tuple.Create("Licensing", Lines("License error: 7", "Product: RTX64 - 4.5", "Message: Expired", "License expired on 2026-12-01"), ToolTipIcon.Error),
                    Tuple.Create("Licensing", Lines("License error: 8", "Product: RTX64 - 4.5", "Message: Not activated"), ToolTipIcon.Error),
                    Tuple.Create("Update", "Body", ToolTipIcon.Warning)
                }, shown());
            }
        }

        /// <summary>
        /// The balloons that the tray shows: title, text and icon. They are read off each balloon's
        /// window (under Mono, a form in Application.OpenForms that keeps them as they were at the
        /// call), since the monitor writes ni's balloon fields again on every pass.
        /// </summary>
        private static List<Tuple<string, string, ToolTipIcon>> Balloons(TrayFixture tray)
        {
            var balloons = new List<Tuple<string, string, ToolTipIcon>>();
            Func<Form[]> windows = () =>
            {
                // OpenForms is copied under its lock, so it is never enumerated while a window is
                // being added or removed.
                lock (Application.OpenForms)
                    return Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "BalloonWindow").ToArray();
            };
            // The set starts with the windows already open, so earlier balloons are ignored.
            // HashSet.Add returns false for a window already seen, so each balloon is recorded
            // once.
            var seen = new HashSet<Form>(windows());
            T Field<T>(Form window, string name) => (T)window.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
            tray.NotifyIcon.BalloonTipShown += (sender, e) =>
            {
                foreach (var window in windows().Where(seen.Add))
                    balloons.Add(Tuple.Create(Field<string>(window, "title"), Field<string>(window, "text"), Field<ToolTipIcon>(window, "icon")));
            };
            return balloons;
        }

        /// <summary>
        /// A message's data as a sender builds it: little-endian int32s, then ASCII strings ending in a NUL.
        /// </summary>
        private static byte[] Layout(int[] numbers, params string[] strings)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            foreach (var number in numbers)
                writer.Write(number);
            foreach (var text in strings)
                writer.Write(Encoding.ASCII.GetBytes(text + "\0"));
            return data.ToArray();
        }

        private static string Lines(params string[] lines)
        {
            // Every line, including the last, ends in Environment.NewLine, matching how the
            // expected licence text is built.
            return string.Concat(lines.Select(line => line + Environment.NewLine));
        }
    }
}

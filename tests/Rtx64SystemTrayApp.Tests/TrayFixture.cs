using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RTX64MessageBusManaged;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rtx64SystemTrayApp.Tests
{
    /// <summary>
    /// A temporary install whose tools are shell scripts that log how they were started, and the
    /// tray started on it as MainWindow starts it: new ProcessIcon(), then Display().
    /// </summary>
    internal sealed class TrayFixture : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "rtx64tray-" + Guid.NewGuid().ToString("N"));
        private string Log => Path.Combine(_root, "started.log");

        internal ProcessIcon Icon { get; }
        internal NotifyIcon NotifyIcon { get; }
        internal ContextMenuStrip Menu => NotifyIcon.ContextMenuStrip;

        internal TrayFixture(bool installed = true)
        {
            Environment.SetEnvironmentVariable("RTX64Common", Folder("common") + @"\");
            Environment.SetEnvironmentVariable("Rtx64Dir", Folder("rtx64") + @"\");
            Environment.SetEnvironmentVariable("RTX64SDKDIR4", Folder("sdk") + @"\");
            Environment.SetEnvironmentVariable("WINDIR", Folder("windows"));
            Environment.SetEnvironmentVariable("SYSTEMROOT", Folder("windows"));
            Environment.SetEnvironmentVariable("RTX64_MESSAGEBUS_DIR", Folder("bus"));
            if (installed)
            {
                Tool("common/bin", "RTX64ActivationGUI.exe", "RTX64HelpViewer.exe");
                Tool("rtx64/bin", "Rtx64ControlPanel.exe", "RTX64ControlPanel.exe", "RTX64TaskManager.exe", "Rtx64TaskManager.exe", "Analyzer.exe");
                Tool("windows/System32", "Eventvwr.msc");
                File.WriteAllText(Path.Combine(Folder("sdk/Help"), "Default.htm"), "<html></html>");
            }

            Icon = new ProcessIcon();
            Icon.Display();
            NotifyIcon = (NotifyIcon)typeof(ProcessIcon).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Icon);
        }

        /// <summary>
        /// The lines that the started tools logged: the tool's name, then its arguments.
        /// </summary>
        internal string[] Started => File.Exists(Log) ? File.ReadAllLines(Log).Select(line => line.Trim()).ToArray() : new string[0];

        internal void Click(string text)
        {
            Menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text).PerformClick();
        }

        /// <summary>
        /// Waits on the thread that made the icon, pumping its messages as the program's message
        /// loop does: the icon's balloons are shown through them.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(100);
            }
            return true;
        }

        private string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        }

        private void Tool(string folder, params string[] names)
        {
            foreach (var name in names)
            {
                var path = Path.Combine(Folder(folder), name);
                File.WriteAllText(path, "#!/bin/sh\necho \"" + name + " $*\" >> '" + Log + "'\n");
                using (var chmod = Process.Start("chmod", "+x '" + path + "'"))
                    chmod.WaitForExit();
            }
        }

        /// <summary>
        /// Ends the tray as Exit does: the icon goes and the receiver, woken by RtmbClose, ends.
        /// </summary>
        public void Dispose()
        {
            Icon.Dispose();
            MessageBusAPIs.RtmbClose();
            Icon.receiveThread.Join(10000);
            Directory.Delete(_root, true);
        }
    }
}

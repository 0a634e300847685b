// Stands in for the maker's helper library RennoLix.RTX64.Utility, which can't be had: only the
// members that the tray and the welcome screen call.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using RennoLix.RTX64.Config;

namespace RennoLix.RTX64.Utility
{
    public static class Utility
    {
        /// <summary>
        /// The text shown when no help topic could be opened.
        /// </summary>
        public const string OpenHelpTopicFailureMessage = "The RTX64 help could not be opened. Install the RTX64 help, or connect to the network for the online help.";

        /// <summary>
        /// Writes the RTX64 install folder, ending in a backslash, into dir and its length into
        /// size: the environment variable Rtx64Dir, else HKLM\SOFTWARE\RennoLix\RTX64 RTX64DIR.
        /// Empty when neither is set.
        /// </summary>
        public static void GetRtx64Dir(StringBuilder dir, ref int size)
        {
            var rtx64Dir = WithBackslash(EnvironmentOrRegistry("Rtx64Dir", @"SOFTWARE\RennoLix\RTX64", "RTX64DIR"));
            dir.Clear().Append(rtx64Dir);
            size = rtx64Dir.Length;
        }

        /// <summary>
        /// The command line the control panel takes: "command argument", ending in a NUL when
        /// terminate is true.
        /// </summary>
        public static string FormatCplCommand(string command, string argument, bool terminate)
        {
            return command + " " + argument + (terminate ? "\0" : "");
        }

        /// <summary>
        /// Opens the topic in the SDK's help under RTX64SDKDIR4.
        /// </summary>
        public static bool OpenLocalSDKHelpTopic(string topic)
        {
            return OpenLocalHelpTopic(Environment.GetEnvironmentVariable("RTX64SDKDIR4"), topic);
        }

        /// <summary>
        /// Opens the topic in the runtime's help under the RTX64 install folder.
        /// </summary>
        public static bool OpenLocalRuntimeHelpTopic(string topic)
        {
            var size = 2048;
            var dir = new StringBuilder(size);
            GetRtx64Dir(dir, ref size);
            return OpenLocalHelpTopic(dir.ToString(), topic);
        }

        /// <summary>
        /// Opens the topic in the online help at HKLM\SOFTWARE\RennoLix\RTX64SDKS\4.5.0 HelpUrl.
        /// </summary>
        public static bool OpenOnlineHelpTopic(string topic)
        {
            var helpUrl = RTX64Registry.ReadRegistry(Registry.LocalMachine, @"SOFTWARE\RennoLix\RTX64SDKS\4.5.0", "HelpUrl") as string;
            return !string.IsNullOrWhiteSpace(helpUrl) && OpenInHelpViewer(helpUrl, topic);
        }

        /// <summary>
        /// Opens the topic in the SDK's local help, else in the online help.
        /// </summary>
        public static bool OpenSDKHelpTopic(string topic)
        {
            return OpenLocalSDKHelpTopic(topic) || OpenOnlineHelpTopic(topic);
        }

        private static bool OpenLocalHelpTopic(string folder, string topic)
        {
            if (string.IsNullOrWhiteSpace(folder))
                return false;
            var helpFile = WithBackslash(folder) + @"Help\Default.htm";
            return File.Exists(helpFile) && OpenInHelpViewer(helpFile, topic);
        }

        /// <summary>
        /// Starts the product's help viewer, bin\RTX64HelpViewer.exe under RTX64Common, on
        /// "help#cshid=topic". False when the viewer is missing or does not start.
        /// </summary>
        private static bool OpenInHelpViewer(string help, string topic)
        {
            var rtx64Common = EnvironmentOrRegistry("RTX64Common", @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "RTX64COMMON");
            if (string.IsNullOrWhiteSpace(rtx64Common))
                return false;

            var viewer = WithBackslash(rtx64Common) + @"bin\RTX64HelpViewer.exe";
            if (!File.Exists(viewer))
                return false;
            try
            {
                using (Process.Start(viewer, "\"" + help + "#cshid=" + topic + "\""))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The environment variable, else the string value under HKLM\subKey.
        /// </summary>
        private static string EnvironmentOrRegistry(string variable, string subKey, string valueName)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrWhiteSpace(value) ? RTX64Registry.ReadRegistry(Registry.LocalMachine, subKey, valueName) as string : value;
        }

        private static string WithBackslash(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                return string.Empty;
            return folder.EndsWith(@"\") ? folder : folder + @"\";
        }
    }
}

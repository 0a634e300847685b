namespace Rtx64SystemTrayApp.Tests
{
    internal static class Program
    {
        /// <summary>
        /// The tests' own process for ControlPanelNotRunningIsStartedOnThePage: it ends with an
        /// error when anything thrown on the tray's threads is not caught.
        /// </summary>
        private static void Main()
        {
            TrayTests.StartControlPanelNotRunning();
        }
    }
}

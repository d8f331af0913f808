using System;
using System.Threading;
using System.Windows;
using SYSAFEN.Licensing.Manager.Services;

namespace SYSAFEN.Licensing.Manager.Controls
{
    /// <summary>
    /// An application of which only one instance runs: a second start signals the first one,
    /// which brings its main window to the front, and shuts down.
    /// </summary>
    public class SingleInstanceApplication : Application
    {
        private const string InstanceMutexName = "SYSAFEN.Licensing.Manager.Instance";
        private const string ActivateEventName = "SYSAFEN.Licensing.Manager.Activate";

        /// <summary>
        /// Held for the lifetime of the first instance; the OS releases it when the process ends.
        /// </summary>
        private Mutex instanceMutex;
        private EventWaitHandle activateEvent;

        /// <summary>
        /// Runs before the application starts: a second instance signals the first and shuts down
        /// before its startup (and so its main window) runs.
        /// </summary>
        public SingleInstanceApplication()
        {
            bool isFirstInstance;
            instanceMutex = new Mutex(true, InstanceMutexName, out isFirstInstance);
            activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);

            if (!isFirstInstance)
            {
                // Hand over to the running instance and end without opening a window.
                activateEvent.Set();
                Shutdown();
                return;
            }

            ThreadPool.RegisterWaitForSingleObject(activateEvent,
                (state, timedOut) => Dispatcher.BeginInvoke(new Action(ActivateMainWindow)),
                null, Timeout.Infinite, false);
        }

        /// <summary>
        /// Restores the main window when minimised and brings it to the front.
        /// </summary>
        private void ActivateMainWindow()
        {
            try
            {
                if (MainWindow == null) return;
                if (MainWindow.WindowState == WindowState.Minimized)
                {
                    MainWindow.WindowState = WindowState.Normal;
                }
                MainWindow.Activate();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
            }
        }
    }
}

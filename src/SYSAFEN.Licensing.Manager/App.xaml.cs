/*
 * Sets up process-wide hooks: the static constructor readies the MVVM Light dispatcher helper, and
 * each instance routes the AppDomain's unhandled exceptions to _UnhandledException.
 */
using System;
using System.Windows;

using GalaSoft.MvvmLight.Threading;
using SYSAFEN.Licensing.Manager.Controls;

namespace SYSAFEN.Licensing.Manager
{
    public partial class App
    {
        static App()
        {
            // Captures the dispatcher of the starting thread, so later UI-thread marshalling
            // through DispatcherHelper targets that thread.
            DispatcherHelper.Initialize();
        }



        //constructor for global unhandled exceptions
        public App()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _UnhandledException((Exception)e.ExceptionObject);
        }

        private void _UnhandledException(Exception e)
        {
        }
    }
}

using GalaSoft.MvvmLight.Threading;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using SYSAFEN.Licensing.Manager.Controls;
using SYSAFEN.Licensing.Manager.Views;
using SYSAFEN.Licensing.Shared.Models;

namespace SYSAFEN.Licensing.Manager.Services
{
    /// <summary>
    /// Makes sure a user is logged in to the license service, asking for the credentials when
    /// nobody is.
    /// </summary>
    internal static class WebLoginService
    {
        /// <summary>
        /// Returns true when a user is logged in, else asks for the credentials in a dialog.
        /// </summary>
        internal static bool EnsureIsLoggedIn()
        {
            return EnsureIsLoggedIn(null);
        }

        /// <summary>
        /// Returns true when a user is logged in, else asks for the credentials in a dialog placed
        /// over the owner's bounds (when given) until the login succeeds or the dialog is closed.
        /// </summary>
        internal static bool EnsureIsLoggedIn(MainWindowPropertyClass owner)
        {
            if (ServiceConnectorService.IsLoggedIn())
            {
                return true;
            }

            // The dialog must run on the UI thread; a background caller waits for its answer.
            if (!DispatcherHelper.UIDispatcher.CheckAccess())
            {
                return DispatcherHelper.UIDispatcher.Invoke(() => AskForLogin(owner));
            }
            return AskForLogin(owner);
        }

        private static bool AskForLogin(MainWindowPropertyClass owner)
        {
            try
            {
                bool isLoggedIn = false;
                var view = new PreferencesView();
                if (owner != null)
                {
                    view.WindowStartupLocation = WindowStartupLocation.Manual;
                    view.Left = owner.left;
                    view.Top = owner.top;
                    view.Width = owner.width;
                    view.Height = owner.height;
                }
                else
                {
                    view.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                view.preferencesCloseButton.Content = "Log in";
                view.preferencesCloseButton.IsDefault = true;
                view.preferencesCloseButton.Click += (sender, e) =>
                {
                    string serverMessage;
                    isLoggedIn = ServiceConnectorService.Login(view.loginUserName.Text, view.loginPassword.SecurePassword,
                                                               view.loginStaySignedIn.IsChecked == true, out serverMessage);
                    if (isLoggedIn)
                    {
                        view.DialogResult = true;
                    }
                    else
                    {
                        // The dialog stays open and asks again, showing why the login failed.
                        view.loginMessage.Text = serverMessage ?? "Login failed.";
                    }
                };

                ModalDialog.ShowDialog(view);
                return isLoggedIn;
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// Returns the plain text of a SecureString; the unmanaged copy is zeroed and freed.
        /// </summary>
        internal static string ConvertToUnsecureString(SecureString securePassword)
        {
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                if (unmanagedString != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
                }
            }
        }
    }
}

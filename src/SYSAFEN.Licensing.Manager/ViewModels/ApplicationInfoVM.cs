/*
 * Wraps one ApplicationInfo model and its ProductVersion for the application list. Its read-only
 * properties read through to the model, and four commands act on the application. Activate,
 * release and release-on-another-PC pass their license call to RunServiceCall, which runs it on a
 * background task, shows the server's message in a dialog and, on success, asks for a list update.
 * The update command drives an UpdateApplicationService and turns its events into progress and
 * status messages. While the update runs, IsDownloadingOrInstalling keeps the command disabled and
 * broadcasts each change.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using SYSAFEN.Licensing.Manager.Controls;
using SYSAFEN.Licensing.Manager.MessengerClasses;
using SYSAFEN.Licensing.Manager.Services;
using SYSAFEN.Licensing.Manager.Views;
using SYSAFEN.Licensing.Shared.Models;

namespace SYSAFEN.Licensing.Manager.ViewModels
{
    /// <summary>
    /// One application of the signed-in user with its licenses and product version, and the
    /// commands that activate, release and update it.
    /// </summary>
    public class ApplicationInfoVM : ViewModelBase
    {
        #region Variables
        /// <summary>
        /// Backing field for IsDownloadingOrInstalling. Change it only through the property, so the
        /// command refresh and the broadcast message are not skipped.
        /// </summary>
        private bool isDownloadingOrInstalling = false;
        #endregion

        #region Constructors
        public ApplicationInfoVM(ApplicationInfo model, ProductVersion productVersion)
        {
            this.Model = model;
            this.ProductVersion = productVersion;
            // A null license list on the model gives an empty collection, never a null Licenses.
            this.Licenses = new ObservableCollection<LicenseVM>((model.Licenses ?? new ObservableCollection<License>()).Select(l => new LicenseVM(l)));

            // The service's version answer holds the online version only, so the installed one is
            // asked for separately (this runs on the list's background thread).
            if (productVersion != null && productVersion.InstalledVersion == null)
            {
                // A null result leaves HasUpdate false, so the update command stays disabled for
                // this application.
                productVersion.InstalledVersion = ServiceConnectorService.GetApplicationInstalledVersion(model.ApplicationId.ToString());
            }

            InitializeCommands();
        }
        #endregion

        #region Commands
        private void InitializeCommands()
        {
            // These two have no CanExecute, so they are always enabled; whether the call worked is
            // decided only by the server's answer.
            ActivateLicenseCommand = new RelayCommand(() => RunServiceCall(() => ServiceConnectorService.ActivateLicense(ApplicationId), "License activation"));
            ReleaseLicenseCommand = new RelayCommand(() => RunServiceCall(() => ServiceConnectorService.ReleaseLicense(ApplicationId), "License release"));
            ReleaseOtherPCLicenseCommand = new RelayCommand<LicenseVM>(ReleaseOtherPCLicenseAction, CanReleaseOtherPCLicense);
            DownloadAndInstallUpdateCommand = new RelayCommand(DownloadAndInstallUpdateAction, CanDownloadAndInstallUpdate);
        }
        #endregion

        #region Basic properties
        public ApplicationInfo Model { get; private set; }
        public ProductVersion ProductVersion { get; private set; }
        public ObservableCollection<LicenseVM> Licenses { get; private set; }

        public Guid ApplicationId
        {
            get { return Model.ApplicationId; }
        }
        public string ApplicationName
        {
            get { return Model.ApplicationName; }
        }
        public int TotalLicenses
        {
            get { return Model.TotalLicenses; }
        }
        public int TotalActiveLicenses
        {
            get { return Model.TotalActiveLicenses; }
        }
        public int TotalFreeLicenses
        {
            get { return Model.TotalFreeLicenses; }
        }
        public string BuyLicenseLink
        {
            get { return Model.BuyLicenseLink?.ToString(); }
        }

        /// <summary>
        /// Gets the newest version online, or null when the product version is unknown.
        /// </summary>
        public Version Version
        {
            get { return ProductVersion?.Version; }
        }
        /// <summary>
        /// Gets the version installed on this machine, or null when it is not installed.
        /// </summary>
        public Version InstalledVersion
        {
            get { return ProductVersion?.InstalledVersion; }
        }
        public bool HasUpdate
        {
            // Both versions must be known. For example, online 2.1.0 against installed 2.0.5 gives
            // true, while a null installed version gives false, so an application that is not
            // installed is never offered an update.
            get { return Version != null && InstalledVersion != null && Version > InstalledVersion; }
        }
        /// <summary>
        /// Gets the download link of the product, else of the application.
        /// </summary>
        public string DownloadLink
        {
            // The product's link wins when it is not null; with no ProductVersion, or a null
            // product link, the model's link is used, and the result is null when both are null.
            get { return (ProductVersion?.DownloadLink ?? Model.DownloadLink)?.ToString(); }
        }

        /// <summary>
        /// Gets a flag determining whether the update of this application is being downloaded or installed.
        /// </summary>
        public bool IsDownloadingOrInstalling
        {
            get { return isDownloadingOrInstalling; }
            private set
            {
                // Setting the same value does nothing, so the repeated resets on failure paths
                // send no duplicate messages.
                if (value != isDownloadingOrInstalling)
                {
                    isDownloadingOrInstalling = value;
                    RaisePropertyChanged(() => this.IsDownloadingOrInstalling);
                    // CheckBeginInvokeOnUI runs this directly on the UI thread and queues it from
                    // any other thread, so bound buttons re-query CanExecute on the UI thread
                    // whichever thread changed the flag.
                    DispatcherHelper.CheckBeginInvokeOnUI(() => DownloadAndInstallUpdateCommand.RaiseCanExecuteChanged());
                    Messenger.Default.Send(new IsDownloadingOrInstallingStateChangedMessage(isDownloadingOrInstalling));
                }
            }
        }
        #endregion

        #region ActivateLicenseCommand / ReleaseLicenseCommand
        /// <summary>
        /// Gets a command that activates a license of this application on this machine.
        /// </summary>
        public RelayCommand ActivateLicenseCommand { get; private set; }
        /// <summary>
        /// Gets a command that releases the license of this application held by this machine.
        /// </summary>
        public RelayCommand ReleaseLicenseCommand { get; private set; }
        #endregion

        #region ReleaseOtherPCLicenseCommand
        /// <summary>
        /// Gets a command that releases the given license held by another machine, once confirmed.
        /// </summary>
        public RelayCommand<LicenseVM> ReleaseOtherPCLicenseCommand { get; private set; }
        public bool CanReleaseOtherPCLicense(LicenseVM license)
        {
            // Only an activated license held by another machine qualifies; this machine's own
            // license is released through ReleaseLicenseCommand instead.
            return license != null && license.Status == LicenseStatus.Activated && !license.IsActiveOnThisMachine;
        }
        private void ReleaseOtherPCLicenseAction(LicenseVM license)
        {
            var dialog = new ConfirmDialog();
            dialog.TitleBar.Text = "Release license";
            dialog.Textbar.Text = "Release the license of " + ApplicationName + " held by this other machine?";
            dialog.TextMachine.Text = license.MachineName;
            dialog.okButton.Content = "Release";
            dialog.cancelButton.Content = "Cancel";
            // Only an explicit confirm (true) goes on; cancelling or closing the dialog gives
            // false or null and releases nothing.
            if (ModalDialog.ShowDialog(dialog) == true)
            {
                RunServiceCall(() => ServiceConnectorService.ReleaseOtherPCLicense(ApplicationId, license.MachineId, license.MachineName), "License release on another PC");
            }
        }
        #endregion

        #region DownloadAndInstallUpdateCommand
        /// <summary>
        /// Gets a command that downloads the product's installer and runs it.
        /// </summary>
        public RelayCommand DownloadAndInstallUpdateCommand { get; private set; }
        public bool CanDownloadAndInstallUpdate()
        {
            // HasUpdate being true implies ProductVersion is not null. The link is checked on
            // ProductVersion itself rather than through the DownloadLink property's model
            // fallback, because the installer service is built from ProductVersion.DownloadLink.
            return HasUpdate && ProductVersion.DownloadLink != null && !IsDownloadingOrInstalling;
        }
        private void DownloadAndInstallUpdateAction()
        {
            try
            {
                // Set before anything starts, so the command is disabled at once; each failure
                // path below sets it back to false.
                IsDownloadingOrInstalling = true;
                SendProgress(ProgressValueMessage.UpdateAction.BeginProgressTracking, 0);

                var service = new UpdateApplicationService(ProductVersion.DownloadLink);
                service.DownloadFileStarted += (sender, e) =>
                {
                    Messenger.Default.Send(new StatusMessage("message_DownloadingInstaller", true));
                };
                service.DownloadProgressChanged += (sender, e) =>
                {
                    SendProgress(ProgressValueMessage.UpdateAction.UpdateProgress, e.ProgressPercentage);
                };
                service.DownloadFileCompleted += (sender, e) =>
                {
                    // The bar is ended at 100 whether or not the download worked. On success the
                    // flag stays set until InstallerEnded or InstallerFailed clears it.
                    SendProgress(ProgressValueMessage.UpdateAction.EndProgressTracking, 100);
                    if (e.Cancelled || e.Error != null)
                    {
                        IsDownloadingOrInstalling = false;
                        Messenger.Default.Send(new StatusMessage("message_OperationFailed", new { OperationName = "Installer download" }, true));
                    }
                };
                service.InstallerEnded += (sender, e) =>
                {
                    IsDownloadingOrInstalling = false;
                    // Asks the receivers to update the application list once the installer has
                    // ended.
                    Messenger.Default.Send(new PerformActionMessage(PerformActionMessage.ActionName.UpdateAppInfoList));
                };
                service.InstallerFailed += (sender, e) =>
                {
                    IsDownloadingOrInstalling = false;
                    Messenger.Default.Send(new StatusMessage("message_OperationFailed", new { OperationName = "Update installation" }, true));
                };
                service.DownloadAndUpdateApplication();
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                // If setting up or starting the download throws, the progress of this owner is
                // ended and the flag is reset, so the command can be used again.
                SendProgress(ProgressValueMessage.UpdateAction.EndProgressTracking, 0);
                IsDownloadingOrInstalling = false;
            }
        }

        private void SendProgress(ProgressValueMessage.UpdateAction action, int percentage)
        {
            // ProgressOwner is this view model, so two applications updating at once keep separate
            // progress entries.
            Messenger.Default.Send(new ProgressValueMessage()
            {
                ProgressOwner = this,
                Action = action,
                ProgressPercentage = percentage
            });
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Runs a license service call in a background thread and shows the server's message; on
        /// success the application list is refreshed.
        /// A null answer means the call failed (already reported) or the user did not log in.
        /// </summary>
        private void RunServiceCall(Func<XmlDocument> serviceCall, string operationName)
        {
            // The service call runs off the calling thread; every exception inside is caught and
            // logged here, so none escapes the task.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    XmlDocument response = serviceCall();
                    if (response == null)
                    {
                        LogService.LogDebug($"ApplicationInfoVM => {operationName}: no answer from the license service.");
                        return;
                    }

                    XmlNode responseNode = response.SelectSingleNode("/Response");
                    // Success needs a root Response element with result="success"; a missing root,
                    // a missing attribute or any other value counts as failure. For example,
                    // "License activation" then gives the title "License activation failed".
                    bool success = responseNode?.Attributes["result"]?.Value == "success";
                    // The text of the Message element becomes the dialog body, or null when there
                    // is none.
                    ShowMessage(operationName + (success ? " succeeded" : " failed"), responseNode?.SelectSingleNode("Message")?.InnerText);
                    if (success)
                    {
                        Messenger.Default.Send(new PerformActionMessage(PerformActionMessage.ActionName.UpdateAppInfoList));
                    }
                }
                catch (Exception e)
                {
                    LogService.LogError(e);
                }
            });
        }

        private static void ShowMessage(string title, string text)
        {
            // This runs on the background task, so the dialog is queued to the UI thread; the
            // worker does not wait for the user to close it.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var messagebox = new MessageboxNew();
                messagebox.TitleBar.Text = title;
                messagebox.Textbar.Text = text;
                messagebox.yesBtn.Content = "OK";
                // Only the OK button is shown, and the dialog's result is not used.
                messagebox.noBtn.Visibility = Visibility.Collapsed;
                ModalDialog.ShowDialog(messagebox);
            });
        }
        #endregion
    }
}

/*
 * Acts as the main window's view model: it builds the commands, listens on the default messenger
 * and turns progress, status and login messages into bindable properties. The constructor creates
 * the commands before it registers the listeners, because the state-change handlers raise
 * CanExecuteChanged on RefreshAppListCommand. Progress is tracked per owner in ProgressValueList,
 * where -1 marks an indeterminate entry, and is shown as an average of the determinate entries.
 * Status messages are looked up by key in Messages.xaml and shown in either a pinned slot or an
 * unpinned slot, and the unpinned slot can be hidden by a one-shot timer. Whether the list can be
 * refreshed depends on ApplicationListVM's refresh and download flags, which are read through
 * ViewModelLocator.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using System.Windows;
using SYSAFEN.Licensing.Manager.Controls;
using SYSAFEN.Licensing.Manager.MessengerClasses;
using SYSAFEN.Licensing.Manager.Services;
using SYSAFEN.Licensing.Shared.Models;

namespace SYSAFEN.Licensing.Manager.ViewModels
{
    public class MainVM : ViewModelBase
    {

        #region Variables and constants
        /// <summary>
        /// Feeds both Version and WindowTitle.
        /// </summary>
        private const string version = "1.3.0";

        private bool isInProgress = false;

        /// <summary>
        /// The value is in milliseconds, so an auto-hidden status message stays visible for 15
        /// seconds.
        /// </summary>
        private const int AutoHideStatusMessageTimeOut = 15000;
        /// <summary>
        /// The timer is static, so one timer is shared by every MainVM instance.
        /// </summary>
        private static Timer StatusMessageAutoHideTimer = new Timer(AutoHideStatusMessageTimeOut);
        /// <summary>
        /// This stays null until StatusMessagesResourceDict first loads Messages.xaml.
        /// </summary>
        private ResourceDictionary statusMessagesResourceDict = null;

        #endregion

        #region Constructors
        /// <summary>
        /// Marks this as the constructor that SimpleIoc uses when ViewModelLocator registers
        /// MainVM.
        /// </summary>
        [PreferredConstructor]
        public MainVM()
        {
            LogService.LogInfo("License Manager starting.");
            // The commands must exist before the listeners are registered, since those handlers
            // call RaiseCanExecuteChanged on RefreshAppListCommand.
            InitializeCommands();
            // This creates ProgressValueList before any ProgressValueMessage can reach
            // ReceiveProgressValueUpdateMessage.
            InitializeVariables();

            RegisterMessengerListeners();
        }
        #endregion

        #region Register messenger listeners
        /// <summary>
        /// Registers to all possible messages, this gives a central way to debug all events in the listener.
        /// Do not delete this.
        /// </summary>
        private void RegisterMessengerListeners()
        {
            // ApplicationListVM sends these under the owner "RefreshAppList" around each list
            // refresh.
            Messenger.Default.Register<ProgressValueMessage>(this, m => ReceiveProgressValueUpdateMessage(m));
            Messenger.Default.Register<ServiceCommunicationFailMessage>(this, m => ReceiveServiceCommunicationFailMessage(m));
            Messenger.Default.Register<StatusMessage>(this, m => ReceiveStatusMessage(m));

            Messenger.Default.Register<LoginStatusChangedMessage>(this, m => ReceiveLoginStatusChangedMessage(m));
            // Both state-change messages only re-evaluate RefreshAppListCommand, because
            // CanRefreshAppList reads the two flags they report.
            Messenger.Default.Register<IsDownloadingOrInstallingStateChangedMessage>(this, m => RaiseRefreshAppListCommandCanExecute());
            Messenger.Default.Register<IsRefreshingListStateChangedMessage>(this, m => RaiseRefreshAppListCommandCanExecute());


        }
        /// <summary>
        /// Adds an Elapsed handler to the shared static timer each time it runs.
        /// </summary>
        private void InitializeVariables()
        {
            ProgressValueList = new Dictionary<object, int>();

            //Setup auto hide timer for status messages:
            StatusMessageAutoHideTimer.Elapsed += (sender, e) => HideStatusMessage();
            // With AutoReset off, each Start fires Elapsed once; Elapsed runs on a pool thread,
            // which is why HideStatusMessage marshals to the UI thread.
            StatusMessageAutoHideTimer.AutoReset = false;

        }
        #endregion

        #region Commands
        private void InitializeCommands()
        {
            PostRenderInitCommand = new RelayCommand(PostRenderInitAction, CanPostRenderInit);
            LogoutCommand = new RelayCommand(LogoutAction, CanLogout);
            LoginCommand = new RelayCommand(LoginAction, CanLogin);
            RefreshAppListCommand = new RelayCommand(RefreshAppListAction, CanRefreshAppList);
            // The parameterised commands take a string from the binding; a null link disables the
            // browser command through CanOpenLinkInExternalBrowser.
            OpenLinkInExternalBrowserCommand = new RelayCommand<string>(param => OpenLinkInExternalBrowserAction(param), CanOpenLinkInExternalBrowser);
            CheckApplicationUpdatesCommand = new RelayCommand(CheckApplicationUpdates, CanCheckApplicationUpdates);
            DownloadAndInstallAppUpdateCommand = new RelayCommand<string>(downloadLink => DownloadAndInstallAppUpdateAction(downloadLink), CanDownloadAndInstallAppUpdate);
        }

        #endregion





        #region Basic properties
        /// <summary>
        /// Gets the application version.
        /// </summary>
        public static string Version
        {
            get { return version; }
        }


        /// <summary>
        /// Gets the window title of the application.
        /// </summary>
        public static string WindowTitle
        {
            // The title is the product name, five spaces, "Version " and the version constant, for
            // example ending in "Version 1.3.0".
            get { return "SYSAFEN | License Manager" + "     " + "Version " + Version; }
        }

        #endregion

        #region PostRenderInitCommand
        /// <summary>
        /// Gets a command that is used to tell the view model the rendering is complete so that post initialize can be performed.
        /// </summary>
        public RelayCommand PostRenderInitCommand { get; private set; }
        public bool CanPostRenderInit()
        {
            return true;
        }
        /// <summary>
        /// Runs once rendering is done; each step is guarded by CanExecute, the list refresh
        /// continues in the background, and the update check runs on this thread.
        /// </summary>
        private void PostRenderInitAction()
        {
            if (RefreshAppListCommand.CanExecute(null))
            {
                RefreshAppListCommand.Execute(null);
            }
            if (CheckApplicationUpdatesCommand.CanExecute(null))
            {
                CheckApplicationUpdatesCommand.Execute(null);
            }
        }

        #endregion

        #region Login/logout

        /// <summary>
        /// The service is queried on every read and nothing is cached, so bindings only update when
        /// RaiseLoginStatusChanged raises the change notifications.
        /// </summary>
        public bool IsLoggedIn
        {
            get { return ServiceConnectorService.IsLoggedIn(); }
        }
        public string LoggedInUserName
        {
            get { return ServiceConnectorService.GetLoggedInUserName(); }
        }
        public string LoginButtonText
        {
            get
            {
                if (IsLoggedIn)
                {
                    return LoggedInUserName;
                }
                else
                {
                    return "Log in";
                }
            }
        }

        /// <summary>
        /// Login messages may arrive off the UI thread, so the notifications and the CanExecute
        /// re-checks are marshalled to the dispatcher.
        /// </summary>
        private void RaiseLoginStatusChanged()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                RaisePropertyChanged(() => this.LoggedInUserName);
                RaisePropertyChanged(() => this.LoginButtonText);
                RaisePropertyChanged(() => this.IsLoggedIn);
                LogoutCommand.RaiseCanExecuteChanged();
                LoginCommand.RaiseCanExecuteChanged();
            });
        }

        private void ReceiveLoginStatusChangedMessage(LoginStatusChangedMessage m)
        {
            RaiseLoginStatusChanged();
        }

        #endregion

        #region LoginCommand
        /// <summary>
        /// Gets a command that is used to login a user.
        /// </summary>
        public RelayCommand LoginCommand { get; private set; }
        public bool CanLogin()
        {
            return !IsLoggedIn;
        }
        private void LoginAction()
        {
            // findOwnerWindow returns null when no open window is named "window".
            WebLoginService.EnsureIsLoggedIn(findOwnerWindow());
        }

        /// <summary>
        /// Copies the position and size of the first open window whose Name is "window", for use by
        /// the login service.
        /// </summary>
        public MainWindowPropertyClass findOwnerWindow()
        {
            foreach (Window element in Application.Current.Windows)
            {
                if (element.Name == "window")
                {
                    return new MainWindowPropertyClass()
                    {
                        left = element.Left,
                        top = element.Top,
                        width = element.Width,
                        height = element.Height
                    };
                }
            }
            return null;
        }
        #endregion

        #region LogoutCommand
        /// <summary>
        /// Gets a command that is used to logout the current authenticated user.
        /// </summary>
        public RelayCommand LogoutCommand { get; private set; }
        public bool CanLogout()
        {
            return IsLoggedIn;
        }
        private void LogoutAction()
        {
            ServiceConnectorService.Logout();
        }

        #endregion

        #region RefreshAppListCommand
        /// <summary>
        /// Gets a command that is used to refresh the application list.
        /// </summary>
        public RelayCommand RefreshAppListCommand { get; private set; }
        public bool CanRefreshAppList()
        {
            // ViewModelLocator resolves from SimpleIoc's default container, so this reads the same
            // ApplicationListVM instance the rest of the app uses.
            var vml = new ViewModelLocator();
            bool isRefreshingList = vml.ApplicationListVM.IsRefreshingList;
            bool isDownloadingOrInstalling = vml.ApplicationListVM.IsDownloadingOrInstalling;
            // A refresh is blocked while a refresh is already running or while any application is
            // downloading or installing.
            return !isRefreshingList && !isDownloadingOrInstalling;
        }
        private void RefreshAppListAction()
        {
            // The login-dependent properties are refreshed first; ApplicationListVM answers the
            // UpdateAppInfoList message and ignores it if a refresh is already running.
            RaiseLoginStatusChanged();
            Messenger.Default.Send(new PerformActionMessage(PerformActionMessage.ActionName.UpdateAppInfoList));
        }

        /// <summary>
        /// State-change messages can be sent from background tasks, such as the refresh
        /// continuation in ApplicationListVM, so the re-check is marshalled to the UI thread.
        /// </summary>
        private void RaiseRefreshAppListCommandCanExecute()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                RefreshAppListCommand.RaiseCanExecuteChanged();
            });
        }

        #endregion

        #region OpenLinkInExternalBrowserCommand
        /// <summary>
        /// Gets a command that is used to open a web link in an external browser.
        /// </summary>
        public RelayCommand<string> OpenLinkInExternalBrowserCommand { get; private set; }
        public bool CanOpenLinkInExternalBrowser(string uri)
        {
            return uri != null;
        }
        private void OpenLinkInExternalBrowserAction(string uri)
        {
            // The string is passed straight to Process.Start.
            Process.Start(uri);
        }

        #endregion

        #region ContentHider

        /// <summary>
        /// Gets a flag determining whether the content hider is visible or not. If true then it is visible.
        /// This property can be used together with binding to hide parts of the user interface.
        /// </summary>
        public bool ContentHiderEnabled
        {
            // The static dialog flag is read on every get.
            get { return ModalDialog.IsAnyDialogOpen; }
        }

        #endregion

        #region Progress bar

        /// <summary>
        /// Gets/sets a flag repsrenting whether the app current is in a progress stats or not.
        /// </summary>
        public bool IsInProgress
        {
            get { return isInProgress; }
            set
            {
                if (value != isInProgress)
                {
                    isInProgress = value;
                    RaisePropertyChanged(() => this.IsInProgress);
                }
            }
        }

        /// <summary>
        /// Contains all progress objects which currently are in a busy state (time consuming work is currently happening).
        /// </summary>
        public Dictionary<object, int> ProgressValueList
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the progress value (0-100) based on either:
        /// * Progress number (see ProgressValue.ProgressPercentage)
        /// * Indeterminate progress (-1 is considered as the only indeterminate progress value)
        /// If multiple progress are busy then the total progress value (0-100) is the average of
        ///     ALL BUSY PROGRESS OBJECTS with progress values within (0-100).
        ///     Indeterminate progress objects are ignored.
        ///     If there are 0 determinate progress objects, then the value is 0.
        /// </summary>
        public int ProgressValue
        {
            get
            {
                // For entries {A: -1, B: 40, C: 70}, the filter leaves [40, 70], which gives 110 /
                // 2 = 55.
                List<int> progressValues = ProgressValueList.Values.ToList();

                //remove indeterminate progress values:
                progressValues = progressValues.Where(v => v != (-1)).ToList();

                // Both an empty dictionary and a dictionary holding only indeterminate entries
                // give 0.
                if (progressValues.Count() == 0) return 0; //avoid division by zero.

                //Sum up and average the progress percentage values of all determinate progress operations.
                int sum = progressValues.Sum();
                // This is integer division, so 40 and 71 give 111 / 2 = 55.
                return sum / progressValues.Count();
            }
        }
        /// <summary>
        /// Entries are keyed by ProgressOwner, so each owner holds at most one entry and each
        /// message only changes that owner's value.
        /// </summary>
        private void ReceiveProgressValueUpdateMessage(ProgressValueMessage message)
        {
            switch (message.Action)
            {
                case ProgressValueMessage.UpdateAction.BeginIndeterminateProgress:
                    {
                        // The indexer adds or overwrites, so a repeated Begin for the same owner
                        // replaces its value instead of throwing.
                        ProgressValueList[message.ProgressOwner] = -1;
                        // This is always true right after the insert; the setter only raises a
                        // notification when the value actually changes.
                        IsInProgress = (ProgressValueList.Count > 0);
                        RaisePropertyChanged(() => ProgressValue);
                        break;
                    }
                case ProgressValueMessage.UpdateAction.BeginProgressTracking:
                    {
                        // Stores the starting percentage, and this entry then takes part in the
                        // average.
                        ProgressValueList[message.ProgressOwner] = message.ProgressPercentage;
                        IsInProgress = (ProgressValueList.Count > 0);
                        RaisePropertyChanged(() => ProgressValue);
                        break;
                    }
                // Updates for unknown owners are ignored, and so are updates for owners in
                // indeterminate mode, whose value of -1 stays until they end.
                case ProgressValueMessage.UpdateAction.UpdateProgress:
                    {
                        //Must already exist:
                        if (ProgressValueList.ContainsKey(message.ProgressOwner))
                        {
                            //If not in indeterminate progress mode:
                            if (ProgressValueList[message.ProgressOwner] != (-1))
                            {
                                ProgressValueList[message.ProgressOwner] = message.ProgressPercentage;
                                RaisePropertyChanged(() => ProgressValue);
                            }
                        }
                        break;
                    }
                // Both end actions remove the owner whatever its mode; ending an unknown owner,
                // including a second end, has no effect.
                case ProgressValueMessage.UpdateAction.EndIndeterminateProgress:
                case ProgressValueMessage.UpdateAction.EndProgressTracking:
                    {
                        if (ProgressValueList.ContainsKey(message.ProgressOwner))
                        {
                            ProgressValueList.Remove(message.ProgressOwner);
                            // IsInProgress turns false only when the last owner is removed.
                            IsInProgress = (ProgressValueList.Count > 0);
                            RaisePropertyChanged(() => ProgressValue);
                        }
                        break;
                    }
            }
        }

        #endregion

        #region Update application checking
        /// <summary>
        /// This is a plain auto-property, so CheckApplicationUpdates raises its change
        /// notifications by hand.
        /// </summary>
        public bool IsCheckingApplicationUpdates { get; private set; }

        #region CheckApplicationUpdatesCommand
        /// <summary>
        /// Gets a command that is used to check for updates to the application.
        /// </summary>
        public RelayCommand CheckApplicationUpdatesCommand { get; private set; }
        public bool CanCheckApplicationUpdates()
        {
            return !IsCheckingApplicationUpdates;
        }
        /// <summary>
        /// Runs on the calling thread; the flag is set for the length of the service call and
        /// cleared afterwards whether or not an update was found.
        /// </summary>
        private void CheckApplicationUpdates()
        {
            IsCheckingApplicationUpdates = true;
            RaisePropertyChanged(() => this.IsCheckingApplicationUpdates);

            string downloadLink = string.Empty;
            // The out parameter carries the download link, and it is only used when an update is
            // reported.
            bool hasUpdate = UpdateCheckService.LicenseManagerHasUpdate(out downloadLink);
            if (hasUpdate)
            {
                var param = new { DownloadLink = downloadLink };
                // IsPinned routes the message to PinnedStatusMessageContent, so it is never
                // auto-hidden, and ordinary messages do not replace it.
                Messenger.Default.Send(new StatusMessage("message_LMUpdateAvailable", param, false) { IsPinned = true });
            }

            IsCheckingApplicationUpdates = false;
            RaisePropertyChanged(() => this.IsCheckingApplicationUpdates);
        }

        #endregion

        #endregion

        #region Download and install update
        /// <summary>
        /// Gets a command that is used to start downloading and installing an application/service update.
        /// </summary>
        public RelayCommand<string> DownloadAndInstallAppUpdateCommand { get; private set; }
        /// <summary>
        /// Always true; a null or empty link is filtered out in the action instead.
        /// </summary>
        public bool CanDownloadAndInstallAppUpdate(string downloadLink)
        {
            return true;
        }
        private void DownloadAndInstallAppUpdateAction(string downloadLink)
        {
            if (string.IsNullOrEmpty(downloadLink))
            {
                return;
            }

            // The handlers are attached before DownloadAndUpdateApplication is called so that
            // every event it raises is caught.
            var service = new UpdateApplicationService(downloadLink);
            service.DownloadFileStarted += (sender, e) =>
            {
                Messenger.Default.Send(new StatusMessage("message_DownloadingInstaller", true));
            };
            service.DownloadFileCompleted += (sender, e) =>
            {
                // A cancelled download or one that ended with an error both report the same
                // failure status.
                if (e.Cancelled || e.Error != null)
                {
                    var param = new { OperationName = "Installer download" };
                    Messenger.Default.Send(new StatusMessage("message_OperationFailed", param, true));
                }
            };
            // The application shuts down on the UI thread when the installer is about to start.
            service.InstallerStarting += (sender, e) =>
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    System.Windows.Application.Current.Shutdown();
                });
            };
            service.InstallerFailed += (sender, e) =>
            {
                var param = new { OperationName = "Update installation" };
                Messenger.Default.Send(new StatusMessage("message_OperationFailed", param, true));
            };
            service.DownloadAndUpdateApplication();
        }


        #endregion

        #region Status message logic

        /// <summary>
        /// StatusMessageContent is the unpinned slot, which is cleared by HideStatusMessage and by
        /// the timer; PinnedStatusMessageContent is only replaced by another pinned message.
        /// </summary>
        public FrameworkElement StatusMessageContent { get; private set; }
        public FrameworkElement PinnedStatusMessageContent { get; private set; }

        /// <summary>
        /// Gets the status message resource dictionary.
        /// </summary>
        private ResourceDictionary StatusMessagesResourceDict
        {
            get
            {
                if (statusMessagesResourceDict == null)
                {
                    // The pack URI points to resources/Messages.xaml in the application, which is
                    // loaded on first access and then cached in the field.
                    Uri uri = new Uri("pack://application:,,,/resources/Messages.xaml", UriKind.RelativeOrAbsolute);
                    statusMessagesResourceDict = new ResourceDictionary() { Source = uri };
                }
                return statusMessagesResourceDict;
            }
        }

        /// <summary>
        /// Hides the currently displayed status message.
        /// </summary>
        private void HideStatusMessage()
        {
            // Only the unpinned slot is cleared; the timer is stopped so that a pending countdown
            // does not fire after a manual hide.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                StatusMessageAutoHideTimer.Stop();
                StatusMessageContent = null;
                RaisePropertyChanged(() => this.StatusMessageContent);
            });
        }
        private void ReceiveStatusMessage(StatusMessage m)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Stopping the timer first keeps an earlier message's countdown from hiding the
                // message that arrives now.
                StatusMessageAutoHideTimer.Stop();

                // A null ResourceName serves as a request to hide the current unpinned message.
                if (m.ResourceName == null)
                {
                    HideStatusMessage();
                    return;
                }

                // The ResourceDictionary indexer returns null for a missing key, so an unknown
                // resource name shows nothing.
                var uiElement = StatusMessagesResourceDict[m.ResourceName];

                if (uiElement != null)
                {
                    if (m.IsPinned)
                    {
                        PinnedStatusMessageContent = (FrameworkElement)uiElement;
                        // The message data becomes the element's DataContext, so the template can
                        // bind to members such as DownloadLink or OperationName.
                        PinnedStatusMessageContent.DataContext = m.Data;
                        RaisePropertyChanged(() => this.PinnedStatusMessageContent);
                    }
                    else
                    {
                        StatusMessageContent = (FrameworkElement)uiElement;
                        StatusMessageContent.DataContext = m.Data;
                        RaisePropertyChanged(() => this.StatusMessageContent);
                        // The timer starts only for unpinned messages that ask for auto-hide, and
                        // it fires once after 15 seconds.
                        if (m.AutoHideMessage) StatusMessageAutoHideTimer.Start();
                    }
                }
            });
        }
        
        private void ReceiveServiceCommunicationFailMessage(ServiceCommunicationFailMessage m)
        {
            // A failed service call is turned into a status message, which ReceiveStatusMessage
            // then displays.
            Messenger.Default.Send(new StatusMessage("message_NoCennectionToService", false));
        }

        #endregion
    }

}

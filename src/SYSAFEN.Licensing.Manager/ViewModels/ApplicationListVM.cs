using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SYSAFEN.Licensing.Manager.MessengerClasses;
using SYSAFEN.Licensing.Manager.Services;
using SYSAFEN.Licensing.Shared.Models;

namespace SYSAFEN.Licensing.Manager.ViewModels
{
    /// <summary>
    /// Lists the applications available to the signed-in user, each paired with its product
    /// version, and keeps that list current across login changes and refresh requests.
    /// </summary>
    public class ApplicationListVM : ViewModelBase
    {
        #region Variables
        private ObservableCollection<ApplicationInfoVM> applicationInfos = null;
        private bool isRefreshingList = false;
        #endregion

        #region Constructors
        public ApplicationListVM()
        {
            RegisterMessengerListeners();

            // At design time no login message ever arrives, so the list is filled directly to give
            // the designer something to render.
            if (IsInDesignModeStatic)
            {
                GetApplicationList();
            }
        }

        #endregion




        #region Register messenger listeners
        /// <summary>
        /// Registers to all possible messages, this gives a central way to debug all events in the listener.
        /// Do not delete this.
        /// </summary>
        private void RegisterMessengerListeners()
        {
            Messenger.Default.Register<PerformActionMessage>(this, m => ReceivePerformActionMessage(m));
            Messenger.Default.Register<LoginStatusChangedMessage>(this, m => ReceiveLoginStatusChangedMessage(m));
            // The flag is computed from the items, so it is re-announced whenever any application
            // reports a change in download or install state.
            Messenger.Default.Register<IsDownloadingOrInstallingStateChangedMessage>(this, m => RaisePropertyChanged(() => this.IsDownloadingOrInstalling));
        }

        #endregion

        #region Handle messenger messages
        private void ReceivePerformActionMessage(PerformActionMessage m)
        {
            switch (m.Action)
            {
                case PerformActionMessage.ActionName.UpdateAppInfoList:
                    RefreshApplicationInfoList();
                    break;
            }
        }
        private void ReceiveLoginStatusChangedMessage(LoginStatusChangedMessage m)
        {
            if (m.IsLoggedIn)
            {
                RefreshApplicationInfoList();
            }
            else
            {
                // The collection is null until the first fetch completes, so a logout before then
                // has nothing to clear.
                if (applicationInfos != null)
                {
                    applicationInfos.Clear();
                }
            }
        }

        #endregion

        #region ApplicationInfos generation
        public ObservableCollection<ApplicationInfoVM> ApplicationInfos
        {
            get { return applicationInfos; }
        }

        /// <summary>
        /// Gets/sets a flag determining whether the ApplicationInfos table currently is being refreshed or not.
        /// </summary>
        public bool IsRefreshingList
        {
            get { return isRefreshingList; }
            private set
            {
                if (value != isRefreshingList)
                {
                    isRefreshingList = value;
                    RaisePropertyChanged(() => this.IsRefreshingList);
                    Messenger.Default.Send(new IsRefreshingListStateChangedMessage(isRefreshingList));
                }
            }
        }
        /// <summary>
        /// Updates the ApplicationInfos table in a background thread.
        /// </summary>
        private void RefreshApplicationInfoList()
        {
            // A refresh that arrives while another is running is dropped rather than queued; the
            // list keeps whatever the running refresh produces.
            if (IsRefreshingList)
            {
                //This refresh is called while an earlier refresh already is in an on-going state. Abort refresh and stay with the information we already have.
                return;
            }

            // Set before the background task starts so a second call made in the meantime sees the
            // flag and returns.
            IsRefreshingList = true;
            Messenger.Default.Send(new ProgressValueMessage()
            {
                ProgressOwner = "RefreshAppList",
                Action = ProgressValueMessage.UpdateAction.BeginIndeterminateProgress
            });
            // The continuation runs whether the fetch succeeds or throws, so the progress entry is
            // always removed and the refresh flag always cleared.
            Task.Factory.StartNew(() =>
            {
                GetApplicationList();
            }, TaskCreationOptions.LongRunning)
            .ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    LogService.LogError(new Exception("Refreshing the application list failed.", task.Exception));
                    Messenger.Default.Send(new StatusMessage("message_OperationFailed", new { OperationName = "Application list refresh" }, true));
                }
                Messenger.Default.Send(new ProgressValueMessage()
                {
                    ProgressOwner = "RefreshAppList",
                    Action = ProgressValueMessage.UpdateAction.EndIndeterminateProgress
                });
                // Runs on a pool thread; listeners of the state message that touch the UI must
                // marshal to it themselves.
                IsRefreshingList = false;
            }
            );
        }
        /// <summary>
        /// Forces the web service to get information about product versions for the authenticated user, and all its available applications.
        /// Requires the WebService to be connected and authenticated.
        /// </summary>
        private void GetApplicationList()
        {
            // Runs on the background thread; the service is called once for the list and then once
            // per application for its version.
            Messenger.Default.Send(new StatusMessage("message_UpdatingLMData",true));

            //Get XML from service:
            var xmlDoc = ServiceConnectorService.GetApplicationList();
            List<ApplicationInfoVM> list = new List<ApplicationInfoVM>();

            //Generate view model objects from the model objects in the XML:
            if (xmlDoc != null)
            {
                var appInfoNodes = xmlDoc.SelectNodes("//ApplicationInfo");
                foreach (System.Xml.XmlNode appInfoNode in appInfoNodes)
                {
                    var applicationInfoModel = ApplicationInfoModel.ParseXml(appInfoNode);
                    // One extra service call per application node, so refresh time grows with the
                    // number of applications.
                    var productVersionModel = GetProductVersionForApplication(applicationInfoModel.ApplicationId);

                    list.Add(new ApplicationInfoVM(applicationInfoModel, productVersionModel));
                }
            }
            else
            {
                LogService.LogDebug("ApplicationListVM.GetApplicationList => xmlDoc is null.");
            }

            //Replace current list with sorted list:
            applicationInfos = new ObservableCollection<ApplicationInfoVM>(list.OrderBy(a => a.ApplicationName));
            RaisePropertyChanged(() => this.ApplicationInfos);

            // The up-to-date message is sent only when the service returned a document; a null
            // document still leaves an empty list in place.
            if (xmlDoc != null)
            {
                Messenger.Default.Send(new StatusMessage("message_LMDataUpToDate",true));
            }
        }

        /// <summary>
        /// Gets a flag determining whether any application currently is downloading or installing.
        /// </summary>
        public bool IsDownloadingOrInstalling
        {
            get
            {
                if (ApplicationInfos == null) return false;
                // True when at least one item is busy; false for an empty or not yet loaded list.
                return ApplicationInfos.Where(i => i.IsDownloadingOrInstalling).Count() > 0;
            }
        }




        #region Helpers

        private static ProductVersion GetProductVersionForApplication(Guid appGuid)
        {
            var xmlDoc = ServiceConnectorService.GetApplicationVersion(appGuid.ToString());
            // The XPath holds a trailing space inside the quotes, exactly as written; the result
            // is null when the service gave no answer or no node matches.
            var productVersionNode = xmlDoc?.SelectSingleNode("//ProductVersion ");
            if (productVersionNode == null) return null;
            return ProductVersionModel.ParseXml(productVersionNode);
        }

        #endregion

        #endregion

    }
}

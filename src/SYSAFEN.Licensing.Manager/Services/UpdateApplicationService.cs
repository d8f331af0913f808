/*
 * Downloads an installer from a URI into the temp folder and then runs it, reporting progress
 * through delegate properties that the caller assigns. DownloadAndUpdateApplication starts an
 * asynchronous WebClient download. When the download finishes without error or cancellation,
 * WebClient_DownloadFileCompleted calls Install, which starts the downloaded file as a new
 * process. The caller's download handlers are attached when the download starts, so they must be
 * assigned before DownloadAndUpdateApplication is called.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Threading;
using SYSAFEN.Licensing.Manager.MessengerClasses;
using SYSAFEN.Licensing.Shared.Models;
using SYSAFEN.Licensing.Shared.Utils;
using HttpUtils = SYSAFEN.Licensing.Shared.Utils.HttpUtils;

namespace SYSAFEN.Licensing.Manager.Services
{
    internal class UpdateApplicationService
    {
        private Uri installerUri;
        private string downloadedInstallerPath;
        private WebClient webClient;

        internal EventHandler DownloadFileStarted;

        /// <summary>
        /// Any failure to parse the string is rethrown as UriFormatException, with the original
        /// exception as the inner one.
        /// </summary>
        public UpdateApplicationService(string installerUri)
        {
            try
            {
                this.installerUri = new Uri(installerUri);
            }
            catch(Exception e)
            {
                throw new UriFormatException($"Invalid URI string", e);
            }
        }

        public UpdateApplicationService(Uri installerUri)
        {
            this.installerUri = installerUri;
        }

        #region Events

        internal DownloadProgressChangedEventHandler DownloadProgressChanged { get; set; }

        internal AsyncCompletedEventHandler DownloadFileCompleted { get; set; }

        internal EventHandler InstallerStarting { get; set; }

        internal EventHandler InstallerEnded { get; set; }

        internal EventHandler<ErrorEventArgs> InstallerFailed { get; set; }

        #endregion Events

        internal void DownloadAndUpdateApplication()
        {
            LogService.LogDebug("DownloadAndUpdateApplication");

            DownloadInstaller();
        }

        private void DownloadInstaller()
        {
            // The URI's last path segment becomes the file name; for example, .../files/setup.exe
            // is saved as setup.exe in the temp folder.
            string fileName = installerUri.Segments.Last();
            downloadedInstallerPath = Path.Combine(Path.GetTempPath(), fileName);

            try
            {
                LogService.LogInfo($"DownloadInstaller => Downloading {installerUri}.");
                using (webClient = new WebClient())
                {
                    // This class's own handler is added first, so it runs, and may start the
                    // installer, before the caller's DownloadFileCompleted handler.
                    webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    if(DownloadFileCompleted != null)
                    {
                        webClient.DownloadFileCompleted += DownloadFileCompleted;
                    }
                    if(DownloadProgressChanged != null)
                    {
                        webClient.DownloadProgressChanged += DownloadProgressChanged;
                    }
                    // Raised before the request is sent, with the WebClient as the sender.
                    DownloadFileStarted?.Invoke(webClient, new EventArgs());
                    webClient.Headers.Add(HttpRequestHeader.UserAgent, ServerInfo.UserAgent);

                    HttpUtils.Tls.ForceTls12();
                    webClient.DownloadFileAsync(installerUri, downloadedInstallerPath);
                }
            }
            catch(Exception e)
            {
                // Only failures while setting up the download land here; errors during the
                // transfer reach the completion handler instead.
                LogService.LogError(e);
            }
        }

        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cancelled and failed downloads are only logged. InstallerFailed is not raised for
            // them, and Install runs only on success.
            if (e.Cancelled)
            {
                LogService.LogError($"DownloadAndUpdateApplication => Installer download canceled.");
            }
            else if (e.Error != null)
            {
                LogService.LogError($"DownloadAndUpdateApplication => Installer download failed.");
                LogService.LogError(e.Error, false);
            }
            else
            {
                LogService.LogInfo($"DownloadAndUpdateApplication => Installed download completed.");
                Install();
            }
        }

        private void Install()
        {
            Process installerProcess = null;
            // No process exists yet at this point, so InstallerFailed gets a null sender.
            if (!File.Exists(downloadedInstallerPath))
            {
                LogService.LogError($"DownloadAndUpdateApplication => Could not find the downloaded installer. ({downloadedInstallerPath})");
                InstallerFailed?.Invoke(installerProcess, new ErrorEventArgs(new Exception("Could not find the downloaded installer.")));
                return;
            }
            
            try
            {
                installerProcess = new Process();
                // Exited is raised only when EnableRaisingEvents is set, and that happens only if
                // an InstallerEnded handler was assigned.
                if(InstallerEnded != null)
                {
                    installerProcess.EnableRaisingEvents = true;
                    installerProcess.Exited += InstallerEnded;
                }
                installerProcess.StartInfo.FileName = downloadedInstallerPath;
                installerProcess.Start();
                // Raised after Start returns, with the started process as the sender.
                InstallerStarting?.Invoke(installerProcess, new EventArgs());
                LogService.LogInfo($"DownloadAndUpdateApplication => Started installer. ({downloadedInstallerPath})");
            }
            catch (Exception e)
            {
                LogService.LogError(e);
                InstallerFailed?.Invoke(installerProcess, new ErrorEventArgs(new Exception("Failed to start installer.", e)));
            }
        }

        public void CancelDownload()
        {
            // Does nothing if DownloadInstaller was never run; otherwise it cancels through the
            // WebClient stored by the last call.
            if(webClient != null)
            {
                webClient.CancelAsync();
            }
        }
    }
}

namespace SYSAFEN.Licensing.Manager.MessengerClasses
{
    /// <summary>
    /// Sent when an application starts or stops downloading or installing its update.
    /// </summary>
    public class IsDownloadingOrInstallingStateChangedMessage
    {
        public IsDownloadingOrInstallingStateChangedMessage(bool isDownloadingOrInstalling)
        {
            this.IsDownloadingOrInstalling = isDownloadingOrInstalling;
        }

        public bool IsDownloadingOrInstalling { get; private set; }
    }
}

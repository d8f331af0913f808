namespace SYSAFEN.Licensing.Manager.MessengerClasses
{
    /// <summary>
    /// Shows the status message stored under ResourceName in resources/Messages.xaml, with Data
    /// as its DataContext.
    /// </summary>
    public class StatusMessage
    {
        public StatusMessage(string resourceName, bool autoHide)
            : this(resourceName, null, autoHide)
        {
        }

        public StatusMessage(string resourceName, object data, bool autoHide)
        {
            this.ResourceName = resourceName;
            this.Data = data;
            this.AutoHideMessage = autoHide;
        }

        public string ResourceName { get; private set; }
        public object Data { get; private set; }
        public bool AutoHideMessage { get; private set; }
        /// <summary>
        /// A pinned message is shown in its own place and is never hidden.
        /// </summary>
        public bool IsPinned { get; set; }
    }
}

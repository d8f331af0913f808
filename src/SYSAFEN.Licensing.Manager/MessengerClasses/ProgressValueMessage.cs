namespace SYSAFEN.Licensing.Manager.MessengerClasses
{
    /// <summary>
    /// Begins, updates or ends the progress of one owner in the main window's progress bar.
    /// </summary>
    public class ProgressValueMessage
    {
        public enum UpdateAction
        {
            BeginIndeterminateProgress,
            EndIndeterminateProgress,
            BeginProgressTracking,
            UpdateProgress,
            EndProgressTracking
        }

        /// <summary>
        /// The object the progress belongs to; one progress entry is kept per owner.
        /// </summary>
        public object ProgressOwner { get; set; }
        public UpdateAction Action { get; set; }
        /// <summary>
        /// The progress (0-100) of a tracked progress.
        /// </summary>
        public int ProgressPercentage { get; set; }
    }
}

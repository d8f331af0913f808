namespace SYSAFEN.Licensing.Manager.MessengerClasses
{
    /// <summary>
    /// Sent when the application list starts or stops refreshing.
    /// </summary>
    public class IsRefreshingListStateChangedMessage
    {
        public IsRefreshingListStateChangedMessage(bool isRefreshingList)
        {
            this.IsRefreshingList = isRefreshingList;
        }

        public bool IsRefreshingList { get; private set; }
    }
}

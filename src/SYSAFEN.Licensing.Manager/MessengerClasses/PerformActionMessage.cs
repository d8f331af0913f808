namespace SYSAFEN.Licensing.Manager.MessengerClasses
{
    /// <summary>
    /// Asks the receivers to perform an action.
    /// </summary>
    public class PerformActionMessage
    {
        public enum ActionName
        {
            UpdateAppInfoList
        }

        public PerformActionMessage(ActionName action)
        {
            this.Action = action;
        }

        public ActionName Action { get; private set; }
    }
}

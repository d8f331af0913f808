namespace SYSAFEN.Licensing.Manager.MessengerClasses
{
    /// <summary>
    /// Sent when a user has logged in or out.
    /// </summary>
    public class LoginStatusChangedMessage
    {
        public bool IsLoggedIn { get; set; }
        public string LoggedInUserName { get; set; }
    }
}

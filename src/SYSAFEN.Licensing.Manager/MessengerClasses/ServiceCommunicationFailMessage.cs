using System;

namespace SYSAFEN.Licensing.Manager.MessengerClasses
{
    /// <summary>
    /// Sent when the license service could not be reached.
    /// </summary>
    public class ServiceCommunicationFailMessage
    {
        public ServiceCommunicationFailMessage(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}

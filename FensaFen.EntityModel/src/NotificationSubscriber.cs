using System.Security.Principal;

namespace FensaFen.EntityModel
{
    /// <summary>
    /// The Notification Subscriber contains information for each Subscriber.
    /// </summary>
    public class NotificationSubscriber
    {
        /// <summary>
        /// The arguments are stored as given, with no copying or null checks.
        /// </summary>
        internal NotificationSubscriber(IPrincipal principal, object userToken, object[] clientArgs) {
            this.Principal = principal;
            this.UserToken = userToken;
            this.ClientArguments = clientArgs;
        }

        /// <summary>
        /// This is the IPrincipal object derived from the ClientArguments of the Subscriber registration.
        /// </summary>
        public IPrincipal Principal { get; private set; }

        /// <summary>
        /// This is the user token object created by the <see cref="NotificationAuthorizer"/>
        /// in response to the client registration. It is only available for use on the server
        /// and will be null on the client.
        /// </summary>
        public object UserToken { get; private set; }

        /// <summary>
        /// ClientArguments are the objects supplied by the client during registration.
        /// </summary>
        /// <value>The client args.</value>
        public object[] ClientArguments { get; private set; }
    }
}

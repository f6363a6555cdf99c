using System.Collections.Generic;
using FensaFen.Core;

namespace FensaFen.EntityModel
{
    /// <summary>
    /// Collection of <see cref="NotificationSubscriber"/> objects
    /// </summary>
    public class NotificationSubscriberCollection : List<NotificationSubscriber>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationSubscriberCollection"/> class.
        /// </summary>
        public NotificationSubscriberCollection() : base() {}
        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationSubscriberCollection"/> class.
        /// </summary>
        /// <param name="pSubscribers">The p subscribers.</param>
        public NotificationSubscriberCollection(IEnumerable<NotificationSubscriber> pSubscribers) : base(pSubscribers) {}
    }
}

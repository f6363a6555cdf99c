// Stand-in for the customer's NHibernate entity Garvinex.NHEntities.DB.SubscriberCompany; the persistence
// sources only pass lists of it along, so it carries no members.
using System;

namespace Garvinex.NHEntities.DB {
  [Serializable]
  public class SubscriberCompany {
  }
}

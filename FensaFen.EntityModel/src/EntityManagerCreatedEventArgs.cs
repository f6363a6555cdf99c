/*
 * Event data carrying the EntityManager given to the constructor; the read-only property returns
 * that same reference, which no member changes afterward.
 */
using System;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// EventArgs for the EntityManagerCreated event.
  /// </summary>
  public class EntityManagerCreatedEventArgs : EventArgs 
  {
    private EntityManager mEntityManager;
    
    public EntityManagerCreatedEventArgs(EntityManager pEntityManager)
    {
      mEntityManager = pEntityManager;
    }

    public EntityManager EntityManager
    {
      get { return mEntityManager; }
    }
  }
}

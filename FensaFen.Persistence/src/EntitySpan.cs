using System;
using System.Collections.Generic;
using FensaFen.Util;
using log4net;

namespace FensaFen.Persistence
{

  /// <summary>
  /// Represents a span along a series of EntityRelations
  /// </summary>
  [Serializable]
  public class EntitySpan
  {
    private List<EntityRelationLink> mEntityRelationLinks;

		///<summary>
		/// The collection of <see cref="EntityRelationLink"/> instances that define the path for this entity span.
		///</summary>
    public IList<EntityRelationLink> EntityRelationLinks
    {
      // The read-only wrapper stops callers from changing the path.
      get { return mEntityRelationLinks.AsReadOnly(); }
    }

		///<summary>
		/// The entity type of the first node in the span.
		///</summary>
    public Type FromType
    {
      // An empty span has no links, so this and ToType throw on the list indexer.
      get { return mEntityRelationLinks[0].FromType; }
    }

		///<summary>
		/// The entity type of the last node in the span.
		///</summary>
    public Type ToType
    {
      get { return mEntityRelationLinks[mEntityRelationLinks.Count - 1].ToType; }
    }

    /// <summary>
    /// Constructor for an EntitySpan
    /// </summary>
    /// <param name="pFromType">Type for which parents and children will be traversed</param>
    /// <param name="pEntityRelations">One or more EntityRelations in order.</param>
    public EntitySpan(Type pFromType, params EntityRelation[] pEntityRelations)
    {
      mEntityRelationLinks = new List<EntityRelationLink>();
      var currentType = pFromType;
      foreach (var entityRelation in pEntityRelations)
      {
        // A relation whose parent and child types match would fit the current type at both ends,
        // so its direction cannot be inferred; such spans must be built from links instead.
        if (entityRelation.ParentType == entityRelation.ChildType)
        {
          throw new ArgumentException("Ambiguous EntityRelation linkage -  Use EntityRelationLinks to express this span instead of EntityRelations.  Parent:" +
            entityRelation.ParentType.FullName + " Child:" + entityRelation.ChildType.FullName);
        }
        EntityRelationLink entityRelationLink;
        // The end that matches the current type picks the direction, and the current type moves to
        // the other end, so each relation must touch the type reached by the one before it.
        if (currentType == entityRelation.ParentType)
        {
          entityRelationLink = entityRelation.ToChild;
          currentType = entityRelation.ChildType;
        }
        else if (currentType == entityRelation.ChildType)
        {
          entityRelationLink = entityRelation.ToParent;
          currentType = entityRelation.ParentType;
        }
        else
        {
          throw new ArgumentException("EntityRelations do not connect.  Parent:" +
            entityRelation.ParentType.FullName + " Child:" + entityRelation.ChildType.FullName);
        }
        mEntityRelationLinks.Add(entityRelationLink);
      }
    }

		/// <summary>
		/// Constructor for an EntitySpan
		/// </summary>
		/// <param name="pEntityRelationLinks">EntityRelationLink instances that define the span to add.</param>
		/// <exception cref="T:System.ArgumentException">Thrown when the <paramref name="pEntityRelationLinks"/> parameter does not connect.</exception>
		public EntitySpan(params EntityRelationLink[] pEntityRelationLinks)
    {
      mEntityRelationLinks = new List<EntityRelationLink>();
      foreach (var entityRelationLink in pEntityRelationLinks)
      {
        // ToType is read only once a link exists, so indexing is safe here; if the previous link's
        // ToType is null, the connection check is skipped.
        if (mEntityRelationLinks.Count > 0 && ToType != null && ToType != entityRelationLink.FromType)
        {
          throw new ArgumentException("EntityRelationLinks do not connect");
        }
        mEntityRelationLinks.Add(entityRelationLink);
      }
    }

		/// <summary>
		/// Determines whether the specified Object is equal to the current EntitySpan.
		/// </summary>
		/// <param name="pObject">The Object to compare with the current EntitySpan.</param>
		/// <returns>true if the specified Object is equal to the current EntitySpan; otherwise false.</returns>
    public override bool Equals(object pObject)
    {
      var entitySpan = pObject as EntitySpan;
      if (entitySpan == null) return false;

      return CollectionFns.Equals(mEntityRelationLinks, entitySpan.mEntityRelationLinks);
    }

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode()
    {
      // Hashes the same list that Equals compares, so equal spans give equal hash codes.
      return CollectionFns.GetHashCode(mEntityRelationLinks);
    }

    private static ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
  }
}

namespace FensaFen.Persistence {
  using System;

  /// <summary>
  /// Container for 1-to-many relational queries
  /// </summary>
  [Serializable()]
  public class RelationQuery {

    /// <summary>
    /// Together with the link below, this forms the identity used by Equals and GetHashCode.
    /// </summary>
    PrimaryKey mPrimaryKey;
    EntityRelationLink mLink;

    /// <summary>
    /// PrimaryKey of child (1-to-many) query request
    /// </summary>
    public PrimaryKey PrimaryKey {
      get { return mPrimaryKey; }
    }

    /// <summary>
    /// Link of child (1-to-many) query request
    /// </summary>
    public EntityRelationLink EntityRelationLink {
      get { return mLink; }
    }

    /// <summary>
    /// Construct a RelationQuery instance.
    /// </summary>
    /// <param name="pPrimaryKey">PrimaryKey for child query</param>
    /// <param name="pLink">EntityRelationLink for child query</param>
    public RelationQuery(PrimaryKey pPrimaryKey, EntityRelationLink pLink) {
      mPrimaryKey = pPrimaryKey;
      mLink = pLink;
    }

    /// <summary>
    /// Determines if this <see cref="RelationQuery"/> is the same as the specified object.
    /// </summary>
    /// <param name="pObject">
    /// The object to compare.
    /// </param>
    /// <returns>
    /// <c>true</c> if this object is the same as the specified object; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object pObject) {
      var query = pObject as RelationQuery;
      if (query == null) return false;

      // Both parts must match; a null key or null link on this instance throws instead of
      // returning false.
      if (mPrimaryKey.Equals(query.PrimaryKey)) {
        return mLink.Equals(query.EntityRelationLink);
      } else {
        return false;
      }
    }

    /// <summary>
    /// Returns the hashcode for this <see cref="RelationQuery"/>
    /// </summary>
    public override int GetHashCode() {
      // XOR combines both parts, so the hash stays consistent with Equals, which compares the same
      // two fields.
      return mPrimaryKey.GetHashCode() ^ mLink.GetHashCode();
    }

    /// <summary>
    /// Returns a string that represents this <see cref="RelationQuery"/>
    /// </summary>
    public override string ToString() {
      // Formats the query as the key text, then a colon, then the link text, for example "K1:
      // Orders".
      return mPrimaryKey.ToString() + ": " + mLink.ToString();
    }
  }
}

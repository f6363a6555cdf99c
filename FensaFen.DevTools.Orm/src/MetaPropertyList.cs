namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// List of MetaProperty objects.
  ///</summary>
  public class MetaPropertyList : MetaBaseList<MetaProperty> {
    public MetaPropertyList()
      : base() {
    }

    ///<summary>
    /// Does the MetaPropertyList contain the specified key?
    ///</summary>
    ///<param name="pPropertyName">Name of the property to look for.</param>
    ///<returns>True if a property with that name is found; otherwise false.</returns>
    public bool Contains(string pPropertyName) {
      // The match is ordinal and case-sensitive, and a property with a null Name throws.
      foreach (MetaProperty metaProperty in this) {
        if (metaProperty.Name.Equals(pPropertyName)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns the property with the specified name, or null.
    /// </summary>
    public MetaProperty GetByPropertyName(string pPropertyName) {
      foreach (MetaProperty metaProperty in this) {
        if (metaProperty.Name.Equals(pPropertyName)) {
          return metaProperty;
        }
      }
      return null;
    }

    /// <summary>
    /// The comparison uses string ==, so a null argument matches a property whose RdbColumnName is
    /// null.
    /// </summary>
    public MetaProperty GetByRdbColumnName(string pRdbColumnName) {
      foreach (MetaProperty metaProperty in this) {
        if (metaProperty.RdbColumnName == pRdbColumnName) {
          return metaProperty;
        }
      }
      return null;
    }
  }
}

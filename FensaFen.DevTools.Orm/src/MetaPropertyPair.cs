/*
 * Keeps a relation's column pair as two property ids and looks up the actual MetaProperty objects
 * through the model root each time they are read. The name and column attributes are derived from
 * those lookups when written and discarded when read, so the ids alone decide which properties a
 * pair joins, how pairs compare and how they hash.
 */
using System.Xml.Serialization;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// One column pair of a relation: a property of the parent class that equals a property of the
  /// child class. Pairs are equal when they join the same two properties.
  /// </summary>
  public class MetaPropertyPair : MetaBase {
    /// <summary>
    /// Ids rather than object references are stored, so the names that are written always come from
    /// the properties as they currently stand.
    /// </summary>
    private int mParentPropertyId;
    private int mChildPropertyId;

    public MetaPropertyPair() {
    }

    public MetaPropertyPair(MetaProperty pParentProperty, MetaProperty pChildProperty) {
      mParentPropertyId = pParentProperty.PropertyId;
      mChildPropertyId = pChildProperty.PropertyId;
    }

    [XmlAttribute(AttributeName = "parentPropertyId")]
    public int ParentPropertyId {
      get { return mParentPropertyId; }
      set { mParentPropertyId = value; }
    }

    [XmlAttribute(AttributeName = "childPropertyId")]
    public int ChildPropertyId {
      get { return mChildPropertyId; }
      set { mChildPropertyId = value; }
    }

    [XmlIgnore]
    public MetaProperty ParentProperty {
      // Null while the pair hangs under no root, and the derived names then fall back to empty
      // strings.
      get { return Root == null ? null : Root.GetMetaPropertyById(mParentPropertyId); }
    }

    [XmlIgnore]
    public MetaProperty ChildProperty {
      get { return Root == null ? null : Root.GetMetaPropertyById(mChildPropertyId); }
    }

    /// <summary>Property names, written for the templates; read back they are ignored (the ids count).</summary>
    [XmlAttribute(AttributeName = "parentPropertyName")]
    public string ParentPropertyName {
      get { MetaProperty p = ParentProperty; return p == null ? string.Empty : p.Name; }
      // The empty setter lets the XML serializer treat the attribute as read/write; any value read
      // back is dropped.
      set { }
    }

    [XmlAttribute(AttributeName = "childPropertyName")]
    public string ChildPropertyName {
      get { MetaProperty p = ChildProperty; return p == null ? string.Empty : p.Name; }
      set { }
    }

    [XmlAttribute(AttributeName = "parentColumnName")]
    public string ParentColumnName {
      get { MetaProperty p = ParentProperty; return p == null ? string.Empty : p.RdbColumnName; }
      set { }
    }

    [XmlAttribute(AttributeName = "childColumnName")]
    public string ChildColumnName {
      get { MetaProperty p = ChildProperty; return p == null ? string.Empty : p.RdbColumnName; }
      set { }
    }

    public override bool Equals(object pObj) {
      MetaPropertyPair lPair = pObj as MetaPropertyPair;
      return lPair != null && lPair.mParentPropertyId == mParentPropertyId && lPair.mChildPropertyId == mChildPropertyId;
    }

    public override int GetHashCode() {
      // Both ids feed the hash, as in Equals; parent 3 and child 5 give 3 ^ (5 << 16) = 327683.
      return mParentPropertyId ^ (mChildPropertyId << 16);
    }
  }
}

using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;

using FensaFen.Util;
using FensaFen.DevTools.DTE;
using FensaFen.DevTools.DTE.DteCodeModel;
using FensaFen.DevTools.Framework;


namespace FensaFen.DevTools.Orm {
	public class MetaRelation : MetaBase {

    private int mRelationId;
    private int mBaseRelationId;
    private bool mAutoUpdateName;
    private int mParentClassId;
    private int mChildClassId;
    private RelationCardinality mCardinality;
    private bool mConstraintEnforced;
    private MetaPropertyPairList mMetaPropertyPairs;

    private bool mCascadeModified;


    /// <summary>
    /// Returns a new MetaRelation.
    /// </summary>
    public MetaRelation() {
      // -1 marks a relation that has not yet been given an id through Register.
      mRelationId = -1;
      mAutoUpdateName = true;
    }

    /// <summary>
    /// Returns a new MetaRelation.
    /// </summary>
    public MetaRelation(MetaRelation pBaseRelation, MetaEntity pConcreteParentEntity,
      MetaEntity pConcreteChildEntity) {
      mRelationId = -1;
      mAutoUpdateName = true;
      mParentClassId = pConcreteParentEntity.ClassId;
      mChildClassId = pConcreteChildEntity.ClassId;
      // Copies the base relation's current RelationId, so the base should already be registered
      // when this runs.
      mBaseRelationId = pBaseRelation.RelationId;
    }

    public override void Register(OrmRoot pRoot) {
      base.Register(pRoot);
      // RegisterId's result is stored, which replaces the id passed in.
      RelationId = pRoot.RegisterId(RelationId, this);
    }

    public override void Fixup() {
      base.Fixup ();
      
      // For an inherited relation, ColumnPairs returns the base relation's list, so this points
      // the base's list at this relation.
      ColumnPairs.Parent = this;
    }

    public void CommitTrxModifications() {
      // Entity marking that was deferred during a relations transaction happens here, once per
      // commit. The flag is cleared either way, so a second commit does nothing.
      if (mCascadeModified) {
        MarkParentsModified();
      }
      mCascadeModified = false;
    }

    #region Properties

    #region Attribute Properties

    /// <summary>
    /// Gets/sets RelationId. A unique, sequential identifier assigned to a MetaRelation when it is added to an existing OrmModel.
    /// </summary>
    [XmlAttribute(AttributeName = "relationId")]
    public int RelationId {
      get { return this.mRelationId; }
      set { this.mRelationId = value; }
    }

    /// <summary>
    /// Gets/sets BaseRelationId. <c>RelationId</c> of a base class, some subset of whose attributes are inherited by this MetaRelation.  For
    /// all subclasses, whose <c>IsInherited</c> property is true, the BaseRelationName, Cardinality and ConstraintEnforced properties
    /// are all read directly from the inherited base class, whose name is defined via the <c>BaseRelation.Name</c> property.
    /// </summary>
    [XmlAttribute(AttributeName = "baseRelationId")]
    public int BaseRelationId {
      get { return this.mBaseRelationId; }
      set { this.mBaseRelationId = value; }
    }

    /// <summary>
    /// Gets/sets Name. Name is the unique identifier of this MetaRelation, using standard code conventions.  When AutoUpdateName is true,
    /// Name defaults to <c>MetaRelation</c> names in the following format, ParentClassName_ChildClassName.
    /// </summary>
    [XmlAttribute(AttributeName = "name")]
    public string Name {
      get {
        // Reading Name with AutoUpdateName on writes the derived name back through the setter, so
        // a read can mark this relation and its linked entities modified once a class name has
        // changed. For example, classes Customer and Order give the candidate "Customer_Order",
        // which is passed through GetUniqueName.
        if (mAutoUpdateName) {
          this.Name = GetUniqueName(ParentClassName + "_" + ChildClassName);
        }
        return this.UniqueName;
      }
      set {
        if (UniqueName == value) return;

        // With no Root, or while modifications are suppressed, a name is accepted only if none is
        // set yet, and nothing is marked modified. This keeps a stored name from being replaced as
        // values are set again.
        if ((Root == null) || Root.ModificationSuppressed) {
          if (string.IsNullOrEmpty(this.UniqueName)) this.UniqueName = value;
          return;
        }

        if (string.IsNullOrEmpty(value)) {
          this.UniqueName = this.GetUniqueName("Unnamed");
        } else {
          this.UniqueName = this.GetUniqueName(value);
        }

        this.MarkModified();

        // Abstract relations do not touch the linked entities. Inside a relations transaction the
        // cascade is only flagged and runs later in CommitTrxModifications.
        if (Root != null && !IsAbstract) {
          if (!Root.IsInRelationsTrx) {
            MarkParentsModified();
          } else {
            mCascadeModified = true;
          }
        }   
      }
    }

    /// <summary>
    /// Gets/sets AutoUpdateName. For the logical default, AutoUpdateName is true, MetaRelation.Name always returns 
    /// the default name in the format ParentClassName_ChildClassName.  When AutoUpdateName is false, MetaRelation.Name will
    /// always return the user assigned MetaRelation.Name, which could be the default format, but no longer  
    /// stays synchronized with the ParentClassName and ChildClassName properties.
    /// </summary>
    [XmlAttribute(AttributeName = "autoUpdateName")]
    public bool AutoUpdateName {
      get { return this.mAutoUpdateName; }
      set {
        if (mAutoUpdateName == value) return;
        this.mAutoUpdateName = value;
        if (value) {
          this.UniqueName = this.GetUniqueName(ParentClassName + "_" + ChildClassName);
        }
        this.MarkModified();

        if ((Root != null) && !IsAbstract) {
          if (!Root.IsInRelationsTrx) {
            MarkParentsModified();
          } else {
            mCascadeModified = true;
          }
        }   
  
      }
    }

    /// <summary>
    /// Gets/sets ParentClassId. This is the identity for <c>ParentEntity</c>. Setting relationships can only use the entity ID not the 
    /// entity itself because entities might reference relationships, so no entity, only the ID can be stored.
    /// </summary>
    [XmlAttribute(AttributeName = "parentClassId")]
    public int ParentClassId {
      get { return this.mParentClassId; }
      set { this.mParentClassId = value; }
    }

    /// <summary>
    /// Gets/sets ChildClassId. This is the identity for <c>ChildEntity</c>. Setting relationships can only use the entity ID not the 
    /// entity itself because entities might reference relationships, so no entity, only the ID can be stored.
    /// </summary>
    [XmlAttribute(AttributeName = "childClassId")]
    public int ChildClassId {
      get { return this.mChildClassId; }
      set { this.mChildClassId = value; }
    }

    /// <summary>
    /// Gets/sets ParentClassName. <c>ParentClassName</c> is set as a side-effect of setting <c>ParentClassId</c>, and thus it is read-only.
    /// </summary>
    [XmlAttribute(AttributeName = "parentClassName")]
    public string ParentClassName {
			get {
			  MetaEntity lMetaEntity = ParentEntity;
        if (lMetaEntity == null) {
          return string.Empty;
        } else {
          return lMetaEntity.ClassName;
        }
      }
      // XmlSerializer writes only public properties that have both accessors, so this empty setter
      // keeps the name in the XML. Any value read back is dropped, and the name always comes from
      // the parent entity.
      set { }
    }

    /// <summary>
    /// Gets/sets IsAbstract. IsAbstract indicates whether the current MetaRelation is abstract, that is it has no 
    /// concrete implementations, either because the parent or child of the MetaRelation or both are abstract.
    /// </summary>
    [XmlAttribute(AttributeName = "isAbstract")]
    public bool IsAbstract {
      get { 
        MetaEntity lMetaEntity = ParentEntity;
        if ((lMetaEntity == null) || lMetaEntity.IsAbstract) return true;
        lMetaEntity = ChildEntity;
        if ((lMetaEntity == null) || lMetaEntity.IsAbstract) return true;
        return false;
      }
      // The empty setter serves XmlSerializer in the same way. The value is always recomputed from
      // the two entities.
      set { }
    }

    /// <summary>
    /// Gets/sets ChildClassName. Analogous to ParentClassName.
    /// </summary>
    [XmlAttribute(AttributeName = "childClassName")]
    public string ChildClassName {
			get {
        MetaEntity lMetaEntity = ChildEntity;
        if (lMetaEntity == null) {
          return string.Empty;
        } else {
          return lMetaEntity.ClassName;
        }
      }
      set {}
    }

    /// <summary>
    /// Gets/sets Cardinality. This applies to the current relationship.
    /// </summary>
    [XmlAttribute(AttributeName = "cardinality")]
    public RelationCardinality Cardinality {
      get {
        if (IsInherited) {
          return BaseRelation.Cardinality;
        } else {
          return mCardinality;
        }
      }
      set {
        if (mCardinality == value) return;
        mCardinality = value;
        MarkModified();

        // Unlike Name and AutoUpdateName, this cascades even when the relation is abstract. On an
        // inherited relation the stored value is ignored by the getter.
        if (Root != null) {
          if (!Root.IsInRelationsTrx) {
            MarkParentsModified();
          } else {
            mCascadeModified = true;
          }
        }   
      }
    }


    /// <summary>
    /// Gets/sets ConstraintEnforced. 
    /// </summary>
    [XmlAttribute(AttributeName = "createConstraint")]
    public bool ConstraintEnforced {
      get {
        if (IsInherited) {
          return BaseRelation.ConstraintEnforced;
        } else {
          return mConstraintEnforced;
        }
      }
      set {
        if (mConstraintEnforced != value) {
          mConstraintEnforced = value;
          MarkModified();
        }
      }
    }
    #endregion

    #region Element Properties

    /// <summary>
    /// Gets/sets ColumnPairs. ColumnPairs is a collection of <c>MetaPropertyPair</c> instances of the form
    /// &lt;<c>ParentName</c>,<c>ChildName</c>&gt;. They define the properties of the parent entity to compare with 
    /// by equality to the properties of the child entity to form the basis for an implicit query to obtain all 
    /// entities related to a given relationship.  The reverse of this pair represents the walk backwards from
    /// a child to its parent.
    /// </summary>
    [XmlElement(ElementName = "rdbColumnPair")]
    public MetaPropertyPairList ColumnPairs {
      get {
        // Inherited relations share the base relation's list rather than a copy. If the base
        // cannot be resolved, this relation's own list is used.
        if (IsInherited && BaseRelation != null) {
          return BaseRelation.ColumnPairs;
        } else {
          if (mMetaPropertyPairs == null) {
            mMetaPropertyPairs = new MetaPropertyPairList();
            mMetaPropertyPairs.Parent = this;
          }
          return mMetaPropertyPairs;
        }
      }
      // A null value fails at the Parent assignment, so pass an empty list instead.
      set {
        mMetaPropertyPairs = value;
        mMetaPropertyPairs.Parent = this;
      }
    }
    
    #endregion 

    #region Helper Properties

    /// <summary>
    /// Gets the base relationship if this MetaRelation IsInherited.
    /// </summary>
    [XmlIgnore]
    public MetaRelation BaseRelation {
      get { 
        if (Root == null) return null;
        return Root.GetMetaRelationById(BaseRelationId);
      }
    }

    /// <summary>
    /// Gets the name of the base relation, or empty string if <c>BaseRelation</c> is null.
    /// </summary>
    [XmlIgnore]
    public string BaseRelationName {
      get {
        if (BaseRelation != null) {
          return BaseRelation.Name;
        } else {
          return string.Empty;
        }
      }
    }

    /// <summary>
    /// True if this MetaRelation is inherited from a <c>BaseRelation</c>.
    /// </summary>
    [XmlIgnore]
    public bool IsInherited {
      get {
        // A BaseRelationId of 0 means the relation is not inherited. Any other value is looked up
        // through Root.
        return BaseRelationId != 0;
      }
    }

    /// <summary>
    /// Returns the list of parent properties.
    /// </summary>
    [XmlIgnore]
    public IList<MetaProperty> ParentProperties {
      get {
        List<MetaProperty> lParentProperties = new List<MetaProperty>();
        foreach (MetaPropertyPair lColumnPair in ColumnPairs) {
          if (lColumnPair.ParentProperty != null) {
            lParentProperties.Add(lColumnPair.ParentProperty);
          }
        }
        return lParentProperties;
      }
    }

    /// <summary>
    /// Returns the list of child properties.
    /// </summary>
    [XmlIgnore]
    public IList<MetaProperty> ChildProperties {
      get {
        List<MetaProperty> lChildProperties = new List<MetaProperty>();
        foreach (MetaPropertyPair lColumnPair in ColumnPairs) {
          if (lColumnPair.ChildProperty != null) {
            lChildProperties.Add(lColumnPair.ChildProperty);
          }
        }
        return lChildProperties;
      }
    }

    /// <summary>
    /// Gets description of the MetaPropertyPairs.
    /// </summary>
    [XmlIgnore]
    public string Description {
      get {
        MetaPropertyPairList lMetaPropertyPairs = ColumnPairs;
        if (lMetaPropertyPairs == null) return string.Empty;

        // The pairs are joined as parent=child with "; " between them. For example, (Id, OrderId)
        // and (Code, OrderCode) give "Id=OrderId; Code=OrderCode".
        StringBuilder lBuilder = new StringBuilder();
        foreach (MetaPropertyPair lMetaPropertyPair in lMetaPropertyPairs) {
          if (lBuilder.Length > 0) {
            lBuilder.Append("; ");
          }
          lBuilder.Append(lMetaPropertyPair.ParentPropertyName);
          lBuilder.Append(@"=");
          lBuilder.Append(lMetaPropertyPair.ChildPropertyName);
        }
        return lBuilder.ToString();
      }
    }
    #endregion

    #endregion

    /// <summary>
    /// Gets the child MetaEntity.
    /// </summary>
    [XmlIgnore]
    public MetaEntity ChildEntity {
      // Requires Root to be set. Unlike BaseRelation, there is no null check here.
      get { return Root.GetMetaEntityById(ChildClassId); }
    }

    /// <summary>
    /// Gets the parent MetaEntity.
    /// </summary>
    [XmlIgnore]
    public MetaEntity ParentEntity {
      get { return Root.GetMetaEntityById(ParentClassId); }
    }

    /// <summary>
    /// Utility method to set both <c>MetaPropertyPair</c>'s parent and child properties at once.  Only as many
    /// pairs as the shorter list holds are formed, and pairs with a null element are skipped.
    /// </summary>
    /// <param name="pParentProperties">List of <c>MetaProperties</c> for the parent of the current Relationship</param>
    /// <param name="pChildProperties">List of <c>MetaProperties</c> for the child of the current Relationship</param>
    public void SetProperties(IList<MetaProperty> pParentProperties, IList<MetaProperty> pChildProperties) {
      // The existing pairs are dropped before the new ones are added. On an inherited relation
      // this clears the base's shared list.
      ColumnPairs.Clear();

      // Only the common length is used and positions with a null on either side are skipped. For
      // example, 3 parent and 2 child properties give 2 pairs, and a null at index 1 then leaves 1
      // pair.
      for (int i = 0, n = Math.Min(pParentProperties.Count, pChildProperties.Count); i < n; i++) {
        MetaProperty lParentProperty = pParentProperties[i];
        MetaProperty lChildProperty = pChildProperties[i];
        if ((lParentProperty != null) && (lChildProperty != null)) {
          // Both properties of a kept pair are flagged as included.
          lParentProperty.IsIncluded = true;
          lChildProperty.IsIncluded = true;
          ColumnPairs.Add(new MetaPropertyPair(lParentProperty, lChildProperty));
        }
      }
      MarkModified();
    }

    /// <summary>
    /// Due to the complexities inherent in the <c>BaseRelation</c> logic, this standard override for <c>Equals</c> is required to
    /// ensure that comparisions to inherited relations return proper values.
    /// </summary>
    /// <param name="pObject">Object to test to equality against, internally cast as a MetaRelation.</param>
    /// <returns>True if the <c>RelationId</c>, <c>AutoUpdateName</c>, <c>Cardinality</c>, <c>ParentClassId</c>,
    /// <c>ChildClassId</c>, <c>ConstraintEnforced</c> and <c>ColumnPairs</c> all match.</returns>
    public override bool Equals(object pObject) {
      MetaRelation lMetaRelation = pObject as MetaRelation;
      if (lMetaRelation == null) {
        return false;
      }

      // The branch depends on the argument's BaseRelationId. Inherited relations match on the base
      // id and both class ids only; name, cardinality and pairs are ignored.
      if (lMetaRelation.BaseRelationId == 0) {
        return (lMetaRelation.mRelationId == mRelationId) &&
          (lMetaRelation.mAutoUpdateName == mAutoUpdateName) &&
          (lMetaRelation.mCardinality == mCardinality) &&
          (lMetaRelation.mParentClassId == mParentClassId) &&
          (lMetaRelation.mChildClassId == mChildClassId) &&
          (lMetaRelation.mConstraintEnforced == mConstraintEnforced) &&
          (CollectionFns.Equals(
            lMetaRelation.mMetaPropertyPairs, mMetaPropertyPairs));
      } else {
        return (lMetaRelation.BaseRelationId == BaseRelationId) &&
          (lMetaRelation.mParentClassId == mParentClassId) &&
          (lMetaRelation.mChildClassId == mChildClassId);
      }
    }

    /// <summary>
    /// Returns true if this MetaRelation is valid, i.e. its <c>ParentProperties</c> and <c>ChildProperties</c> both 
    /// have the same nonzero length and neither has any null elements in their respective lists.
    /// </summary>
    /// <returns>True if this MetaRelation mRelationship passes the test described above.</returns>
    public bool IsValid() {
      if (ParentProperties.Count != ChildProperties.Count) {
        return false;
      }
      // A relation with no usable pairs is not valid, even though both counts are equal.
      if (ParentProperties.Count == 0) {
        return false;
      }

      foreach (MetaProperty lMetaParentProperty in ParentProperties) {
        if (lMetaParentProperty == null) {
          return false;
        }
      }

      foreach (MetaProperty lMetaChildProperty in ChildProperties) {
        if (lMetaChildProperty == null) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Returns true, if the specified relation is similar to this one.
    /// </summary>
    public bool IsSimilarTo(MetaRelation pMetaRelation) {
      // A relation with the same id is the same relation, so it is never reported as similar to
      // itself.
      if (RelationId == pMetaRelation.RelationId) return false;

      if (IsInherited) {
        return (pMetaRelation.ParentClassId == this.ParentClassId) &&
          (pMetaRelation.ChildClassId == this.ChildClassId) &&
          (pMetaRelation.BaseRelationId == this.BaseRelationId);
      } else {
        return (pMetaRelation.ParentClassId == this.ParentClassId) &&
          (pMetaRelation.ChildClassId == this.ChildClassId) && 
          ((this.ColumnPairs.Count == 0) ||
            (CollectionFns.Equals(pMetaRelation.mMetaPropertyPairs, mMetaPropertyPairs)));
      }
    }

    /// <summary>
    /// Search the collection of property pairs to see if the given property is used here.
    /// </summary>
    /// <param name="pMetaProperty">The property to test</param>
    /// <returns>True, if the property is in the collection of property pairs.</returns>
    public bool InvolvesProperty(MetaProperty pMetaProperty) {
      foreach (MetaPropertyPair lProperyPair in ColumnPairs) {
        if (lProperyPair.ChildPropertyId == pMetaProperty.PropertyId ||
          lProperyPair.ParentPropertyId == pMetaProperty.PropertyId) return true;
      }
      return false;
    }

    public override int GetHashCode() {
      // Cardinality and ConstraintEnforced are read through their properties, so for inherited
      // relations the base's values go into the hash.
      return mRelationId ^ AutoUpdateName.GetHashCode() ^ Cardinality.GetHashCode() ^
        mParentClassId ^ mChildClassId ^ ConstraintEnforced.GetHashCode() ^
        CollectionFns.GetHashCode(ColumnPairs);
    }

    // Section: Helper Methods

    private void MarkParentsModified() {
      // An id of 0 or less means no class has been assigned, so that side is skipped.
      if (mParentClassId > 0) {
        MarkEntityModified(ParentEntity);
      }
      if (mChildClassId > 0) {
        MarkEntityModified(ChildEntity);
      }
    }

    private void MarkEntityModified(MetaEntity pEntity) {
      // An abstract entity itself is not marked. Each of its concrete implementations is marked
      // instead.
      if (pEntity.IsAbstract) {
        foreach (MetaEntity lMetaEntity in pEntity.GetConcreteImplementations()) {
          lMetaEntity.MarkModified();
        }
      } else {
        pEntity.MarkModified();
      }
    }
  }
}

using System.Xml.Serialization;
using FensaFen.Util;
using FensaFen.DevTools.Orm.WebServiceImplementation;
using FensaFen.Persistence.WS.Configuration;
using FensaFen.DevTools.Orm.CustomDal;
using FensaFen.DevTools.Orm.CustomDal.Sql;

namespace FensaFen.DevTools.Orm
{
    /// <summary>
    /// Represents a relation property on an entity.
    /// </summary>
    public class MetaRelationProperty : MetaBase
    {
        #region Private Fields

        /// <summary>
        /// Name derived from the relation: the parent class for the child side, the child class for
        /// one-to-one, otherwise the child's plural class name. It is refreshed by UpdateInternals
        /// and UpdateName and passed through GetUniqueName.
        /// </summary>
        private string mDefaultName = string.Empty;

        private bool mAutoUpdateName;
        private int mRelationId;
        private string mDisplayName = string.Empty;
        private bool mReadonly;
        private bool mIncludeInGeneratedCode;
        private AccessType mAccessType;
        private bool mForcedReadonly;
        private string mDataTypeName = string.Empty;
        private string mMethodName = string.Empty;
        private bool mIsSelfReferentialChild;
        private WebServiceVisibility mWebEnabled;
        private bool mEnableDefaultVerification;
        private SetterGenerationOption mSetterGenerationOption = SetterGenerationOption.Default;
        private bool mGenerateBeforeSet;
        private bool mGenerateAfterSet;

        #endregion

        #region Ctor

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        public MetaRelationProperty()
        {
            // New relation properties start public and follow the derived name until the name is
            // set by hand.
            mAccessType = AccessType.Public;
            mAutoUpdateName = true;
        }

        #endregion

        #region MetaBase

        /// <summary>
        /// Updates all internals. Called by <see cref="MetaEntity"/> after all
        /// metadata has been initally constructed, either loaded from database or
        /// xml file.
        /// </summary>
        public override void Fixup()
        {
            // Runs after the whole model is built, because the relation, parent entity and class
            // names all come from Root and are not resolvable while loading.
            UpdateInternals();
        }

        #endregion

        #region Public Properties

        #region Name

        /// <summary>
        /// Gets or sets the name of the property.
        /// </summary>
        [XmlAttribute(AttributeName = "name")]
        public string Name
        {
            get
            {
                // A blank unique name means UpdateInternals has not yet run successfully, so it is
                // run lazily here. It still leaves the name blank when Root, the entity or the
                // relation cannot be resolved.
                if (UniqueName.Length == 0)
                {
                    UpdateInternals();
                }
                // While auto-update is on, every read recomputes the name, so a renamed class or a
                // changed cardinality shows up without an explicit refresh.
                if (mAutoUpdateName) UpdateName();
                return UniqueName;
            }
            set
            {
                // An explicit rename turns off auto-naming, except while modification is
                // suppressed (for example during loading). There the stored autoUpdateName
                // attribute must be kept as it was.
                if (Root != null && !Root.ModificationSuppressed)
                {
                    AutoUpdateName = false;
                }
                // The given value goes through GetUniqueName, so the stored name may differ from
                // the one assigned when it clashes with an existing name.
                mUniqueName = GetUniqueName(value);
                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets whether or not this property should automatically update
        /// its name based on whether or not it has a child relationship.
        /// </summary>
        [XmlAttribute(AttributeName = "autoUpdateName")]
        public bool AutoUpdateName
        {
            get { return mAutoUpdateName; }
            set
            {
                // Bails out on no change so that an unchanged value neither renames nor marks the
                // model modified.
                if (mAutoUpdateName == value)
                {
                    return;
                }

                mAutoUpdateName = value;

                // Update the internal fields so we always have the 
                // current name set.
                UpdateName();

                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets the relation identifier used to create
        /// this property.
        /// </summary>
        [XmlAttribute(AttributeName = "relationId")]
        public int RelationId
        {
            get { return mRelationId; }
            set
            {
                // An unchanged id must not mark the model modified; a changed id points this
                // property at a different relation looked up from Root.
                if (mRelationId == value)
                {
                    return;
                }

                mRelationId = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets the name of the parent class that acts as the parent side of this relation.
        /// </summary>
        [XmlIgnore]
        public string ParentClassName
        {
            get
            {
                MetaEntity parent = ParentEntity;
                if (parent == null)
                {
                    return string.Empty;
                }
                return parent.ClassName;
            }
        }

        /// <summary>
        /// Gets the name of the child class that acts as the child side of 
        /// this relation.
        /// </summary>
        [XmlIgnore]
        public string ChildClassName
        {
            get
            {
                MetaEntity child = ChildEntity;
                if (child == null)
                {
                    return string.Empty;
                }
                return child.ClassName;
            }
        }

        /// <summary>
        /// Gets the meta-data that describes the relation that this property
        /// was created off of.
        /// </summary>
        [XmlIgnore]
        public MetaRelation MetaRelation
        {
            // Resolved on every access by id, with no caching. Root must be set, or this throws;
            // callers check Root first.
            get { return Root.GetMetaRelationById(RelationId); }
        }

        /// <summary>
        /// Gets the child entity of this relation.
        /// </summary>
        [XmlIgnore]
        public MetaEntity ChildEntity
        {
            get
            {
                MetaRelation mr = MetaRelation;
                if (mr != null)
                {
                    return mr.ChildEntity;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the parent entity that holds this relation.
        /// </summary>
        [XmlIgnore]
        public MetaEntity ParentEntity
        {
            get
            {
                MetaRelation mr = MetaRelation;
                if (mr != null)
                {
                    return mr.ParentEntity;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the underlying relation's name property.
        /// This is needed for serialization purposes only.
        /// </summary>
        [XmlAttribute(AttributeName = "relationName")]
        public string RelationName
        {
            get
            {
                MetaRelation mr = MetaRelation;
                if (mr == null)
                {
                    return string.Empty;
                }
                return mr.Name;
            }
            // We're going to not allow to set this via a property because it will
            // never change
            set { }
        }

        /// <summary>
        /// Gets or sets whether or not this property is included in generated
        /// code.
        /// </summary>
        [XmlAttribute(AttributeName = "includeInGeneratedCode")]
        public bool IncludeInGeneratedCode
        {
            get { return mIncludeInGeneratedCode; }
            set
            {
                if (mIncludeInGeneratedCode == value) return;

                mIncludeInGeneratedCode = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets whether or not the property is public, protected, 
        /// protected internal (protected AND internal), internal 
        /// (protected OR internal), or private.
        /// </summary>
        [XmlAttribute(AttributeName = "access")]
        public AccessType AccessType
        {
            get { return mAccessType; }
            set
            {
                if (mAccessType == value) return;

                mAccessType = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets whether or not the property is point to the same
        /// type of entity we are in.
        /// </summary>
        [XmlAttribute(AttributeName = "isSelfReferentialChild")]
        public bool IsSelfReferentialChild
        {
            get { return mIsSelfReferentialChild; }
            set
            {
                if (mIsSelfReferentialChild == value) return;

                mIsSelfReferentialChild = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets whether or not the relation property is forced as read-only,
        /// and if this is true might cause serialization errors on loading
        /// metadata from a generated configuration file (warning will appear)
        /// when trying to set the readonly setting back to false -- it will
        /// always return true.
        /// </summary>
        [XmlIgnore]
        public bool ForcedReadonly
        {
            get { return mForcedReadonly; }
        }

        /// <summary>
        /// Gets or sets the readonly status of this property. Note
        /// that sometimes the value of readonly will remain true even
        /// after set to false, denoted by a call to <see cref="ForcedReadonly"/>
        /// being true.
        /// </summary>
        [XmlAttribute(AttributeName = "readonly")]
        public bool Readonly
        {
            get { return mReadonly; }
            set
            {
                // The early exit happens before the forced check, so a no-op assignment changes
                // nothing.
                if (mReadonly == value) return;

                // If forced readonly, don't allow it to be set to false
                if (mForcedReadonly)
                {
                    // Setting false on a forced property is swallowed and is not recorded as a
                    // modification.
                    mReadonly = true;
                    return;
                }

                mReadonly = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets the data type that this relation refers to. This does not include
        /// the namespace. Read-only.
        /// </summary>
        [XmlAttribute(AttributeName = "datatype")]
        public string DataTypeName
        {
            get
            {
                // Recomputed on each read, so a serialized value is never trusted. The setter
                // ignores what the XML holds.
                UpdateInternals();
                return mDataTypeName;
            }
            // We don't allow a value to be set, but this property is here
            // so that it will be serialized and loaded.
            set { }
        }

        /// <summary>
        /// Gets the name of the method that is used to retrieve this
        /// property. This is a Read-only property that is needed only for
        /// serialization and loading purposes.
        /// </summary>
        [XmlAttribute(AttributeName = "methodName")]
        public string MethodName
        {
            get
            {
                UpdateInternals();
                return mMethodName;
            }
            // We are not going to support setting methodname, but is here
            // so that it will be loaded and serialized.
            set { }
        }

        /// <summary>
        /// Gets whether or not this property will refer to a single instance or
        /// a list of instances. (read-only)
        /// </summary>
        [XmlAttribute(AttributeName = "isScalar")]
        public bool IsScalar
        {
            get
            {
                // We need this set to something for serialization purposes
                if (MetaRelation == null)
                {
                    return true;
                }

                // If one to one, then we want to return scalar
                if (MetaRelation.Cardinality == RelationCardinality.OneToOne)
                {
                    return true;
                }

                // The child side refers to a single parent
                if (ChildClassName == GetMetaEntity().ClassName && !IsSelfReferentialChild)
                {
                    return true;
                }
                return false;
            }
            // Needed for serialization purposes
            set { }
        }

        /// <summary>
        /// Gets or sets the display name of the property.
        /// </summary>
        [XmlAttribute(AttributeName = "displayName")]
        public string DisplayName
        {
            get
            {
                // An empty or null display name falls back to the unique name. Assigning an empty
                // string therefore makes the getter return the name instead.
                if (mDisplayName == null || mDisplayName.Length == 0)
                {
                    return UniqueName;
                }
                return mDisplayName;
            }
            set
            {
                if (mDisplayName == value) return;

                mDisplayName = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets whether this property is visible to web services.
        /// </summary>
        [XmlAttribute(AttributeName = "webEnabled")]
        public WebServiceVisibility WebEnabled
        {
            get
            {
                // Entity-level disabling overrides the stored visibility without changing it.
                // Re-enabling the entity restores the earlier per-property value.
                if (GetMetaEntity().WebEnabled== WebEnabledOption.No)
                {
                    return WebServiceVisibility.None;
                }
                else
                {
                    return mWebEnabled;
                }
            }
            set
            {
                if (mWebEnabled == value) return;

                mWebEnabled = value;

                // Without a parent (for example during XML loading) the value is only stored. The
                // model is not marked modified and no related entity is touched.
                if (Parent == null) return;

                MarkModified();

                // Making the property visible forces the entity at the other end to be at least
                // exposed as a related object, so the generated web type can reference it. It only
                // upgrades from Disabled and never downgrades.
                if (value == WebServiceVisibility.Visible)
                {
                    MetaEntity parentEntity = GetRelatedEntity();
                    if (parentEntity.WebEnabled == WebEnabledOption.No)
                        parentEntity.WebEnabled = WebEnabledOption.AsRelatedObject;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to call a verifyPropertyName method
        /// and a OnPropertyNameChanged method.
        /// </summary>
        [XmlAttribute(AttributeName = "enableDefaultVerification")]
        public bool EnableDefaultVerification
        {
            get { return mEnableDefaultVerification; }
            set
            {
                // Unlike its siblings, this setter does not call MarkModified.
                if (mEnableDefaultVerification == value) return;

                mEnableDefaultVerification = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to generate anything at all
        /// in the SetPropertyName method. You can decide whether
        /// to generate before logic, after logic or both. This property
        /// is a combination of fields such as
        /// <see cref="GenerateAfterSet"/> and
        /// <see cref="GenerateBeforeSet"/>, but works differently.
        /// Those properties look to the <see cref="MetaRootEntity"/>
        /// for a default cascade setting, where as this one will
        /// always override one set at the <see cref="MetaRootEntity"/>
        /// level.
        /// </summary>
        [XmlAttribute(AttributeName = "setterGenerationOption")]
        public SetterGenerationOption SetterGenerationOption
        {
            get { return mSetterGenerationOption; }
            set
            {
                if (mSetterGenerationOption == value) return;

                mSetterGenerationOption = value;
                
                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets whether to generate the verifications before
        /// setting the value.
        /// </summary>
        [XmlAttribute(AttributeName = "generateBeforeSet")]
        public bool GenerateBeforeSet
        {
            get 
            {
                // The getter overwrites the field from the current options, so any value set or
                // deserialized is discarded on the next read.
                mGenerateBeforeSet = DetermineBeforeOrAfterSet(SetterGenerationOption.BeforeSetValue);
                return mGenerateBeforeSet;
            }
            set
            {
                mGenerateBeforeSet = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to generate the verifications after
        /// setting the value.
        /// </summary>
        [XmlAttribute(AttributeName = "generateAfterSet")]
        public bool GenerateAfterSet
        {
            get 
            {
                mGenerateAfterSet = DetermineBeforeOrAfterSet(SetterGenerationOption.AfterSetValue);
                return mGenerateAfterSet;
            }
            set
            {
                mGenerateAfterSet = value;
            }
        }

        /// <summary>
        /// Default defers to the root's setting; any other value overrides it. Both matches either
        /// side. Example: property Default with root BeforeSetValue gives true for before and false
        /// for after, and both are false when EnableDefaultVerification is off.
        /// </summary>
        private bool DetermineBeforeOrAfterSet(SetterGenerationOption pSetterGenerationOption)
        {
            bool cascadeIsEqual;

            if (SetterGenerationOption == SetterGenerationOption.Default)
            {
                cascadeIsEqual = Root.SetterGenerationOption == SetterGenerationOption.Both || Root.SetterGenerationOption == pSetterGenerationOption;
            }
            else
            {
                cascadeIsEqual = SetterGenerationOption == SetterGenerationOption.Both || SetterGenerationOption == pSetterGenerationOption;
            }

            return EnableDefaultVerification && cascadeIsEqual;
        }

        /// <summary>
        /// Gets or sets whether this property is visible to web services.
        /// </summary>
        [XmlIgnore]
        public bool WebEnabledBool
        {
            get { return WebEnabled == WebServiceVisibility.Visible; }
            set { WebEnabled = value ? WebServiceVisibility.Visible : WebServiceVisibility.None; }
        }

        /// <summary>
        /// Represents the RDB property pair list held on the <see cref="MetaRelation"/>
        /// object. This property is only here to be used for serialization purposes.
        /// </summary>
        [XmlElement(ElementName = "rdbColumnPair")]
        public MetaPropertyPairList ColumnPairs
        {
            get
            {
                // Returns null before the model is attached or when the relation is missing. The
                // XML serializer then writes no rdbColumnPair elements.
                if (Root == null) return null;

                MetaRelation mr = MetaRelation;
                if (mr == null) return null;
                return mr.ColumnPairs;
            }
            set
            {
                // Incoming pairs are ignored; the pairs belong to the MetaRelation.
                return;
            }
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the parent <see cref="MetaEntity"/> that holds this
        /// MetaRelationProperty.
        /// </summary>
        /// <returns>A <see cref="MetaEntity"/>.</returns>
        public MetaEntity GetMetaEntity()
        {
            return (MetaEntity)GetParentOfType(typeof(MetaEntity));
        }

        #endregion

        #region Internal Methods

        private MetaEntity GetRelatedEntity()
        {
            // The related entity is whichever end of the relation is not the one holding this
            // property. For a self-relation both ends are equal and the child is returned.
            if (GetMetaEntity() == ParentEntity)
            {
                return ChildEntity;
            }
            else
            {
                return ParentEntity;
            }
        }

        #region MetaBase

        /// <summary>
        /// Updates internals based on whether or not the property is a child
        /// or parental property.
        /// </summary>
        protected override void OnParentChanged()
        {
            UpdateInternals();
        }

        /// <summary>
        /// Returns true if the name exists in the base check or in the
        /// <see cref="MetaEntity.MetaProperties"/> collection of the parent
        /// <see cref="MetaEntity"/>.
        /// </summary>
        /// <param name="pName">Name.</param>
        /// <returns>True if the name exists in this <see cref="MetaEntity"/>,
        /// false if not.</returns>
        protected override bool NameExists(string pName)
        {
            // Check self
            if (base.NameExists(pName))
            {
                // Uniqueness covers both the base check and the sibling properties on the owning
                // entity, so relation names cannot clash with column properties.
                return true;
            }

            // Check MetaEntity
            MetaEntity meta = (MetaEntity)GetParentOfType(typeof(MetaEntity));
            if (meta == null)
            {
                return false;
            }

            return meta.MetaProperties.NameExists(pName);
        }

        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Each guard leaves the fields as they were when the model is not fully wired, so calling
        /// early is harmless and a later call completes the work.
        /// </summary>
        internal void UpdateInternals()
        {
            if (Root == null) return;

            MetaEntity parentEntity = GetMetaEntity();
            if (parentEntity == null) return;

            MetaRelation meta = Root.GetMetaRelationById(RelationId);
            if (meta == null) return;

            if (ChildClassName.Length == 0) return;
            if (ParentClassName.Length == 0) return;

            // Same three-way split as UpdateName; keep them consistent. Only the one-to-many
            // collection side is forced read-only.
            if (ChildClassName == parentEntity.ClassName && !IsSelfReferentialChild)
            {
                mDataTypeName = ParentClassName;
                mDefaultName = ParentClassName;
                mMethodName = "GetParent";
                mForcedReadonly = false;
            }
            else if (meta.Cardinality == RelationCardinality.OneToOne)
            {
                mDataTypeName = ChildClassName;
                mDefaultName = ChildClassName;
                mMethodName = "GetChild";
                mForcedReadonly = false;
            }
            else
            {
                mDataTypeName = ChildClassName;
                // Relies on ChildEntity being non-null; the earlier ChildClassName check
                // guarantees that.
                mDefaultName = ChildEntity.PluralClassName;
                mMethodName = "GetChildren";
                mForcedReadonly = true;
            }
            // Readonly is only ever raised here and never cleared. A property that stops being
            // forced keeps readonly=true until it is set again.
            mReadonly = mReadonly || mForcedReadonly;

            // Only assigns a name when none exists, so a hand-chosen name survives; UpdateName is
            // the path that overwrites.
            if (UniqueName.Length == 0)
            {
                // Avoids serialization asking this for name each time
                mUniqueName = GetUniqueName(mDefaultName);
            }
        }

        private void UpdateName()
        {
            if (Root == null) return;

            MetaEntity parentEntity = GetMetaEntity();
            if (parentEntity == null) return;

            MetaRelation meta = Root.GetMetaRelationById(RelationId);
            if (meta == null) return;

            if (ChildClassName.Length == 0) return;
            if (ParentClassName.Length == 0) return;

            if (ChildClassName == parentEntity.ClassName && !IsSelfReferentialChild)
            {
                mDefaultName = ParentClassName;
            }
            else if (meta.Cardinality == RelationCardinality.OneToOne)
            {
                mDefaultName = ChildClassName;
            }
            else
            {
                mDefaultName = ChildEntity.PluralClassName;
            }
            // Replaces the current name unconditionally. Callers call this only while auto-update
            // is on or when auto-update is being toggled.
            mUniqueName = GetUniqueName(mDefaultName);
        }

        #endregion
    }
}

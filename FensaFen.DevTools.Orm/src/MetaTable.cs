using System.Xml.Serialization;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm
{
    /// <summary>
    /// This class represents the metadata relating to a specific table,
    /// view, or stored procedure in a database.
    /// </summary>
    public class MetaTable : MetaBase
    {
        #region Private Fields

        private string mOwner = string.Empty;
        private string mSqlTableName = string.Empty;
        private EntitySourceType mSourceType = EntitySourceType.Table;

        private string[] mSqlColumnNames;
        private string mSqlWhereClause = string.Empty;
        private string mSqlConcurrencyColumnName = string.Empty;
        private string mEnumIdColumnName = string.Empty;
        private string mEnumDescriptionColumnName = string.Empty;
        private MetaProperty mEnumIdProperty;

        #endregion

        #region Ctor

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        public MetaTable()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="pMetaTable">The <see cref="MetaTable"/> instance to clone.</param>
        internal MetaTable(MetaTable pMetaTable)
            : this()
        {
            // Copies only the identity of the source object. Columns, where clause, concurrency
            // and enum settings are not copied and fall back to defaults.
            Owner = pMetaTable.Owner;
            SqlTableName = pMetaTable.SqlTableName;
            SourceType = pMetaTable.SourceType;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the owner of the unqualified
        /// SQL table name..
        /// </summary>
        /// <value>The owner.</value>
        [XmlAttribute(AttributeName = "owner")]
        public string Owner
        {
            get
            {
                // Normalizes null, which can arrive from the setter or from XML, to empty.
                // QualifiedName then omits the dot.
                if (string.IsNullOrEmpty(mOwner)) return string.Empty;
                return mOwner;
            }
            // Unlike most setters here, Owner, SqlTableName and SourceType do not mark the model
            // modified.
            set { mOwner = value; }
        }

        /// <summary>
        /// Gets or sets the name of the unqualified
        /// SQL table or view name.
        /// </summary>
        [XmlAttribute(AttributeName = "tableName")]
        public string SqlTableName
        {
            get { return mSqlTableName; }
            set { mSqlTableName = value; }
        }

        /// <summary>
        /// Gets or sets whether the MetaTable represents a view, 
        /// stored procedure, or actual table.
        /// </summary>
        [XmlAttribute(AttributeName = "tableType")]
        public EntitySourceType SourceType
        {
            get { return mSourceType; }
            set { mSourceType = value; }
        }

        /// <summary>
        /// Gets or sets the list of column names.
        /// </summary>
        [XmlAttribute(AttributeName = "columnNames")]
        public string[] SqlColumnNames
        {
            get
            {
                // A missing list defaults to a single "*", meaning all columns. The default is
                // stored, so later reads return the same array instance.
                if (mSqlColumnNames == null)
                {
                    mSqlColumnNames = new string[] { "*" };
                }
                return mSqlColumnNames;
            }
            set
            {
                // Compares references only; a new array with equal contents still counts as a
                // change.
                if (mSqlColumnNames == value) return;

                mSqlColumnNames = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets the where clause.
        /// </summary>
        [XmlAttribute(AttributeName = "whereClause")]
        public string SqlWhereClause
        {
            get { return mSqlWhereClause; }
            set
            {
                if (mSqlWhereClause == value) return;

                mSqlWhereClause = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets the concurrency column name.
        /// </summary>
        [XmlAttribute(AttributeName = "concurrencyColumn")]
        public string SqlConcurrencyColumnName
        {
            get
            {
                if (mSqlConcurrencyColumnName == null) mSqlConcurrencyColumnName = "";
                return mSqlConcurrencyColumnName;
            }
            set
            {
                if (mSqlConcurrencyColumnName == value) return;

                mSqlConcurrencyColumnName = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets or sets the name of the column that hold
        /// the ID for this lookup table. Applies to lookup
        /// tables only.
        /// </summary>
        [XmlAttribute(AttributeName = "enumIdColumn")]
        public string EnumIdColumnName
        {
            get { return mEnumIdColumnName; }
            set
            {
                if (mEnumIdColumnName == value) return;

                mEnumIdColumnName = value;

                MarkModified();
            }
        }

        /// <summary>
        /// Gets the name of the property that holds 
        /// the ID for this lookup table. Applies to lookup
        /// tables only.
        /// </summary>
        [XmlIgnore]
        public string EnumIdPropertyName
        {
            // Throws if the property lookup by column name found nothing, since GetByRdbColumnName
            // may return null.
            get { return EnumIdProperty.Name; }
        }

        /// <summary>
        /// Gets or sets the <see cref="MetaProperty"/> that hold 
        /// the ID for this lookup table. Applies to lookup
        /// tables only.
        /// </summary>
        [XmlIgnore]
        public MetaProperty EnumIdProperty
        {
            get
            {
                // Cached once looked up; the empty placeholder is not cached. A later change to
                // EnumIdColumnName through its own setter does not refresh a property looked up.
                if (mEnumIdProperty != null) return mEnumIdProperty;

                // With no id column, or no owning entity, a blank MetaProperty is returned rather
                // than null.
                if (mEnumIdColumnName != string.Empty)
                {
                    MetaEntity parent = (MetaEntity)GetParentOfType(typeof(MetaEntity));
                    if (parent != null)
                    {
                        return mEnumIdProperty = parent.MetaProperties.GetByRdbColumnName(mEnumIdColumnName);
                    }
                }
                return new MetaProperty();
            }
            set
            {
                if (mEnumIdProperty == value) return;

                mEnumIdProperty = value;
                // Keeps the column name in sync so the choice survives XML serialization; null
                // clears it to empty.
                EnumIdColumnName = mEnumIdProperty != null ? mEnumIdProperty.RdbColumnName : string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets the name of the column that hold
        /// the description for this lookup table. Applies to lookup
        /// tables only.
        /// </summary>
        /// <value>The enum description column.</value>
        [XmlAttribute(AttributeName = "enumDescriptionColumn")]
        public string EnumDescriptionColumnName
        {
            get
            {
                // With no description column the id column is used, so a lookup table with one
                // column still has a description.
                if (mEnumDescriptionColumnName == null ||
                    mEnumDescriptionColumnName.Length == 0)
                    return mEnumIdColumnName;
                else
                    return mEnumDescriptionColumnName;
            }
            set
            {
                if (mEnumDescriptionColumnName == value) return;

                mEnumDescriptionColumnName = value;

                MarkModified();

                MetaEntity metaEntity =
                    (MetaEntity)GetParentOfType(typeof(MetaEntity));

                if (metaEntity == null) return;
                // Only enum entities reload their values from the data source after the
                // description column changes.
                if (!metaEntity.IsEnumEntity) return;

                try
                {
                    // Any failure while reloading enum values is swallowed; the new column name
                    // stays set either way.
                    metaEntity.MetaDataSource.SchemaHelper.
                        UpdateEnumsFromDs(metaEntity);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Gets the qualified name of the table, view or proc.
        /// This consists of Owner.Name.
        /// </summary>
        [XmlIgnore]
        public string QualifiedName
        {
            get
            {
                if (string.IsNullOrEmpty(Owner))
                {
                    return SqlTableName;
                }
                else
                {
                    return Owner + "." + SqlTableName;
                }
            }
        }

        #endregion
    }
}

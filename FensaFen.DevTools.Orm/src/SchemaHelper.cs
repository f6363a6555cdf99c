/*
 * Connects a design-time ORM model to its live data source and pulls table, column, key, relation,
 * enum and parameter schema from it into the model's MetaEntities. The constructor builds a
 * database or web-service key, applies licence and authorization checks, obtains a SchemaProvider,
 * tests the connection once and may refresh all schemas immediately. Connection tests and the bulk
 * refresh run through BackgroundWorkerForm, which calls the Async methods on a background thread.
 * The bulk refresh first rebuilds each entity's properties, then its relations, then has the root
 * refresh relation properties. Entities that fail validation or lose base-class properties are
 * collected and reported to the user in one warning box afterwards.
 */
using System;
using System.Windows.Forms; 
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;

using FensaFen.Util;
using FensaFen.Rdb; 
using FensaFen.Persistence; 
using FensaFen.Persistence.Rdb;
using FensaFen.Persistence.WS;

namespace FensaFen.DevTools.Orm
{
    #region SchemaHelper Related Classes

    /// <summary>
    /// A helper class to access DB schema info via a SchemaProvider
    /// </summary>
    public class SchemaHelper
    {
        #region Constructor
        /// <summary>
        /// Constructor - may take some time for non-RdbKeys
        /// </summary>
        public SchemaHelper(MetaDataSource pMetaDataSource)
        {
            // The map is created before any early return, so GetMissingBasePropertiesMessage can
            // read it even when setup stops at a licence or authorization check.
            mMetaDataSource = pMetaDataSource;
            mMissingBasePropsMap = new OrderedHashMap();;

            // Only database sources get licence and product checks; any other source type is
            // treated as a web service and gets a WsKey without checks.
            if (mMetaDataSource.SourceType == DataSourceType.Database)
            {
                try
                {
                    mDataSourceKey = new RdbKey(mMetaDataSource.Key, mMetaDataSource.ConnectionString);
                }
                catch (FensaFenLicenseException e)
                {
                    // Returning here leaves mSchemaProvider null, so CheckConnection returns false
                    // and the schema update below is never reached; callers see the reason through
                    // ErrorMessage.
                    mErrorMessage = e.Message; 
                    return;
                }
                // Reached only when the RdbKey was built, so the cast cannot yield null here.
                var product = (mDataSourceKey as RdbKey).AdoHelper.DatabaseDriver.DatabaseProduct;
                // SQL Server CE needs the SSCE right; SQL Server and Access need no right; every
                // other product needs the ThirdPartyDatabases right.
                if (product == DatabaseProduct.SqlServerCe)
                {
                    if (!AuthHelper.IsAuthorizedFor(AuthorizationRight.SSCE))
                    {
                        mErrorMessage = string.Format("{0} is supported in the Enterprise or Professional version only", product.ToString());
                        return;
                    }
                }
                else if (product != DatabaseProduct.SqlServer && product != DatabaseProduct.Access)
                {
                    if (!AuthHelper.IsAuthorizedFor(AuthorizationRight.ThirdPartyDatabases))
                    {
                        mErrorMessage = string.Format("{0} is supported in the Enterprise version only", product.ToString());
                        return;
                    }
                }
            }
            else
            {
                mDataSourceKey = new WsKey(mMetaDataSource.Key, mMetaDataSource.ConnectionString);
            }

            mSchemaProvider = null;
            try
            {
                // A null provider and a thrown exception get different messages; both leave the
                // provider unusable, so CheckConnection returns false early.
                mSchemaProvider = SchemaProviderFactory.GetProvider(mMetaDataSource, mDataSourceKey);
                if (mSchemaProvider == null)
                {
                    mIsConnected = false;
                    mErrorMessage = "Unable to determine schema info with this provider";
                }
            }
            catch
            {
                mIsConnected = false;
                mErrorMessage = "Unable to determine provider for this connection string";
            }

            //Root may be null at this point
            if (Root != null && CheckConnection()) //Calls the CheckConnectionAsync method
            {
                // Runs only when the connection test succeeded, so the options dialog and the
                // schema refresh always work against a reachable source.
                if (Root.SchemaOptionsInitialized)
                {
                    DbOptionsDialog.InitializeAndShow(null, Root);
                }

                if (Root.ShouldUpdateTableSchemas)
                {
                    // The root's relation setting is passed on; UpdateFromDsAsync can still turn
                    // it off when the data source ignores schema updates.
                    bool updateRelations = Root.ShouldUpdateRelationSchemas;
                    UpdateFromDs(updateRelations);
                }
            }
        }
        #endregion

        #region Public Interface
        /// <summary>
        /// Returns the OrmRoot instance
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public OrmRoot Root { get { return mMetaDataSource.Root; } }

        #region Connection-related

        /// <summary>
        /// Force check to see if the connection string is valid
        /// </summary>
        public bool RefreshConnection()
        {
            // Clearing the cached result forces CheckConnection to run a fresh background test
            // instead of returning the earlier answer.
            mIsConnected = null;
            return CheckConnection();
        }

        /// <summary>
        /// Indicates if a connection can be made using the connection string
        /// </summary>
        public bool CheckConnection()
        {
            // A missing provider short-circuits before the cache, so the result is false whatever
            // mIsConnected holds.
            if (mSchemaProvider == null) return false;
            // mIsConnected works as a three-state cache: null means not yet tested, otherwise the
            // stored result is reused without opening a connection again.
            if (mIsConnected.HasValue) return mIsConnected.Value;

            object result;
            bool succeeded = BackgroundWorkerForm.Start(
                "Checking connection",
                CheckConnectionAsync,
                null,
                out result);

            // If BackgroundWorkerForm.Start reports failure, result is not read and the check
            // counts as failed; otherwise the bool returned by CheckConnectionAsync decides.
            if (succeeded)
            {
                succeeded = (bool)result;
            }

            // A failed result is cached too, so later calls keep returning false until
            // RefreshConnection clears it.
            mIsConnected = succeeded;
            if (!succeeded)
            {
                mErrorMessage = "Unable to connect";
                // For database sources whose connection string is not OLEDB, the generic "Unable
                // to connect" is replaced by a message explaining that schema discovery needs an
                // OLEDB string at design time.
                if (mMetaDataSource.SourceType == DataSourceType.Database && !(mDataSourceKey as RdbKey).AdoHelper.IsOleDbConnectionString)
                {
                    mErrorMessage = string.Format("This is not an OLEDB connection string. This tool uses an OLEDB connection to provide automatic discovery of schema metadata.  You can, and still should, use the native provider connection string in your '{0}' file in order to maximize your runtime performance.  This OLEDB connection string is only required at design time", "FensaFen.ibconfig");
                }
            }
            return succeeded;
        }
        /// <summary>
        /// This method is called asynchronously by the BackgroundWorkerForm
        /// </summary>
        public object CheckConnectionAsync(object pArgs, BackgroundHelper pHelper)
        {
            // Reports progress at 0 before the provider's own CheckConnection runs; its bool is
            // boxed into the result that CheckConnection unboxes.
            pHelper.ReportAndCheckProgress(0, "Attempting to connect ...");
            return SchemaProvider.CheckConnection();
        }
        /// <summary>
        /// Returns the message for the software exception that occurs if a
        /// connection could not be made
        /// </summary>
        public string ErrorMessage
        {
            get { return mErrorMessage; }
        }

        #endregion

        /// <summary>
        /// Returns an instance of a SchemaProvider appropriate to the DataSourceType
        /// </summary>
        public SchemaProvider SchemaProvider
        {
            get { return mSchemaProvider; }
        }

        #region Update From DS Methods

        /// <summary>
        /// Updates the schemas of all MetaEntities and relations in this
        /// MetaDataSource from the DB
        /// </summary>
        public void UpdateFromDs(bool pUpdateRelations)
        {
            // pUpdateRelations is passed as the background argument and unboxed to bool by
            // UpdateFromDsAsync.
            BackgroundWorkerForm.Start("Updating Schemas",
                UpdateFromDsAsync, //Will call this delegate on a background thread
                pUpdateRelations);

            // Runs after the background work, so the invalid-class list and the
            // missing-base-property map reflect this update.
            WarnAboutDataSourceMismatches();
        }

        /// <summary>
        /// This method is called asynchronously by the BackgroundWorkerForm
        /// </summary>
        public void UpdateFromDsAsync(object pArgs, BackgroundHelper pHelper)
        {
            // The bool comes from UpdateFromDs; a value of another type would fail this unbox.
            var updateRelations = (bool)pArgs;

            var ents = mMetaDataSource.GetMetaEntities();

            // The schema pass and the relation pass each get one progress step per entity;
            // SetCurrentProcessInfo is called with 75.0 before the first pass and 100.0 before the
            // second.
            pHelper.SetCurrentProcessInfo(75.0, ents.Count); //non-linear time used...
            foreach (var ent in ents)
            { 
                // A false return ends the whole update here, so remaining entities, the relation
                // pass and UpdateAllRelationProperties are all skipped.
                if (!pHelper.ReportAndCheckProgress("Updating schema for " + ent.ClassName)) return;
                // Relations are not updated per entity in this pass; they are handled in the
                // second loop, after every entity has its new properties.
                UpdateFromDs(ent, false, SchemaHelper.UpdateFromDsType.Update);
            }
            pHelper.SetCurrentProcessInfo(100.0, ents.Count);

            // When the data source ignores schema updates, relations are never regenerated; each
            // entity only loses relations that are no longer valid.
            if (mMetaDataSource.IgnoreSchemaUpdateSetting)
            {
                updateRelations = false;
            }

            foreach (var ent in ents)
            {
                if (!pHelper.ReportAndCheckProgress("Updating relations for " + ent.ClassName)) return;
                // Entities that failed validation in the first pass also only have broken
                // relations removed, so relations are never rebuilt from a schema that could not
                // be read.
                if (updateRelations && ent.IsValidated)
                {
                    if (mMetaDataSource.SourceType == DataSourceType.WebService)
                    {
                        UpdateAutoGeneratedRelations(ent, false);
                    }
                    else
                    {
                        UpdateRelations(ent);
                    }
                }
                else
                {
                    RemoveBrokenRelations(ent);
                }
            }

            //need to update entities.
            mMetaDataSource.Root.UpdateAllRelationProperties();
            
        }
        

        /// <summary>
        /// Updates the column and parameter schemas of the specified MetaEntity from the DB
        /// </summary>
        public bool UpdateFromDs(MetaEntity pMetaEntity, bool pUpdateRelations, UpdateFromDsType pType)
        {
            // Abstract entities have no source table, so they are marked valid without querying
            // the source.
            if (pMetaEntity.IsAbstract)
            {
                pMetaEntity.IsValidated = true;
                return true;
            }

            var oldProps = pMetaEntity.MetaProperties;
            var oldPropCount = oldProps.Count;

            // With schema updates ignored, an Update call trusts the model as it is, and an Undo
            // on an entity that has properties only regenerates relations; Add, or Undo on an
            // entity with no properties, still reads the schema below.
            if (pMetaEntity.MetaDataSource.IgnoreSchemaUpdateSetting)
            {
                if (pType == UpdateFromDsType.Update)
                {
                    pMetaEntity.IsValidated = true;
                    return true;
                }

                if (pType == UpdateFromDsType.Undo && oldPropCount > 0)
                {
                    UpdateAutoGeneratedRelations(pMetaEntity, true);
                    pMetaEntity.IsValidated = true;
                    return true;
                }
            }

            try
            {
                IDataAdapter adapter;
                // Any exception from here on, including from the provider, is caught below and
                // marks the entity invalid instead of propagating.
                DataTable table = mSchemaProvider.GetDataTable(pMetaEntity, out adapter);
                MetaPropertyList newProps = new MetaPropertyList();
                pMetaEntity.HasExplicitPrimaryKey = table.PrimaryKey.Length != 0;

                // Tables and views are the sources whose new columns are held back from the
                // mapping once the entity already has properties.
                bool autoAdd = pMetaEntity.SourceType == EntitySourceType.Table ||
                    pMetaEntity.SourceType == EntitySourceType.View;

                foreach (DataColumn col in table.Columns)
                {
                    // Existing properties are matched by database column name, so a property
                    // renamed in the model keeps its settings while a renamed column becomes a new
                    // property.
                    var pMetaProperty = oldProps.GetByRdbColumnName(col.ColumnName);

                    if (pMetaProperty == null)
                    {
                        // Auto-generated props that are not used should not be added 
                        // to an existing meta-model
                        if (oldPropCount > 0 && col.ColumnMapping == MappingType.Hidden) continue;

                        pMetaProperty = new MetaProperty();
                        InitializeColumnProp(pMetaProperty, col, pMetaEntity.AutoPropertyNaming, pMetaEntity.KeyModified);
                        // Example: a table entity with 3 mapped properties gains a column; the new
                        // property is created with IsIncluded false, whereas on the first mapping,
                        // with 0 old properties, every column is included.
                        pMetaProperty.IsIncluded = (oldPropCount == 0) || !autoAdd;
                        pMetaEntity.Modified = true;
                    }
                    else
                    {
                        UpdateColumnProp(pMetaProperty, col, pMetaEntity.KeyModified);
                    }
                    // The new list follows the column order of the returned DataTable; properties
                    // whose column no longer exists are not carried over.
                    newProps.Add(pMetaProperty);
                }

                // A count change marks the entity modified even when no new column was added,
                // which covers dropped columns.
                if (oldPropCount != newProps.Count)
                {
                    pMetaEntity.Modified = true;
                }

                pMetaEntity.MetaProperties = newProps;

                if (pMetaEntity.BaseEntity != null)
                {
                    // Runs after MetaProperties is replaced so the base-class comparison uses the
                    // refreshed property set.
                    HandleForMissingBaseProperties(pMetaEntity);
                }
                
                // Tell root to deregister extraneous props
                foreach (MetaProperty mp in oldProps)
                {
                    // Any old property whose Parent is not the new list has its id deregistered
                    // from the root.
                    if (!ReferenceEquals(mp.Parent, newProps)) pMetaEntity.Root.DeregisterId(mp.PropertyId);
                }

                if (pUpdateRelations)
                {
                    if (pMetaEntity.MetaDataSource.SourceType == DataSourceType.WebService)
                    {
                        UpdateAutoGeneratedRelations(pMetaEntity, pType == UpdateFromDsType.Undo);
                    }
                    else
                    {
                        UpdateRelations(pMetaEntity);
                    }
                }

                // Enum and parameter updates mark the entity modified only when their counts
                // change; changed values with the same count leave Modified untouched.
                if (pMetaEntity.IsEnumEntity)
                {
                    var oldEnumCount = pMetaEntity.MetaEnums.Count;
                    mSchemaProvider.UpdateEnumValues(pMetaEntity, table);
                    if (oldEnumCount != pMetaEntity.MetaEnums.Count)
                    {
                        pMetaEntity.Modified = true;
                    }
                }

                if (pMetaEntity.SourceType == EntitySourceType.Query || pMetaEntity.SourceType == EntitySourceType.WebMethod)
                {
                    var oldParamCount = pMetaEntity.MetaParameters.Count;
                    // The adapter returned by GetDataTable is passed on so the provider can read
                    // parameters for query and web-method entities.
                    mSchemaProvider.UpdateParameters(pMetaEntity, adapter);
                    if (oldParamCount != pMetaEntity.MetaParameters.Count)
                    {
                        pMetaEntity.Modified = true;
                    }
                }

                // Clearing Exception on success lets an entity that failed earlier become valid
                // again.
                pMetaEntity.Exception = null;
                pMetaEntity.IsValidated = true;

                return true;
            }
            catch (Exception e)
            {
                // The failure is kept on the entity, and IsValidated false puts it in the
                // invalid-class warning shown after a bulk update.
                pMetaEntity.Exception = e;
                pMetaEntity.IsValidated = false;
                return false;
            }
        }

        /// <summary>
        /// Updates MetaRelation.PkProperties and MetaRelation.FkProperties by 
        /// getting schema info from the DB
        /// </summary>
        public bool UpdatePartialRelation(MetaRelation pMetaRelation)
        {
            // Delegates to the provider; the result says whether the relation's key properties
            // could be filled in.
            return mSchemaProvider.UpdatePartialRelation(pMetaRelation);
        }
        /// <summary>
        /// Force update of an enum entity's MetaEnums from the DB lookup table
        /// </summary>
        public void UpdateEnumsFromDs(MetaEntity pMetaEntity)
        {
            // Unlike UpdateFromDs, no try/catch is used here, so provider exceptions reach the
            // caller, and the entity's validation state is not changed.
            IDataAdapter adapter;
            DataTable table = mSchemaProvider.GetDataTable(pMetaEntity, out adapter);
            mSchemaProvider.UpdateEnumValues(pMetaEntity, table);
        }

        /// <summary>
        /// Builds the plain name list stored in mMissingBasePropsMap for the warning text.
        /// </summary>
        static List<string> GetPropertyNames(List<MetaProperty> pProperties)
        {
            var list = new List<string>();
            foreach (MetaProperty p in pProperties)
            {
                list.Add(p.Name);
            }
            return list;
        }

        /// <summary>
        /// An entity that lacks properties its base entity defines is detached from the base, and
        /// the missing names are recorded for GetMissingBasePropertiesMessage.
        /// </summary>
        void HandleForMissingBaseProperties(MetaEntity pMetaEntity)
        {
            var missingProps = pMetaEntity.GetMissingBaseClassProperties(pMetaEntity.BaseEntity);
            if (missingProps.Count > 0)
            {
                mMissingBasePropsMap.Add(pMetaEntity, SchemaHelper.GetPropertyNames(missingProps));
                pMetaEntity.DetachFromBase(false);
            }
        }
        
        
        /// <summary>
        /// Show messages about various mismatches
        /// </summary>
        void WarnAboutDataSourceMismatches()
        {
            // Nothing is shown when there is no connection, because every entity would be reported
            // invalid.
            if (!CheckConnection()) return;

            string msg1 = GetInvalidClassesMessage();
            string msg2 = GetMissingBasePropertiesMessage();

            // Either part may be empty; the box appears when at least one of them has text.
            var msg = msg1 + msg2;
            if (!string.IsNullOrEmpty(msg))
            {
                MessageBox.Show(GlobalUI.MainForm, msg, @"Data source mismatches", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Returns a message about invalid classes
        /// </summary>
        string GetInvalidClassesMessage()
        {
            // Lists every entity of this data source whose last update did not validate, one per
            // tab-indented line.
            List<string> invalidMappings = new List<string>();
            string msg1 = "";

            foreach (MetaEntity metaEntity in mMetaDataSource.GetMetaEntities())
            {
                if (!metaEntity.IsValidated)
                {
                    invalidMappings.Add(metaEntity.ClassName);
                }
            }

            if (invalidMappings.Count > 0)
            {
                msg1 = "The following classes cannot be edited because their mappings \n" +
                    "could not be validated against the current data source. \n\t" +
                    CollectionFns.ToString(invalidMappings, "\n\t") + "\n\n";
            }

            return msg1;
        }
        /// <summary>
        /// Returns a message about any errors that occurred during the schema update for those entities
        /// </summary>
        string GetMissingBasePropertiesMessage()
        {
            // Builds one paragraph per entity recorded by HandleForMissingBaseProperties; null
            // keys are skipped.
            string msg = "";

            if (mMissingBasePropsMap.Count > 0)
            {                
                foreach (MetaEntity entity in mMissingBasePropsMap.Keys)
                {
                    if (entity == null) continue;
                    // The stored value is the List<string> from GetPropertyNames; the as-cast
                    // gives null for any other type.
                    var propNames = mMissingBasePropsMap[entity] as List<string>;
                    msg += string.Format("Table {0} is missing the following properties previously defined in its abstract \n" +
                        "base class. Therefore, the {0} class will be detached from its base class. \n\t{1}\n\n", 
                        entity.ClassName, CollectionFns.ToString(propNames, "\n\t"));
                }
            }
            
            return msg;
        }

        #endregion

        #region update relations helpers

        /// <summary>
        /// Broken relations are removed before the provider adds relations from the current schema,
        /// so the provider works on a relation set that is already valid.
        /// </summary>
        void UpdateRelations(MetaEntity pMetaEntity)
        {
            RemoveBrokenRelations(pMetaEntity);	
            mSchemaProvider.UpdateRelations(pMetaEntity);
        }

        void RemoveBrokenRelations(MetaEntity pMetaEntity)
        {
            // Relations are dropped when IsValid returns false; the true argument to
            // RemoveMetaRelation is passed unchanged to the root.
            foreach (MetaRelation mr in pMetaEntity.Root.GetAssociatedRelations(pMetaEntity))
            {
                if (!mr.IsValid())
                {
                    pMetaEntity.Root.RemoveMetaRelation(mr, true);
                }
            }
        }

        /// <summary>
        /// Used for web-service sources: relations come from the provider's FkSchema list and are
        /// applied to the model here, not by the provider.
        /// </summary>
        void UpdateAutoGeneratedRelations(MetaEntity pMetaEntity, bool pRemoveRelations)
        {
            // Undo removes every associated relation so all are regenerated from the schema;
            // otherwise only invalid ones are removed and valid ones are kept.
            if (pRemoveRelations)
            {
                // Clean out all autogenerated stuff from either side- relations and snps
                foreach (MetaRelation mr in Root.GetAssociatedRelations(pMetaEntity))
                {
                    Root.RemoveMetaRelation(mr, true);
                }
            }
            else
            {
                RemoveBrokenRelations(pMetaEntity);
            }

            // Abstract entities still get the relation cleanup above but receive no generated
            // relations.
            if (pMetaEntity.IsAbstract) return;

            foreach (FkSchema fkSchema in this.SchemaProvider.GetSchemaRelations(pMetaEntity))
            {
                // Find corresponding pk and fk entities
                MetaEntity pkEntity = pMetaEntity.MetaDataSource.GetEntityBySourceName(fkSchema.PkTableName);
                MetaEntity fkEntity = pMetaEntity.MetaDataSource.GetEntityBySourceName(fkSchema.FkTableName);
                // A foreign key is skipped when either table has no mapped entity in this data
                // source.
                if (pkEntity != null && fkEntity != null)
                {
                    List<MetaEntity> fkEntities = new List<MetaEntity>();
                    fkEntities.Add(fkEntity);

                    // Share gen relations between pk and fk entities
                    foreach (MetaProperty metaProperty in pkEntity.MetaProperties)
                    {
                        // Only primary-key properties of the PK-side entity get child relations to
                        // the FK-side entity.
                        if (!metaProperty.IsPrimaryKeyColumn) continue;
                        pkEntity.AddChildRelationsForProperty(
                            metaProperty, fkEntities);
                    }
                }
            }

            //remove all genenerated property that are no longer used
            foreach(MetaProperty mp in new IterIsolate(pMetaEntity.MetaProperties))
            {
                // A generated key property is kept while it is a primary key or still a generated
                // foreign key; any other generated property is removed from the entity and its id
                // deregistered from the root.
                if (mp.IsGeneratedKey && !mp.IsPrimaryKeyColumn && !mp.IsGeneratedForeignKey)
                {
                    pMetaEntity.MetaProperties.Remove(mp);
                    Root.DeregisterId(mp.PropertyId);
                }
            }//foreach
        }

        #endregion

        #region update metaproperty

        /// <summary>
        /// Used only for columns with no matching property: copies the column facts via
        /// UpdateColumnProp, then sets naming, display name and access defaults that
        /// UpdateColumnProp leaves alone on existing properties.
        /// </summary>
        void InitializeColumnProp(
            MetaProperty pColumnProp, DataColumn pColumn, bool pAutoPropertyNaming, bool pUserDefinedKey)
        {
            UpdateColumnProp(pColumnProp, pColumn, pUserDefinedKey);

            pColumnProp.Name = pColumn.ColumnName;
            if (pAutoPropertyNaming)
            {
                // Starts from the raw column name; the rename applies only when the entity uses
                // automatic property naming.
                pColumnProp.ForcePropertyRename();
            }

            pColumnProp.DisplayName = StringFns.PropertyNameToDisplayName(pColumn.ColumnName);
            pColumnProp.DisplayName = pColumn.ColumnName;
            // New primary-key properties start read-only; other columns start writable.
            pColumnProp.Readonly = pColumnProp.IsPrimaryKeyColumn;
            pColumnProp.AccessType = AccessType.Public;

            if (Root != null)
            {
                // Skipped when the root is not yet set, which the constructor allows.
                Root.MarkPropertyWithVerificationOptions(pColumnProp);
            }
        }

        /// <summary>
        /// Called for both new and existing properties, so it must only set values that come from
        /// the column; user-editable settings belong in InitializeColumnProp.
        /// </summary>
        void UpdateColumnProp(MetaProperty pColumnProp, DataColumn pColumn, bool pUserDefinedKey)
        {
            // Name of the column in the database.
            pColumnProp.RdbColumnName = pColumn.ColumnName; 
            pColumnProp.SourceDataTypeName = pColumn.DataType.ToString();
            
            pColumnProp.IsValueType = pColumn.DataType.IsValueType;
            pColumnProp.SourceAllowNull = pColumn.AllowDBNull;
            pColumnProp.MaxLength = pColumn.MaxLength;
            pColumnProp.IsAutoIncrementing = pColumn.AutoIncrement;

            // A column counts as an explicit primary key only when it appears in the DataTable's
            // PrimaryKey array.
            pColumnProp.IsExplicitPrimaryKeyColumn = !(Array.IndexOf(pColumn.Table.PrimaryKey, pColumn) == -1);
            if (pColumnProp.IsExplicitPrimaryKeyColumn)
            {
                // When the user defined the key, the existing IsPrimaryKeyColumn value is kept;
                // example: a column outside the table's key but marked as key by the user stays a
                // key, and without a user-defined key it follows the table and becomes false.
                pColumnProp.IsPrimaryKeyColumn = pUserDefinedKey ? pColumnProp.IsPrimaryKeyColumn : true;
            }
            else
            {
                pColumnProp.IsPrimaryKeyColumn = pUserDefinedKey ? pColumnProp.IsPrimaryKeyColumn : false;
            }
            
            // Hidden columns are the generated ones, which UpdateFromDs skips for existing models
            // and UpdateAutoGeneratedRelations removes when unused.
            pColumnProp.IsGeneratedKey = (pColumn.ColumnMapping == MappingType.Hidden);
        }

        #endregion

        #endregion

        #region Private/Protected interface

        /// <summary>
        /// Null until the first connection test; after that holds the cached result that
        /// CheckConnection returns.
        /// </summary>
        private System.Nullable<bool> mIsConnected;
        private string mErrorMessage = string.Empty;
        /// <summary>
        /// Gets set in ctor
        /// </summary>
        private MetaDataSource mMetaDataSource;
        /// <summary>
        /// Gets set in ctor
        /// </summary>
        private IDataSourceKey mDataSourceKey;
        /// <summary>
        /// Gets set in ctor
        /// </summary>
        private SchemaProvider mSchemaProvider; 
        /// <summary>
        /// Maps each entity detached from its base to the names of the base properties it lacked;
        /// filled by HandleForMissingBaseProperties and read by GetMissingBasePropertiesMessage.
        /// </summary>
        private OrderedHashMap mMissingBasePropsMap;

        /// <summary>
        /// Selects how UpdateFromDs behaves for data sources that ignore schema updates; when
        /// updates are not ignored, the value matters only for Undo on web-service relations.
        /// </summary>
        public enum UpdateFromDsType
        {
            /// <summary>
            /// Has no special branch of its own, so it always reads the schema.
            /// </summary>
            Add,
            /// <summary>
            /// With schema updates ignored, skips the schema read and marks the entity valid.
            /// </summary>
            Update,
            /// <summary>
            /// With schema updates ignored, an entity that has properties only gets its generated
            /// relations rebuilt; for web services it also clears all relations before regenerating
            /// them.
            /// </summary>
            Undo
        }

        #endregion
    }
    
    #endregion
}

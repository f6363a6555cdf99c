using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

using FensaFen.Util;
using IbDTE = FensaFen.DevTools.DTE;

namespace FensaFen.DevTools.Orm {
	[XmlRoot(ElementName = "ormRoot")]
	public class OrmRoot : IHasParent, INotifyPropertyChanged {

		protected static void OnFileNameChanged(EventArgs pArgs) {
			if (FileNameChanged != null)
				FileNameChanged(null, pArgs);
		}
		public static event EventHandler FileNameChanged;

		private Hashtable mIdMap = new Hashtable();
		private bool mModificationSuppressed = false;
		private bool mRegistrationSuppressed = false;
		private int mMaxId = 0;
		private MetaRelationList mMetaRelationsBackup;
		private IList<MetaRelation> mMetaRelationsToDelete;
		private string mFileName = null;
		private IbDTE.DotNetLanguage mCurrentDotNetLanguage;
		private string mLegacyDbConnectionString;
		private string mVersion = string.Empty;
		private bool mModified = false;
		private string mNamespace = string.Empty;
		private MetaEntityList mMetaEntities = new MetaEntityList();
		private MetaRelationList mMetaRelations = new MetaRelationList();
		private MetaDataSourceList mMetaDataSources = new MetaDataSourceList();
		private DateTime mModTs = DateTime.MinValue;
		private string mGuid = null;
		private bool mSchemaOptionsInitialized = false;
		private bool mShouldUpdateTableSchemas = true;
		private bool mShouldUpdateRelationSchemas = true;
		private bool mUseGenericsDefault = true;
		private bool mUseAppHelper = true;
		private Exception mException = null;
		private bool mGenerateAllFiles = false;
		private PublishingOption mWebPublishingOption;
		private string mPublishedServiceName;
		private bool mEnableDefaultVerification = false;
		private bool mGenerateVerifierAttributes = true;
		private SetterGenerationOption mSetterGenerationOption = SetterGenerationOption.Both;

		public OrmRoot() {
			mModificationSuppressed = true;
		}

		/// <summary>
		/// The version is the only thing that needs to be loaded from the xml file.
		/// All the meta-data is loaded in through the xml serializer.
		/// </summary>
		/// <param name="pFileName">Name of the file.</param>
		/// <returns>A populated OrmRoot instance.</returns>
		public static OrmRoot Initialize(string pFileName) {
			OrmRoot lOrmRoot;
			// A null, empty or absent file name yields a fresh model with the default data source.
			// It starts unmodified, so an untouched new model does not count as changed.
			if (pFileName == null || pFileName.Length == 0 || !File.Exists(pFileName)) {
				lOrmRoot = new OrmRoot();
				lOrmRoot.InitializeInstance();
				lOrmRoot.mModified = false;
			} else {
				// Deserialize the file meta-data
				FileStream lFileStream = new FileStream(pFileName, FileMode.Open, FileAccess.Read);
				using (lFileStream) {
					XmlSerializer lSerializer =
						OrmRoot.GetOrmRootXmlSerializer();
					lOrmRoot = (OrmRoot)lSerializer.Deserialize(lFileStream);
					lOrmRoot.InitializeInstance();
					lOrmRoot.mModified = lOrmRoot.Version != OrmRoot.CurrentVersion;
				}
			}
			lOrmRoot.FileName = pFileName;
			// Suppression is lifted only after loading and fixups finish. Until then the Modified
			// setter ignores the setters the serializer and InitializeInstance run, because the
			// constructor turned suppression on.
			lOrmRoot.ModificationSuppressed = false;
			if (lOrmRoot.Modified)
				lOrmRoot.MarkAllEntities(true);
			return lOrmRoot;
		}
		public const string CurrentVersion = "3.110127";
		public const string LastOriginalVersion = "2.01";
		private static XmlSerializer msXmlSerializer;
		/// <summary>
		/// Built once and cached, because constructing an XmlSerializer for a type generates a
		/// serialization assembly each time.
		/// </summary>
		public static XmlSerializer GetOrmRootXmlSerializer() {
			if (msXmlSerializer == null) {
				msXmlSerializer = new XmlSerializer(typeof (OrmRoot));
			}
			return msXmlSerializer;
		}

		public void InitializeInstance() {
			MetaDataSources.Register(this);
			MetaEntities.Register(this);
			MetaRelations.Register(this);
			// The field initializers create these lists without a parent, and the getters set
			// Parent only when they create a list themselves. The parent link has to be set here.
			MetaDataSources.Parent = this;
			MetaEntities.Parent = this;
			MetaRelations.Parent = this;
			// A model with no data source gets one keyed "default". A file carrying the old single
			// connection-string attribute keeps that string under the fixed id 9999; otherwise the
			// OrmSettings defaults are used.
			if (MetaDataSources.Count == 0) {
				MetaDataSource lMetaDataSource = new MetaDataSource();
				lMetaDataSource.Key = "default";
				if (!String.IsNullOrEmpty(LegacyDbConnectionString)) {
					lMetaDataSource.DataSourceId = 9999;
					lMetaDataSource.ConnectionString = LegacyDbConnectionString;
				} else {
					lMetaDataSource.SourceType = OrmSettings.DefaultConnectionType;
					lMetaDataSource.ConnectionString = OrmSettings.DefaultConnectionString;
				}
				MetaDataSources.Add(lMetaDataSource);
			}
			LegacyFixup();
		}
		private void LegacyFixup() {
			if (String.IsNullOrEmpty(Version) || Version == CurrentVersion)
				return;
			// Versions are compared as strings, so "3.061004" <= "3.065" < "3.07" puts a "3.065"
			// file in this range.
			if (Version.CompareTo("3.07") < 0 && Version.CompareTo("3.061004") >= 0) {
				bool lWebEnabled = false;
				foreach (MetaEntity lMetaEntity in MetaEntities) {
					if (lMetaEntity.WebEnabled != WebEnabledOption.No) {
						lWebEnabled = true;
						break;
					}
				}
				// Any entity that is not WebEnabledOption.No turns on model-level WebService
				// publishing. The setter's Modified = true is ignored here while suppression is
				// on.
				if (lWebEnabled)
					WebPublishing = PublishingOption.WebService;
			}
		}

		public string Save(string pPath) {
			string lBackupFileName = String.Empty;
			// The existing file is renamed aside with a timestamp before writing. Its new name is
			// returned for UndoSave; the result is String.Empty when there was nothing to back up.
			if (File.Exists(mFileName)) {
				lBackupFileName = FileFns.RenameFileWithCurrentTimestamp(mFileName, false);
			}
			SerializeToFile(mFileName);
			return lBackupFileName;
		}

		public bool UndoSave(string pBackupFileName) {
			if (File.Exists(pBackupFileName)) {
				// File.Move throws if the target exists, so the freshly saved file is deleted
				// first.
				if (File.Exists(mFileName))
					File.Delete(mFileName);
				File.Move(pBackupFileName, mFileName);
				return true;
			}
			return false;
		}

		[XmlIgnore]
		public IbDTE.DotNetLanguage CurrentDotNetLanguage {
			get {
				return mCurrentDotNetLanguage;
			}
			set {
				if (mCurrentDotNetLanguage == value)
					return;
				mCurrentDotNetLanguage = value;
				// Also stored as the OrmSettings default language.
				OrmSettings.DefaultDotNetLanguage = value;
				OnPropertyChanged("CurrentDotNetLanguage");
			}
		}

		[XmlIgnore]
		public Exception Exception {
			get {
				return mException;
			}
			set {
				mException = value;
			}
		}

		[XmlIgnore]
		public bool GenerateAllFiles {
			get {
				return mGenerateAllFiles;
			}
			set {
				mGenerateAllFiles = value;
			}
		}

		public MetaRelation GetMetaRelationById(int pId) {
			// One map holds every kind of model object. An unknown id, or an id belonging to
			// another kind, gives null rather than throwing.
			return mIdMap[pId] as MetaRelation;
		}

		public MetaProperty GetMetaPropertyById(int pId) {
			return mIdMap[pId] as MetaProperty;
		}

		public MetaEntity GetMetaEntityById(int pId) {
			return mIdMap[pId] as MetaEntity;
		}

		public MetaDataSource GetMetaDataSourceById(int pId) {
			return mIdMap[pId] as MetaDataSource;
		}

		public List<MetaEntity> GetMetaEntitiesByDataSourceId(int pMetaDataSourceId) {
			List<MetaEntity> lList = new List<MetaEntity>();
			foreach (MetaEntity lMetaEntity in MetaEntities) {
				// If the meta entity references the data source then it gets added to the collection...
				if (lMetaEntity.DataSourceId == pMetaDataSourceId)
					lList.Add(lMetaEntity);
				// Entities with DataSourceId 0 are returned for every requested data source id.
				if (lMetaEntity.DataSourceId == 0)
					lList.Add(lMetaEntity);
			}
			return lList;
		}

		/// <summary>
		/// If the entity is abstract, will find all the implementative subclasses. Otherwise, returns 
		/// itself.
		/// </summary>
		public List<MetaEntity> GetConcreteMetaEntitiesById(int pClassId) {
			MetaEntity lMetaEntity = GetMetaEntityById(pClassId);
			// An unknown id yields an empty list, not null.
			if (lMetaEntity == null)
				return new List<MetaEntity>();
			else if (lMetaEntity.IsAbstract) { // Find all the subclasses that derive from this...
				return lMetaEntity.GetSubclassEntities(true, true);
			} else {
				return new List<MetaEntity>(new[] {lMetaEntity});
			}
		}

		/// <summary>
		/// Adds another mapping to the id-->object map, and returns an id that was not yet used.
		/// </summary>
		public int RegisterId(int pId, MetaBase pMetaBase) {
			// -1 requests a fresh id one above the highest seen: after ids 3 and 7 are registered,
			// -1 gets 8. Explicit ids raise mMaxId so fresh ids never collide with loaded ones.
			// DeregisterId never lowers mMaxId, so freed ids are not handed out again.
			if (pId == -1) {
				mMaxId = mMaxId + 1;
				pId = mMaxId;
				mIdMap[pId] = pMetaBase;
			} else {
				mMaxId = Math.Max(mMaxId, pId);
				// Re-registering an existing id replaces the object it maps to.
				mIdMap[pId] = pMetaBase;
			}
			return pId;
		}

		public void DeregisterId(int pId) {
			mIdMap.Remove(pId);
		}

		[XmlIgnore]
		public bool ModificationSuppressed {
			get { return mModificationSuppressed; }
			set { mModificationSuppressed = value; }
		}

		[XmlIgnore]
		public bool RegistrationSuppressed {
			get { return mRegistrationSuppressed; }
			set { mRegistrationSuppressed = value; }
		}

		[XmlIgnore]
		public string FileName {
			get {
				// Never returns null; an unset name reads as empty.
				if (mFileName != null) {
					return mFileName;
				} else {
					return string.Empty;
				}
			}
			set {
				mFileName = value;
				// Makes it regen the guid the next time it is requested.
				Guid = null;
				// Static event raised with a null sender, so listeners are not tied to one
				// instance.
				OnFileNameChanged(EventArgs.Empty);
			}
		}

		[XmlIgnore]
		public bool Modified {
			get {
				return mModified;
			}
			set {
				// While suppressed, neither the model flag nor the entity flags change.
				if (ModificationSuppressed)
					return;
				// Clearing the flag on a modified model also clears every entity's flag. Setting
				// it to true leaves entities untouched.
				if (Modified && !value) {
					MarkAllEntities(false);
				}
				mModified = value;
			}
		}

		internal void MarkAllEntities(bool pModified) {
			foreach (MetaEntity lMetaEntity in MetaEntities) {
				lMetaEntity.Modified = pModified;
			}			
		}

		internal void MarkPropertiesWithVerificationOptions(MetaEntity pMetaEntity) {
			foreach (MetaProperty lMetaProperty in pMetaEntity.MetaProperties) {
				MarkPropertyWithVerificationOptions(lMetaProperty);
			}
			foreach (MetaRelationProperty lMetaRelationProperty in pMetaEntity.MetaRelationProperties) {
				MarkRelationPropertyWithVerificationOptions(lMetaRelationProperty);
			}
		}

		internal void MarkPropertyWithVerificationOptions(MetaProperty pMetaProperty) {
			pMetaProperty.EnableDefaultVerification = EnableDefaultVerification;
			pMetaProperty.GenerateVerificationAttributes = GenerateVerifierAttributes;
		}

		internal void MarkRelationPropertyWithVerificationOptions(MetaRelationProperty pMetaRelationProperty) {
			pMetaRelationProperty.EnableDefaultVerification = EnableDefaultVerification;
		}

		/// <summary>
		/// Based on the current meta entities state, attaches to them the subclassed relations that are probably
		/// intended by the individual relations defined at the abstract root level.
		/// </summary>
		public void AttachInheritedRelations(MetaEntity pMetaEntity) {
			if (pMetaEntity.IsAbstract) return; // Shouldn't happen...
			if (!pMetaEntity.IsInherited) return; // Shouldn't happen...
			// Iterates a copy because AddSubclassRelations adds to MetaRelations.
			foreach (MetaRelation lMetaRelation in new IterIsolate(MetaRelations)) {
				if (lMetaRelation.IsAbstract) {
					// Each abstract relation with this entity below either end is expanded again
					// for all concrete implementors.
					if (pMetaEntity.IsDescendedFrom(lMetaRelation.ParentEntity) || pMetaEntity.IsDescendedFrom(lMetaRelation.ChildEntity))
						AddSubclassRelations(lMetaRelation);
				}
			}			
		}

		/// <summary>
		/// Detaches the remainder of the class's entities. 
		/// Only actually remove the inherited relations, as well as their rdb
		/// children, when the last rdb child goes. E.g., this code will never
		/// destroy the generated foreign key if all references to it are deleted,
		/// because we want to preserve that key so it doesn't have to be re-added
		/// when the next reference is form.
		/// </summary>
		public void DetachInheritedRelations(MetaEntity pMetaEntity) {
			if (pMetaEntity.IsAbstract) return; // Shouldn't happen...
			// Iterates a copy because removal changes the list. A relation property whose relation
			// no longer resolves is dropped directly.
			foreach (MetaRelationProperty lMetaRelationProperty in new IterIsolate(pMetaEntity.MetaRelationProperties)) {
				MetaRelation lMetaRelation = lMetaRelationProperty.MetaRelation;
				if (lMetaRelation == null)
					pMetaEntity.MetaRelationProperties.Remove(lMetaRelationProperty);
				else if (lMetaRelation.IsInherited)
					this.RemoveMetaRelation(lMetaRelation, true);
			}			
		}

		public void AddSubclassRelations(MetaRelation pMetaRelation) {
			if (!pMetaRelation.IsAbstract) return; // Shouldn't happen...
			if (pMetaRelation.ColumnPairs.Count == 0) return; // Doesn't have the necessary relation pairs
			// Find all subclasses of the parent and child classes, and create relations.
			List<MetaEntity> lParentImplementors = pMetaRelation.ParentEntity.GetConcreteImplementations();
			List<MetaEntity> lChildImplementors = pMetaRelation.ChildEntity.GetConcreteImplementations();
			foreach (MetaEntity lParentMetaEntity in lParentImplementors) {
				foreach (MetaEntity lChildMetaEntity in lChildImplementors) {
					// One relation per parent/child implementor pair: 2 parent implementors and 3
					// child implementors give up to 6. Properties are added only when Add accepts
					// the relation, so repeated calls do not duplicate them.
					MetaRelation lMetaRelation = new MetaRelation(pMetaRelation, lParentMetaEntity, lChildMetaEntity);
					if (MetaRelations.Add(lMetaRelation)) {
						lParentMetaEntity.AddMetaRelationProperties(lMetaRelation, false);
						lChildMetaEntity.AddMetaRelationProperties(lMetaRelation, true);
					}
				}
			}
		}

		/// <summary>
		/// Once the entities have been edited controls that create relations set the relation
		/// properties on the entity. This method then refreshes those properties on the relations
		/// themselves.
		/// </summary>
		public void UpdateAllRelationProperties() {
			// Iteration happens on copy, because UpdateRelationProperties may delete a relation...
			foreach (MetaRelation lMetaRelation in new IterIsolate(this.Root.MetaRelations)) {
				UpdateRelationProperties(lMetaRelation);
			}
		}
		private void UpdateRelationProperties(MetaRelation pMetaRelation) {
			MetaEntity lParentEntity = pMetaRelation.ParentEntity;
			MetaEntity lChildEntity = pMetaRelation.ChildEntity;
			// Abstract relations get no properties of their own; they are only expanded into
			// subclass relations.
			if (pMetaRelation.IsAbstract) {
				AddSubclassRelations(pMetaRelation);
				return;
			} else if (pMetaRelation.IsInherited) {
				// Check whether the parent and child classes inherit from the base relation's entries...
				MetaRelation lBaseRelation = pMetaRelation.BaseRelation;
				// After a hierarchy edit, an inherited relation whose ends no longer descend from
				// its base relation's ends is removed along with its references.
				if (!lParentEntity.IsDescendedFrom(lBaseRelation.ParentEntity) ||
						!lChildEntity.IsDescendedFrom(lBaseRelation.ChildEntity)) {
					RemoveMetaRelation(pMetaRelation, true); 
					return; 
				}
			}
			// A relation without column pairs has nothing to join on, so both ends lose its
			// properties.
			if (pMetaRelation.ColumnPairs.Count == 0) {
				lParentEntity.RemoveMetaRelationProperties(pMetaRelation);
				lChildEntity.RemoveMetaRelationProperties(pMetaRelation);
			} else {
				lParentEntity.AddMetaRelationProperties(pMetaRelation, false);
				lChildEntity.AddMetaRelationProperties(pMetaRelation, true);
			}
		}

		public List<MetaRelation> GetAssociatedRelations(MetaEntity pMetaEntity) {
			List<MetaRelation> lMetaRelations = new List<MetaRelation>();
			foreach (MetaRelation lMetaRelation in MetaRelations) {
				// Ends are resolved through the id map. A relation matches when the entity is
				// either end or descends from one.
				MetaEntity lChildMetaEntity = GetMetaEntityById(lMetaRelation.ChildClassId);
				MetaEntity lParentMetaEntity = GetMetaEntityById(lMetaRelation.ParentClassId);
				if (pMetaEntity.IsDescendedFrom(lChildMetaEntity) || pMetaEntity.IsDescendedFrom(lParentMetaEntity))
					lMetaRelations.Add(lMetaRelation);
			}
			return lMetaRelations;
		}

		public void ReplaceMetaEntity(MetaEntity pOldEntity, MetaEntity pNewEntity) {
			// Old property ids are dropped only when the new entity brings no properties.
			// Otherwise the registrations below overwrite the map entries for the shared ids.
			if (pNewEntity.MetaProperties.Count == 0)
				foreach (MetaProperty lMetaProp in pOldEntity.MetaProperties)
					DeregisterId(lMetaProp.PropertyId);
			this.MetaEntities.Replace(pOldEntity, pNewEntity);
			pNewEntity.Parent = MetaEntities;
			pNewEntity.ClassId = RegisterId(pNewEntity.ClassId, pNewEntity);
			foreach (MetaProperty lMetaProp in pNewEntity.MetaProperties) {
				lMetaProp.PropertyId = RegisterId(lMetaProp.PropertyId, lMetaProp);
			}
		}

		/// <summary>
		/// Removes the metaEntity and associated objects from the mapping model.
		/// </summary>
		public void RemoveMetaEntity(MetaEntity pMetaEntity) {
			// Order matters. Subclasses are detached and relations removed with their references
			// while the entity is still listed and registered. Its ids are freed and it leaves the
			// list only after that.
			pMetaEntity.DetachSubclasses();
			foreach (MetaRelation lMetaRelation in GetAssociatedRelations(pMetaEntity))
				RemoveMetaRelation(lMetaRelation, true);
			foreach (MetaProperty lMetaProp in pMetaEntity.MetaProperties)
				DeregisterId(lMetaProp.PropertyId);
			DeregisterId(pMetaEntity.ClassId);
			MetaEntities.Remove(pMetaEntity);
		}

		/// <summary>
		/// Trx semantics are used to delay the removal of deleted relations until the transactional scope is over, at which time they
		/// will either be formally removed, or, if they were merely replaced by an equivalent one, they will preserve their id's.
		/// </summary>
		public void RelationsTrxBegin() {
			// Abort restores this snapshot wholesale. While the transaction is open, removals
			// without references are queued in mMetaRelationsToDelete instead of being scrubbed.
			mMetaRelationsBackup = MetaRelations.Clone();
			mMetaRelationsToDelete = new List<MetaRelation>();
		}

		public bool IsInRelationsTrx {
			get {
				return mMetaRelationsBackup != null;
			}
		}

		public void RelationsTrxCommit() {
			// Queued removals get their references and generated keys scrubbed before the
			// remaining relations are reconciled.
			foreach (MetaRelation lMetaRelation in mMetaRelationsToDelete) {
				RemoveMetaRelationRefs(lMetaRelation);
				RemoveGeneratedKeysFromChildren(lMetaRelation.ParentEntity, lMetaRelation);
			}
			// Walks backwards because RemoveMetaRelation may shrink the list during the loop.
			foreach (MetaRelation lMetaRelation in new IterReverse(mMetaRelations)) {
				if (MetaRelations.ContainsSimilar(lMetaRelation)) {
					// Id's are preserved if there were relation refs from the child or the parent, in which case
					// the Id is used as a key, so it would be nasty to destroy it.
					if (!lMetaRelation.ParentEntity.ReferencesMetaRelation(lMetaRelation) &&
							!lMetaRelation.ChildEntity.ReferencesMetaRelation(lMetaRelation))
						RemoveMetaRelation(lMetaRelation, false);
				} else
					lMetaRelation.CommitTrxModifications();
			}
			// Clearing the backup ends the transaction; IsInRelationsTrx turns false.
			mMetaRelationsBackup = null;
		}

		public void RelationsTrxAbort() {
			// The setter reparents the restored list to this root.
			MetaRelations = mMetaRelationsBackup;
			mMetaRelationsBackup = null;
		}

		public bool RelationsTrxHasChanges {
			get {
				// Valid only inside a transaction; outside one the backup is null.
				return !mMetaRelationsBackup.Equals(mMetaRelations);
			}
		}

		private List<MetaRelation> GetMetaRelationsImplementing(MetaRelation pMetaRelation) {
			List<MetaRelation> lMetaRelations = new List<MetaRelation>();
			// The result always contains the relation itself. An abstract relation adds every
			// relation whose BaseRelationId points at it.
			lMetaRelations.Add(pMetaRelation);
			if (pMetaRelation.IsAbstract) {
				foreach (MetaRelation lMetaRelationOther in MetaRelations)
					if (lMetaRelationOther.BaseRelationId == pMetaRelation.RelationId)
						lMetaRelations.Add(lMetaRelationOther);
			}
			return lMetaRelations;
		}

		/// <summary>
		/// Removes the relation and the relations implementing it. When pRemoveRefs is set, also scrubs the keys it references;
		/// otherwise that is deferred until the relations transaction is committed.
		/// </summary>
		public void RemoveMetaRelation(MetaRelation pMetaRelation, bool pRemoveRefs) {
			foreach (MetaRelation lMetaRelationLocal in GetMetaRelationsImplementing(pMetaRelation)) {
				// The Contains check makes removing an already removed relation a no-op.
				if (MetaRelations.Contains(lMetaRelationLocal)) {
					MetaRelations.Remove(lMetaRelationLocal);
					// Passing false requires an open relations transaction, because the queue
					// exists only between RelationsTrxBegin and the end of the transaction.
					if (pRemoveRefs) {
						RemoveMetaRelationRefs(lMetaRelationLocal);
						RemoveGeneratedKeysFromChildren(lMetaRelationLocal.ParentEntity, lMetaRelationLocal);
					} else
						mMetaRelationsToDelete.Add(lMetaRelationLocal);
				}
			}
		}
		private void RemoveMetaRelationRefs(MetaRelation pMetaRelation) {
			DeregisterId(pMetaRelation.RelationId);
			// References are scrubbed from the concrete entities at both ends; an abstract end
			// expands to its subclasses.
			List<MetaEntity> lMetaEntities = Root.GetConcreteMetaEntitiesById(pMetaRelation.ChildClassId);
			lMetaEntities.AddRange(Root.GetConcreteMetaEntitiesById(pMetaRelation.ParentClassId));
			foreach (MetaEntity lMetaEntity in lMetaEntities)
				lMetaEntity.RemoveMetaRelationProperties(pMetaRelation);
		}
		/// <summary>
		/// Given a relation, will delete the generated keys from the child class entities that it implicitly generated.
		/// </summary>
		private void RemoveGeneratedKeysFromChildren(MetaEntity pParentEntity, MetaRelation pParentRelation) {
			if (pParentRelation.IsAbstract || (pParentRelation.IsInherited && pParentRelation.BaseRelation == null)) return; // by definition abstract relations don't have generated keys; they have nominal relation properties
			foreach (MetaPropertyPair lMetaPropertyPair in pParentRelation.ColumnPairs) {
				// BEWARE!! There was this tacit assumption that such properties had no relationmetaproperties, because they were auogenerated
				// and subsequently managed. However, in case someone added relationmetaproperties to this, I don't remove the whole property,
				// just the effects of this pairing. The relation properties describe the protocol for this pairing, and since it is no longer in play,
				// it won't figure into any generation.
				MetaProperty lMetaProperty = lMetaPropertyPair.ChildProperty;
				if (lMetaProperty != null) {
					MetaEntity lChildEntity = lMetaProperty.ParentEntity;
					// Only a generated key on another entity is removed, and only when it is
					// neither a primary key column nor a generated foreign key. Its id is freed
					// with it.
					if (lChildEntity.ClassId != pParentEntity.ClassId && lMetaProperty.IsGeneratedKey) {
						if (!lMetaProperty.IsPrimaryKeyColumn && !lMetaProperty.IsGeneratedForeignKey) { // This means the key was autogenerated because of this parent relation
							lChildEntity.MetaProperties.Remove(lMetaProperty);
							this.DeregisterId(lMetaProperty.PropertyId);
						}
					}
				}
			}
		}

		#region IHasParent Members

		[XmlIgnore]
		public IHasParent Parent {
			get {
				// I'm the root, so return null.
				return null;
			}
			set {
			}
		}

		[XmlIgnore]
		public OrmRoot Root {
			get {
				// I'm the root.
				return this;
			}
		}

		public void MarkModified() {
			Modified = true;
		}
		#endregion

		#region XML serialized fields
		
		[XmlAttribute(AttributeName="namespace")]
		public string Namespace {
			get {
				return mNamespace;
			}
			set {
				if (mNamespace == value) 
					return;
				// Changing a namespace that was already set marks every entity for regeneration.
				// Setting it for the first time, from empty, marks only the model.
				bool lEntitiesNeedUpdate = !String.IsNullOrEmpty(mNamespace);
				mNamespace = value;
				Modified = true;
				if (lEntitiesNeedUpdate)
					MarkAllEntities(true);
				OnPropertyChanged("Namespace");
			}
		}

		[XmlAttribute(AttributeName = "dbConnectionString")]
		public string LegacyDbConnectionString {
			get {
				return mLegacyDbConnectionString;
			}
			set {
				mLegacyDbConnectionString = value;
			}
		}

		[XmlAttribute(AttributeName="licenseKey")]
		public string LicenseKey {
			get {
				// Derived from Guid on every read; the setter discards whatever the file holds.
				// Reading it creates a Guid if none is set.
				return AuthHelper.Instance.BuildLicenseKey(Guid);
			}
			set  {
				// don't set at this time...
			}
		}

		[XmlAttribute(AttributeName="licensedProduct")]
		public string LicensedProduct {
			get {
				return AuthHelper.Instance.AuthorizationCode.ToString();
			}
			set  {
				// don't set at this time...
			}
		}

		[XmlAttribute(AttributeName="guid")]
		public string Guid {
			get {
				// Generated lazily. An empty value gets a new guid on first read, and that guid
				// then sticks.
				if (mGuid == null || mGuid.Length == 0) {
					mGuid = System.Guid.NewGuid().ToString();
				}
				return mGuid;
			}
			set {
				mGuid = value;
			}
		}

		[XmlElement(ElementName = "rdbRelation")]
		public MetaRelationList MetaRelations {
			get {
				if (mMetaRelations == null) {
					mMetaRelations = new MetaRelationList();
					mMetaRelations.Parent = this;
				}
				return mMetaRelations;
			}
			set {
				mMetaRelations = value;
				mMetaRelations.Parent = this;
			}
		}

		[XmlElement(ElementName = "metaEntity")]
		public MetaEntityList MetaEntities {
			get {
				if (mMetaEntities == null) {
					mMetaEntities = new MetaEntityList();
					mMetaEntities.Parent = this;
				}
				return mMetaEntities;
			}
		}

		[XmlElement(ElementName = "metaDataSource", IsNullable = false)]
		public MetaDataSourceList MetaDataSources {
			get {
				if (mMetaDataSources == null) {
					mMetaDataSources = new MetaDataSourceList();
					mMetaDataSources.Parent = this;
				}
				return mMetaDataSources;
			}
		}

		#endregion

		[XmlIgnore]
		public List<MetaEntity> ChangedMetaEntities {
			get {
				// GenerateAllFiles makes every entity count as changed.
				return MetaEntities.FindAll(delegate(MetaEntity aMetaEntity) { return Root.GenerateAllFiles || aMetaEntity.Modified; } );
			}
		}

		#region Auto-generated property extensions

		[XmlIgnore]
		public bool SchemaOptionsInitialized {
			get {
				return mSchemaOptionsInitialized;
			}
			set {
				mSchemaOptionsInitialized = value;
			}
		}

		[XmlAttribute(AttributeName="shouldUpdateTableSchemas")]
		public bool ShouldUpdateTableSchemas {
			get {
				return mShouldUpdateTableSchemas;
			}
			set {
				mShouldUpdateTableSchemas = value;
			}
		}

		[XmlAttribute(AttributeName="shouldUpdateRelationSchemas")]
		public bool ShouldUpdateRelationSchemas {
			get {
				return mShouldUpdateRelationSchemas;
			}
			set {
				mShouldUpdateRelationSchemas = value;
			}
		}

		[XmlAttribute(AttributeName="useGenericsDefault")]
		public bool UseGenericsDefault {
			get {
				return mUseGenericsDefault;
			}
			set {
				mUseGenericsDefault = value;
			}
		}

		[XmlAttribute(AttributeName="useAppHelper")]
		public bool UseAppHelper {
			get {
				return mUseAppHelper;
			}
			set {
				mUseAppHelper = value;
			}
		}

		[XmlIgnore]
		public bool EnableWebPublishing {
			get {
				return mWebPublishingOption != PublishingOption.None;
			}
		}

		[XmlAttribute(AttributeName = "webPublishing")]
		public PublishingOption WebPublishing {
			get {
				return mWebPublishingOption;
			}
			set {
				if (mWebPublishingOption == value)
					return;
				mWebPublishingOption = value;
				// Turning publishing off drops the custom name, so the getter falls back to the
				// empty default.
				if (value == PublishingOption.None)
					mPublishedServiceName = String.Empty;
				Modified = true;
			}
		}
        
		[XmlAttribute(AttributeName = "publishedServiceName")]
		public string PublishedServiceName {
			get {
				// An empty stored name falls back to the option's default name, e.g. WcfService
				// gives "WcfService". That default is what gets serialized.
				if (!String.IsNullOrEmpty(mPublishedServiceName))
					return mPublishedServiceName;
				return GetDefaultServiceName(mWebPublishingOption);
			}
			set {
				mPublishedServiceName = value;
			}
		}

		[XmlAttribute(AttributeName = "version")]
		public string Version {
			get {
				return mVersion;
			}
			set {
				mVersion = value;
			}
		}

		[XmlAttribute(AttributeName = "modTs")]
		public DateTime ModTs {
			get {
				return mModTs;
			}
			set {
				mModTs = value;
			}
		}

		[XmlAttribute(AttributeName = "enableDefaultVerification")]
		public bool EnableDefaultVerification {
			get {
				return mEnableDefaultVerification;
			}
			set {
				if (mEnableDefaultVerification == value)
					return;
				mEnableDefaultVerification = value;
				Modified = true;
			}
		}

		[XmlAttribute(AttributeName = "generateVerifierAttributes")]
		public bool GenerateVerifierAttributes {
			get {
				return mGenerateVerifierAttributes;
			}
			set {
				if (mGenerateVerifierAttributes == value)
					return;
				mGenerateVerifierAttributes = value;
				Modified = true;
			}
		}

		[XmlAttribute(AttributeName = "setterGenerationOption")]
		public SetterGenerationOption SetterGenerationOption {
			get {
				return mSetterGenerationOption;
			}
			set {
				if (mSetterGenerationOption == value)
					return;
				mSetterGenerationOption = value;
				Modified = true;
			}
		}

		#endregion Auto-generated property extensions

		public string GetDefaultServiceName(PublishingOption pOption) {
			switch (pOption) {
				case PublishingOption.WcfService: return "WcfService";
				case PublishingOption.WebService: return "WebService";
				case PublishingOption.None:
				default: return String.Empty;
			}
		}

		public void StopWebPublishing() {
			foreach (MetaEntity lMetaEntity in MetaEntities) {
				lMetaEntity.WebEnabled = WebEnabledOption.No;
			}
		}

		#region Serialization

		public void SerializeToFile(string pFileName) {
			XmlSerializer serializer = OrmRoot.GetOrmRootXmlSerializer();
			// StreamWriter overwrites an existing file. The finally block releases the file even
			// when serialization throws, though Version and ModTs are already stamped by then.
			TextWriter lStreamWriter = new StreamWriter(pFileName);
			try {
				// Stamped just before writing, so every written file carries the current version
				// and write time.
				Version = CurrentVersion;
				ModTs = System.DateTime.Now;
				serializer.Serialize(lStreamWriter, this);
			} finally {
				lStreamWriter.Close();
			}
			// Reassigning FileName raises FileNameChanged and clears Guid.
			this.FileName = pFileName;
		}

		public string SerializeToString() {
			XmlSerializer lSerializer = OrmRoot.GetOrmRootXmlSerializer();
			// The initial capacity only reduces buffer regrowth. Version and ModTs are stamped on
			// the in-memory model even though nothing reaches disk.
			StringWriter lStringWriter = new StringWriter(new System.Text.StringBuilder(100000));
			Version = CurrentVersion;
			ModTs = System.DateTime.Now;
			lSerializer.Serialize(lStringWriter, this);
			return lStringWriter.GetStringBuilder().ToString();
		}
		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string pPropertyName) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(pPropertyName));
		}
		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  public class SaveOptions {

    #region Ctors
    /// <summary>
    /// Construct a new SaveOptions.
    /// </summary>
    public SaveOptions() {
    }

    /// <summary>
    /// Construct a new SaveOptions by copying another SaveOptions instance.
    /// </summary>
    /// <param name="saveOptions">
    /// SaveOptions to copy.</param>
    public SaveOptions(SaveOptions saveOptions) {
      UpdatePersistenceOrder(saveOptions.PersistenceOrder);
      TransactionSettings = saveOptions.TransactionSettings;
      FixupTempIds = saveOptions.FixupTempIds;
      PocoSaveMode = saveOptions.PocoSaveMode;
      EntityTypesExcludedFromPostSaveRefetch = 
        saveOptions.EntityTypesExcludedFromPostSaveRefetch.ToList();
    }

    /// <summary>
    /// Creates a copy of this SaveOptions with the specified Tag.
    /// </summary>
    public SaveOptions WithTag(Object tag) {
      return new SaveOptions(this) { Tag = tag };
    }
    #endregion

    [DataMember]
    public TransactionSettings TransactionSettings {
      get { return _transactionSettings; }
      set { _transactionSettings = value; }
    }

    [DataMember]
    public Object Tag { get; set; }

    /// <summary>
    /// Indicates the EntityType order in which saves should be sent to the backing store as part 
    /// of a SaveChanges operation. 
    /// </summary>
    public IList<Type> PersistenceOrder {
      get {
        return OrderedEntityTypes.AsReadOnly();
      }
      set {
        UpdatePersistenceOrder(value);
      }
    }

    [DataMember(Order = 1)]
    internal List<ITypeWrapper> PersistenceOrderWrapper {
      get { return PersistenceOrder.Select(t => WrapperFns.CreateTypeWrapper(t)).ToList(); }
      set { PersistenceOrder = value.Select(w => w.Type).ToList(); }
    }

    [DataMember]
    public FixupTempIds FixupTempIds {
      get { return _fixupTempIds; }
      set { _fixupTempIds = value; }
    }

    /// <summary>
    /// Determines how an object GraphMap item is saved with the data service 
    /// </summary>
    [DataMember]
    public PocoSaveMode PocoSaveMode { get; set; }

    /// <summary>
    /// Indicates which EntityTypes are excluded from refetch after a save.
    /// </summary>
    public IList<Type> EntityTypesExcludedFromPostSaveRefetch {
      get {
        if (_typesExcludedFromPostSaveRefetch == null) {
          _typesExcludedFromPostSaveRefetch = new List<Type>();
        }
        return _typesExcludedFromPostSaveRefetch;
      }
      set {
        _typesExcludedFromPostSaveRefetch = value;
      }
    }

    [DataMember]
    internal List<ITypeWrapper> ExcludeFromPostSaveRefetchWrapper {
      get { return EntityTypesExcludedFromPostSaveRefetch.Select(t=>WrapperFns.CreateTypeWrapper(t)).ToList(); }
      set {
        EntityTypesExcludedFromPostSaveRefetch = value.Select(w => w.Type).ToList();
      }
    }

    private void UpdatePersistenceOrder(IList<Type> pTypes) {
      OrderedEntityTypes.Clear();
      OrderedEntityTypes.AddRange(pTypes);
    }

    private List<Type> OrderedEntityTypes {
      get {
        if (_orderedEntityTypes == null) {
          _orderedEntityTypes = new List<Type>();
        }
        return _orderedEntityTypes;
      }
    }



    private FixupTempIds _fixupTempIds;
    private TransactionSettings _transactionSettings = TransactionSettings.Default;

    // the following retain a list of types to EXCLUDE from post save refetch operations
    private IList<Type> _typesExcludedFromPostSaveRefetch;
    private List<Type> _orderedEntityTypes;

  }
}

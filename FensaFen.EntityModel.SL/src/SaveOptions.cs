using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A collection of options that apply to an <see cref="EntityManager.SaveChanges()" /> operation.
  /// </summary>
  [DataContract]
  public class SaveOptions {
    /// <summary>
    /// Whether to apply permanent keys to client side temporary keys.
    /// </summary>
    private FixupTempIds _fixupTempIds;
    /// <summary>
    /// Created lazily by its property getter, so readers never see null.
    /// </summary>
    private IList<Type> _typesExcludedFromPostSaveRefetch;
    private TransactionSettings _transactionSettings = TransactionSettings.Default;

    /// <summary>
    /// Initializes a new instance of the <see cref="SaveOptions" /> class.
    /// </summary>
    public SaveOptions() {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SaveOptions" /> class.
    /// </summary>
    /// <param name="saveOptions"><see cref="SaveOptions"/> from which to copy values.</param>
    public SaveOptions(SaveOptions saveOptions) {
      // The persistence order and the exclusion list are copied rather than shared, so the clone
      // can be changed on its own. Tag is not copied.
      this.UpdatePersistenceOrder(saveOptions.PersistenceOrder);
      this.PocoSaveMode = saveOptions.PocoSaveMode;
      this.TransactionSettings = saveOptions.TransactionSettings;
      this.FixupTempIds = saveOptions.FixupTempIds;
      this.EntityTypesExcludedFromPostSaveRefetch = saveOptions.EntityTypesExcludedFromPostSaveRefetch.ToList();
    }

    /// <summary>
    /// Creates a clone of this <see cref="SaveOptions"/> object with the specified <see cref="SaveOptions.Tag">Tag</see>.
    /// </summary>
    /// <param name="tag">The new Tag</param>
    /// <returns>The cloned SaveOptions object.</returns>
    public SaveOptions WithTag(object tag) {
      // Because the copy constructor copies PocoSaveMode, the clone keeps this object's
      // PocoSaveMode.
      return new SaveOptions(this) { Tag = tag };
    }

    /// <summary>
    /// Specify whether an insert and update should occur in a single transaction
    /// or how to perform the save if they are transacted independently.
    /// </summary>
    [DataMember]
    public TransactionSettings TransactionSettings {
      get {
        return this._transactionSettings;
      }
      set {
        this._transactionSettings = value;
      }
    }
    /// <summary>
    /// The user tag may be used to tag the save with user information.
    /// </summary>
    /// <value>The tag.</value>
    /// <remarks>
    /// Tags should be serializable or <see cref="System.MarshalByRefObject" />s so they will be accessible
    /// in a save interceptor on the server and when the <see cref="EntityManager"/> is serialized.
    /// </remarks>
    [DataMember]
    public Object Tag { get; set; }

    /// <summary>
    /// Specifies the order in which entities are persisted.
    /// </summary>
    public IList<Type> PersistenceOrder {
      // Callers get a read-only view; a new order has to be assigned through the setter.
      get {
        return this.OrderedEntityTypes.AsReadOnly();
      }
      set {
        // The setter copies the values into the internal list, so later changes to the passed list
        // have no effect.
        this.UpdatePersistenceOrder(value);
      }
    }
    /// <summary>
    /// For serialization only.
    /// </summary>
    [DataMember(Order = 1)]
    internal List<ITypeWrapper> PersistenceOrderWrapper {
      get {
        // Types are sent as wrappers because Type itself is not a data contract; Order = 1 makes
        // it deserialize after the members with the default order.
        return this.PersistenceOrder.Select(t => WrapperFns.CreateTypeWrapper(t)).ToList();
      }
      set {
        this.PersistenceOrder = value.Select(w => w.Type).ToList();
      }
    }
    /// <summary>
    /// Whether to apply permanent keys to client side temporary keys.
    /// </summary>
    [DataMember]
    public FixupTempIds FixupTempIds {
      get {
        return this._fixupTempIds;
      }
      set {
        this._fixupTempIds = value;
      }
    }

    /// <summary>
    /// Whether to create a clone of all entities before passing them to the
    /// domain model, or use the entity objects themselves.
    /// </summary>
    [DataMember]
    public PocoSaveMode PocoSaveMode { get; set; }

    /// <summary>
    /// Entity types for which saved entities should not be refetched
    /// after the save.
    /// </summary>
    /// <value>A list of entity types.</value>
    public IList<Type> EntityTypesExcludedFromPostSaveRefetch {
      get { return _typesExcludedFromPostSaveRefetch ?? (_typesExcludedFromPostSaveRefetch = new List<Type>()); }
      set { _typesExcludedFromPostSaveRefetch = value; }
    }

    /// <summary>
    /// For serialization only.
    /// </summary>
    [DataMember]
    internal List<ITypeWrapper> ExcludeFromPostSaveRefetchWrapper {
      get {
        return this.EntityTypesExcludedFromPostSaveRefetch.Select(t => WrapperFns.CreateTypeWrapper(t)).ToList();
      }
      set {
        this.EntityTypesExcludedFromPostSaveRefetch = value.Select(w => w.Type).ToList();
      }
    }

    /// <summary>
    /// The list is cleared before it is refilled. Passing this object's own PersistenceOrder would
    /// empty it, because that view reads the same list.
    /// </summary>
    private void UpdatePersistenceOrder(IList<Type> pTypes) {
      this.OrderedEntityTypes.Clear();
      this.OrderedEntityTypes.AddRange(pTypes);
    }

    private List<Type> OrderedEntityTypes {
      get {
        if (_orderedEntityTypes == null) {
          _orderedEntityTypes = new List<Type>();
        }
        return _orderedEntityTypes;
      }
    }

    private List<Type> _orderedEntityTypes;
  }
}

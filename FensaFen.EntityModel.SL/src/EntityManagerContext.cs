namespace FensaFen.EntityModel {

  /// <summary>
  /// Used to configure an EntityManager's options, DataService extension, Composition EntityServiceOption and more.
  /// </summary>
  /// <remarks>
  /// When working with an EntityManager, you can leave most options alone and get started with the default options and
  /// settings. This method is provided for more advanced scenarios where you need multiple EntityManagers running at 
  /// the same time against a single EntityService or have more complex startup needs.
  /// </remarks>
  public class EntityManagerContext {

    /// <summary>
    /// Creates a new EntityManagerContext instance.
    /// </summary>
    /// <param name="shouldConnect">Set to false to prevent the EntityManager from connecting to the persistence layer if it normally would.</param>
    /// <param name="dataSourceExtension">An optional extension to apply to the ClientEdmKey of the EntityManager being constructed.</param>
    /// <param name="entityServiceOption">Determines how the EntityManager should choose it's BackingStore.</param>
    /// <param name="compositionContextName">Sets the CompositionContext of an EntityManager</param>
    /// <param name="options">Optional options that are available on the EntityManager. These can be configured later on the created instance.</param>
    public EntityManagerContext(
        bool shouldConnect = true,
        string dataSourceExtension = null,
        EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService,
        string compositionContextName = null,
        EntityManagerOptions options = null) {

      ShouldConnect = shouldConnect;
      // A null extension becomes empty, so DataSourceExtension is never null.
      DataSourceExtension = dataSourceExtension ?? string.Empty;
      EntityServiceOption = entityServiceOption;
      CompositionContextName = compositionContextName;
      // Without supplied options, a fresh default instance is used, so Options is never null.
      Options = options ?? new EntityManagerOptions();
    }

    /// <summary>
    /// Whether the EntityManager should connect with the backing store.
    /// </summary>
    public bool ShouldConnect {
      get;
      private set;
    }

    /// <summary>
    /// An extension applied to the EntityManager's DataSourceKey used to choose a BackingStore.
    /// </summary>
    public string DataSourceExtension {
      get;
      private set;
    }

    /// <summary>
    /// Affects what BackingStore the EntityManager uses
    /// </summary>
    public EntityServiceOption EntityServiceOption {
      get;
      private set;
    }

    /// <summary>
    /// Controls what CompositionContextName an EntityManager uses
    /// </summary>
    public string CompositionContextName {
      get;
      private set;
    }

    /// <summary>
    /// Configuration options for this instance of the EntityManager.
    /// </summary>
    public EntityManagerOptions Options {
      get;
      private set;
    }
  }

  /// <summary>
  /// Configuration options class for instances of EntityManagers.
  /// </summary>
  public class EntityManagerOptions {

    /// <summary>
    /// Constructs a new instance of the EntityManagerOptions class.
    /// </summary>
    public EntityManagerOptions() {
      // Sets the field directly, bypassing the setter check; 200 is within the 50 to 750 range.
      _refetchEntitiesBatchSize = 200;
    }

    /// <summary>
    /// Assigns properties from another configuration instance onto this instance.
    /// </summary>
    /// <param name="options">The instance that has the values you want on this one.</param>
    public void UpdateWith(EntityManagerOptions options) {
      // this property needs to be copied in at the EntityManager level.
      _refetchEntitiesBatchSize = options._refetchEntitiesBatchSize;
    }

    #region RefetchEntitiesBatchSize

    private int _refetchEntitiesBatchSize;

    /// <summary>
    /// Gets or sets the number of entities per refetch when using <see cref="EntityManager.RefetchEntitiesAsync(System.Collections.Generic.IEnumerable{IEntity},System.Action{InvokeServerMethodOperation})"/>.
    /// </summary>
    /// <value>The size of the refetch entities batch.</value>
    public int RefetchEntitiesBatchSize {
      get { return _refetchEntitiesBatchSize; }
      set {
        // Both bounds are inclusive: 50 and 750 are accepted, 49 and 751 throw.
        if (value < 50 || value > 750)
          throw new System.ArgumentOutOfRangeException("value", "RefetchEntitiesBatchSize must be between 50 and 750");

        _refetchEntitiesBatchSize = value;
      }
    }

    #endregion
  }
}

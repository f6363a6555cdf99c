using System.ComponentModel.DataAnnotations;

using FensaFen.EntityModel;
using FensaFen.Core;

namespace SilverlightApplication1 {
  /// <summary>
  ///  The EntityManager containing the Entities:  Order_Detail.
  /// </summary> 
   [DataSourceKeyName("NorthwindEntities")]
   public class NorthwindEntities : EntityManager {
    
    /// <summary>
    /// Initializes a new instance of the NorthwindEntities class.
    /// </summary>
    /// <param name="shouldConnect">Indicates that the new NorthwindEntities should connect.</param>
    /// <param name="dataSourceExtension">Extension to be appended to <see cref="EntityManager.DataServiceName"/></param>
    /// <param name="entityServiceOption">Url of the underlying remote entity service.</param>
    /// <param name="compositionContextName">
    ///    The name of the configured IDataContext instance which will provide services to this EntityManager.
    /// </param>
    public NorthwindEntities(bool shouldConnect = true, string dataSourceExtension = null, EntityServiceOption entityServiceOption = new EntityServiceOption(), string compositionContextName = null) : base(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) {
    }
    
    /// <summary>
    /// Initializes a new instance of the NorthwindEntities class.
    /// </summary>
    /// <param name="entityManagerContext">
    ///   The IEntityManagerContext which will provide services to this NorthwindEntities.
    /// </param>
    public NorthwindEntities(EntityManagerContext entityManagerContext) : base(entityManagerContext) {
    }
    
    /// <summary>
    /// Initializes a new instance of the NorthwindEntities class.
    /// </summary>
    /// <param name="entityManager">The EntityManager which will provide services to this NorthwindEntities.</param>
    /// <param name="shouldConnect">Indicates that the new NorthwindEntities should connect.</param> 
    /// <param name="dataSourceExtension">Extension to be appended to <see cref="EntityManager.DataServiceName"/></param>
    /// <param name="entityServiceOption">
    ///   The additional options which specify custom url of the underlying remote entity service.
    /// </param>
    /// <param name="compositionContextName">
    ///   The name of the configured compositionContextName which will provide services to this EntityManager.
    /// </param>
    public NorthwindEntities(EntityManager entityManager, bool shouldConnect, string dataSourceExtension = null, EntityServiceOption entityServiceOption = new EntityServiceOption(), string compositionContextName = null) : base(entityManager, shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) {
    }
    
    /// <summary>
    /// Initializes a new instance of the NorthwindEntities class, based on a existing instance.
    /// </summary>
    /// <param name="entityManager">If <b>null</b>, will use the <see cref="EntityManager.DefaultServerManager"/>.
    ///   Specifies the underlying <see cref="EntityManager"/> that should be used to provide  
    ///   configuration and services for this instance.
    /// </param>
    /// <param name="entityManagerContext">
    ///   The IEntityManagerContext which will provide services to this NorthwindEntities.
    /// </param>
    public NorthwindEntities(EntityManager entityManager, EntityManagerContext entityManagerContext = null) : base(entityManager, entityManagerContext) {
    }

    /// <summary>
    /// Relations must be registered once for this assembly before any query or entity use, which a
    /// static constructor guarantees.
    /// </summary>
    static NorthwindEntities() {
      EntityRelation.InitializeEntityRelations(System.Reflection.Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Hides the base DefaultManager so callers get the typed manager without a cast.
    /// </summary>
    new public static NorthwindEntities DefaultManager {
      get { return EntityManager.DefaultManager as NorthwindEntities ?? (NorthwindEntities)(EntityManager.DefaultManager = new NorthwindEntities()); }
    }        
        
        
        
          /// <summary>
          /// An <see cref="EntityQuery{T}"/> of Order_Detail for this <see cref="EntityManager"/>.
          /// </summary>
          public EntityQuery<Order_Detail> Order_Details {
            get {
              // A new query object is built on each read, so callers can compose onto it freely
              // without changing one another's query.
              return new EntityQuery<Order_Detail>("Order_Details", this);
            }
          }
    
  } // End EntityManager

} // End Namespace

using System;
using System.Linq;

namespace FensaFen.EntityModel {
  public class EntityManagerContext {

    ///<summary>
    ///Container for all available configuration settings for creating an <see cref="EntityManager"/>.
    ///</summary>
    ///<param name="shouldConnect">Indicates whether or not the <see cref="EntityManager"/> should connect to the server.  True by default.</param>
    ///<param name="dataSourceExtension">A string used to shim different data sources.</param>
    ///<param name="entityServiceOption">Determines whether to use either the default entityServer service or a custom one.</param>
    ///<param name="compositionContextName">The name of the compositionContext which will be used to create this instance.</param>
    ///<param name="options">The <see cref="EntityManagerOptions"/> to use for configuring the <see cref="EntityManager"/>.</param>
    ///<param name="serviceKey">The key used to differentiate among two or more ADO.NET service instances.</param>
    public EntityManagerContext(Boolean shouldConnect = true, String dataSourceExtension = null, 
      EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService, 
      String compositionContextName = null, EntityManagerOptions options = null, String serviceKey = null) {

        ShouldConnect = shouldConnect;
        // Null becomes an empty string, so consumers never see null here.
        DataSourceExtension = dataSourceExtension ?? String.Empty;
        EntityServiceOption = entityServiceOption;
        // The composition context name and the service key may stay null.
        CompositionContextName = compositionContextName;
        // Without options, a new instance with the default batch size of 200 is used.
        Options = options ?? new EntityManagerOptions();
        ServiceKey = serviceKey;
    }

    ///<summary>
    ///Controls whether a new <see cref="EntityManager"/> should attempt to connect to the server.
    ///</summary>
    public Boolean ShouldConnect { get; private set; }

    /// <summary>
    /// A string that is added to uniquely identify the source supplying the entities 
    /// allowing the faking service to differentiate among data sources.
    /// </summary>
    public String DataSourceExtension { get; private set; }
    
    ///<summary>
    /// Determines whether to use either the default entityServer service or a custom one.
    ///</summary>
    public EntityServiceOption EntityServiceOption { get; private set; }

    ///<summary>
    ///The name of the composition context to use from which to create this new instance.
    ///</summary>
    public String CompositionContextName { get; private set; }

    ///<summary>
    ///The <see cref="EntityManagerOptions"/> to be used when creating this new instance.
    ///</summary>
    public EntityManagerOptions Options { get; private set; }
    
    ///<summary>
    /// The key used to differentiate among two or more ADO.NET service instances.
    ///</summary>
    public String ServiceKey { get; private set; }

  }
}

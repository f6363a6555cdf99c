using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;

using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Core.Wcf.Extensions;
using FensaFen.EntityModel.Edm;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// A host for <see cref="EntityServer"/>.
  /// </summary>
  public class EntityServerHost : ServiceHost {

    #region ctor

    private const string __serviceName = "EntityServer";
    private const string __namespace = "http://services.example/entityModel";
    private static Type __contract = typeof(IEntityServerContract);

    private string _actualServiceName;

    /// <summary>
    /// Creates an instance of <see cref="EntityServerHost"/>.
    /// </summary>
    public EntityServerHost(object instance, params Uri[] baseAddresses)
      : base(instance, baseAddresses) {

      FensaFenApplication.IsExecutingOnServer = true;
      OnCreated();
    }

    #endregion

    /// <summary>
    /// The default service name for EntityServer. Same as the <see cref="EntityServerClient.DefaultServiceName"/>.
    /// <para>
    /// Use this value in the endpointConfiguration.bindingConfiguration parameter of the EntityServerClient's or
    /// EntityManagers's constructor.
    /// </para>
    /// </summary>
    public static string DefaultServiceName { get { return __serviceName; } }

    /// <summary>
    /// Creates a description of a service.
    /// </summary>
    protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription>
        implementedContracts) {

      SetActualServiceName();
      var description = base.CreateDescription(out implementedContracts);
      description.Name = __serviceName;
      description.Namespace = __namespace;

      if (ServiceModelFns.IsServiceDefinedInConfig(_actualServiceName)) {
        description.ConfigurationName = _actualServiceName;

      } else if (ServiceModelFns.IsServiceDefinedInConfig(__serviceName)) {
        description.ConfigurationName = __serviceName;
      }

      return description;
    }

    private void SetActualServiceName() {
      var svr = SingletonInstance as EntityServer;
      var dataSourceExtension = svr.DataSourceExtension;
      var contextName = svr.CompositionContext.Name;
      _actualServiceName = RemoteServiceFns.GetEntityServerServiceName(dataSourceExtension, contextName);
    }

    /// <summary>
    /// Applies configuration to the child service objects and
    /// applies runtime behaviors and configurations. Called after 
    /// the runtime has been constructed but before the
    /// ServiceHost is opened.
    /// </summary>
    protected override void ApplyConfiguration() {
      base.ApplyConfiguration();
      AddBehaviors();
      AddEndpoints();
    }

    private ServiceHostEvents _eventHandler;
    private ServiceHostEvents ServiceHostEventHandler {
      get {
        if (_eventHandler == null) 
          _eventHandler = CompositionHost.Instance.GetExportedInstance<ServiceHostEvents>();
        return _eventHandler;
      }
    }

    /// <summary>
    /// Called whenever an enpoint is created to allow a derived class to perform custom work
    /// on the endpoint.
    /// </summary>
    /// <param name="endpoint"></param>
    protected virtual void OnEndpointCreated(ServiceEndpoint endpoint) {
      ServiceHostEventHandler.OnEndpointCreated(endpoint);
    }

    /// <summary>
    /// Called after this ServiceHost has been initially constructed to allow for furthe configuration.
    /// </summary>
    protected virtual void OnCreated() {
      ServiceHostEventHandler.OnServiceHostCreated(this);
    }

    /// <summary>
    /// Adds runtime type performance behaviors to services defined in
    /// the configuration at the time 
    /// </summary>
    protected void AddBehaviors() {
      ServiceBehaviorAttribute serviceBehavior = this.Description.Behaviors.Find<ServiceBehaviorAttribute>();
      serviceBehavior.Name = __serviceName;
      serviceBehavior.Namespace = __namespace;
      serviceBehavior.InstanceContextMode = InstanceContextMode.Single;
      serviceBehavior.ConcurrencyMode = ConcurrencyMode.Multiple;
      serviceBehavior.IncludeExceptionDetailInFaults = false;
      serviceBehavior.MaxItemsInObjectGraph = int.MaxValue;
      serviceBehavior.AddressFilterMode = AddressFilterMode.Any;

      var errorBehavior = new ErrorBehaviorAttribute(typeof(EntityServerErrorHandler), this.GetErrorHandlerArgs());
      this.Description.Behaviors.Add(errorBehavior);

      RemoteServiceFns.AddThrottlingBehavior(this);
      this.ImplementedContracts.Where(c => c.Key == __contract.FullName).ForEach(c => {
        RemoteServiceFns.AddSerializationBehavior(c.Value);
      });
    }

    private ErrorHandlerActivationContext GetErrorHandlerArgs() {
      var svr = SingletonInstance as EntityServer;
      return new ErrorHandlerActivationContext(svr.DataSourceExtension, svr.CompositionContext);
    }

    /// <summary>
    /// Adds runtime type service endpoitns to services defined in
    /// the configuration at the time 
    /// </summary>
    protected void AddEndpoints() {
      if (!this.Description.Endpoints.Any(e => e.Contract.ContractType ==  __contract)) {
        // None are defined in the configuration so let's add defaults
        foreach (var baseAddress in this.BaseAddresses) {
          // Add them if no endpoints are defined in the matching base address
          this.AddEntityServerEndpoints(baseAddress, __contract.FullName);
        }
      } else {
        // Endpoints are in the config file, so this method will configure them
        this.ConfigureExistingEndpoints(__contract);
      }
    }

    /// <summary>
    /// Adds the entity service endpoints.
    /// Usually called by <see cref="AddEndpoints" />
    /// when entity service endpoints are not already defined in configuration.
    /// </summary>
    ///  <param name="baseAddress">The BaseAddress for this ServiceHostBase</param>
    ///  <param name="contractName">The service contract</param>
    protected void AddEntityServerEndpoints(Uri baseAddress, string contractName) {
      if (FensaFenConfig.Instance.ObjectServer == null ||
         FensaFenConfig.Instance.ObjectServer.ServerSettings == null)
        throw new NotSupportedException("The SupportedClientApplicationType is unknown.  Service endpoints cannot be created.");

      var clientAppType = FensaFenConfig.Instance.ObjectServer.ServerSettings.SupportedClientApplicationType;
      if (clientAppType.SupportsStandard()) {
        // These are the endpoints for WPF/WinForm clients
        var standardBinding = RemoteServiceFns.GetDefaultStandardBinding(baseAddress.Scheme);

        var standardEndpoint = AddServiceEndpoint(contractName, standardBinding, "");
        OnEndpointCreated(standardEndpoint);
      }

      if (clientAppType.SupportsWindowsStore()) {
        // These are the endpoints for Metro clients
        var metroBinding = RemoteServiceFns.GetDefaultMetroBinding(baseAddress.Scheme);

        var metroEndpoint = AddServiceEndpoint(contractName, metroBinding, "winrt"); // relative to the base address, as "/winrt" is; on Mono "/winrt" reads as a file path
        OnEndpointCreated(metroEndpoint);
      }

      if (clientAppType.SupportsSilverlight()) {

        try {
          var silverlightBinding = RemoteServiceFns.GetDefaultSilverlightBinding(baseAddress.Scheme);
          var silverlightEndpoint = AddServiceEndpoint(contractName, silverlightBinding, "sl"); // relative to the base address, as "/sl" is; on Mono "/sl" reads as a file path
          silverlightEndpoint.Behaviors.Add(new SilverlightFaultBehavior());
          OnEndpointCreated(silverlightEndpoint);

        } catch (NotSupportedException ex) {
          TraceFns.WriteLine("Silverlight EntityServer endpoint not created: " + ex.Message);
        }

      }
    }

    /// <summary>
    /// Override to open additional endpoints when hosting uses UDP discovery.
    /// </summary>
    /// <returns></returns>
    public override ReadOnlyCollection<ServiceEndpoint> AddDefaultEndpoints() {
      return new ReadOnlyCollection<ServiceEndpoint>(
        Enumerable.Empty<ServiceEndpoint>().ToList());
    }

    private void ConfigureExistingEndpoints(Type contractType) {
      var clientAppType = FensaFenConfig.Instance.ObjectServer.ServerSettings.SupportedClientApplicationType;
      if (!clientAppType.SupportsSilverlight()) return;

      var suffix = "/sl";
      this.Description.Endpoints.Where(e => e.Contract.ContractType == contractType).ForEach(e => {
        var addEndpointBehavior = ((clientAppType == ClientApplicationType.Silverlight) ||
           (e.Address.Uri.AbsoluteUri.EndsWith(suffix)));

        if (addEndpointBehavior && !e.Behaviors.Contains(typeof(SilverlightFaultBehavior))) {
          e.Behaviors.Add(new SilverlightFaultBehavior());
        }
      });
    }
  }

  /// <summary>
  /// A host for <see cref="EntityService"/>.
  /// </summary>
  public class EntityServiceHost : ServiceHost {

    #region ctors

    private const string __serviceName = "EntityService";
    private const string __namespace = "http://services.example/entityModel";
    private static Type __serviceType = typeof(RemoteEntityService);
    private static Type __contract = typeof(IEntityServiceContract);

    /// <summary>
    /// Create an instance of <see cref="EntityServiceHost"/>. 
    /// The servicetType parameter in this hosting scenario will always be <see cref="RemoteEntityService"/>.
    /// </summary>
    public EntityServiceHost() : this(__serviceType, new Uri[] { }) { }

    /// <summary>
    /// Creates an instance of <see cref="EntityServiceHost"/> with the specified base address for the service.
    /// The servicetType parameter in this hosting scenario will always be <see cref="RemoteEntityService"/>.
    /// </summary>
    public EntityServiceHost(params Uri[] baseAddresses) : this(__serviceType, baseAddresses) { }

    /// <summary>
    /// Creates an instance of <see cref="EntityServiceHost"/> for a single service type with a specific base address.
    /// The servicetType parameter in this hosting scenario will always be <see cref="RemoteEntityService"/>.
    /// </summary>
    public EntityServiceHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses) {
      OnCreated();
    }
    #endregion

    /// <summary>
    /// The default service name for EntityService. Same as the <see cref="EntityServiceClient.DefaultServiceName"/>.
    /// <para>
    /// Use this value in the endpointConfiguration.bindingConfiguration parameter of the EntityManagers's 
    /// constructor.
    /// </para>
    /// </summary>
    public static string ServiceName { get { return __serviceName; } }

    /// <summary>
    /// Creates a description of a service.
    /// </summary>
    protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription> 
        implementedContracts) {

      var description = base.CreateDescription(out implementedContracts);
      if (ServiceModelFns.IsServiceDefinedInConfig(__serviceName)) {
        description.ConfigurationName = __serviceName;
      }
      description.Name = __serviceName;
      description.Namespace = __namespace;

      return description;
    }

    /// <summary>
    /// Applies configuration to the child service objects and
    /// applies runtime behaviors and configurations. Called after 
    /// the runtime has been constructed but before the
    /// ServiceHost is opened.
    /// </summary>
    protected override void ApplyConfiguration() {
      base.ApplyConfiguration();
      AddBehaviors();
      AddEndpoints();
    }

    private ServiceHostEvents _eventHandler;
    private ServiceHostEvents ServiceHostEventHandler {
      get {
        if (_eventHandler == null)
          _eventHandler = CompositionHost.Instance.GetExportedInstance<ServiceHostEvents>();
        return _eventHandler;
      }
    }

    /// <summary>
    /// Called whenever an enpoint is created to allow a derived class to perform custom work
    /// on the endpoint.
    /// </summary>
    /// <param name="endpoint"></param>
    protected virtual void OnEndpointCreated(ServiceEndpoint endpoint) {
      ServiceHostEventHandler.OnEndpointCreated(endpoint);
    }

    /// <summary>
    /// Called after this ServiceHost has been initially constructed to allow for furthe configuration.
    /// </summary>
    protected virtual void OnCreated() {
      ServiceHostEventHandler.OnServiceHostCreated(this);
    }

    /// <summary>
    /// Adds runtime type performance behaviors to services defined in
    /// the configuration at the time 
    /// </summary>
    protected void AddBehaviors() {
      this.Description.Behaviors.Remove<ServiceBehaviorAttribute>();

      var behavior = new ServiceBehaviorAttribute {
        Name = __serviceName,
        Namespace = __namespace,
     
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,

        IncludeExceptionDetailInFaults = false,
        AddressFilterMode = AddressFilterMode.Any
      };

      this.Description.Behaviors.Add(behavior);

      var errorBehavior = new ErrorBehaviorAttribute(typeof(EntityServerErrorHandler));
      this.Description.Behaviors.Add(errorBehavior);

      var contractDescription = this.ImplementedContracts.First(c => c.Key == __contract.FullName);
      RemoteServiceFns.AddSerializationBehavior(contractDescription.Value);
    }

    
    /// <summary>
    /// Adds runtime type service endpoints to services defined in
    /// the configuration at the time 
    /// </summary>
    protected void AddEndpoints() {

      if (!this.Description.Endpoints.Any(e => e.Contract.ContractType == __contract)) {
        // None are defined in the configuration so let's add defaults
        foreach (var baseAddress in this.BaseAddresses) {
          // Add them if no endpoints are defined in the matching base address
          AddEntityServiceEndpoints(baseAddress, __contract.FullName);
        }

      } else {
        // Endpoints are in the config file, so this method will configure them
        ConfigureExistingEndpoints(__contract);
      }


      
    }

    /// <summary>
    /// Creates the service endpoints for EntityService. This method is called only for
    /// endpoints which are not defined in the app's configuration file
    /// which is either an application or the host's executable depending on if you are selfhosting
    /// or not.
    /// </summary>
    ///  <param name="baseAddress">The BaseAddress for this ServiceHostBase</param>
    ///  <param name="contractName">The service contract</param>
    protected void AddEntityServiceEndpoints(Uri baseAddress, string contractName) {
      if (FensaFenConfig.Instance.ObjectServer == null ||
        FensaFenConfig.Instance.ObjectServer.ServerSettings == null)
        throw new NotSupportedException("The SupportedClientApplicationType is unknown.  Service endpoints cannot be created.");

      var clientAppType = FensaFenConfig.Instance.ObjectServer.ServerSettings.SupportedClientApplicationType;
      if (clientAppType.SupportsStandard()) {
        // These are the endpoints for WPF/WinForm clients
        var standardBinding = RemoteServiceFns.GetDefaultStandardBinding(baseAddress.Scheme);

        var standardEndpoint = AddServiceEndpoint(contractName, standardBinding, "");
        OnEndpointCreated(standardEndpoint);
      }

      if (clientAppType.SupportsWindowsStore()) {
        // These are the endpoints for Metro clients
        var metroBinding = RemoteServiceFns.GetDefaultMetroBinding(baseAddress.Scheme);

        var metroEndpoint = AddServiceEndpoint(contractName, metroBinding, "winrt"); // relative to the base address, as "/winrt" is; on Mono "/winrt" reads as a file path
        OnEndpointCreated(metroEndpoint);
      }

      if (clientAppType.SupportsSilverlight()) {

        try {
          var silverlightBinding = RemoteServiceFns.GetDefaultSilverlightBinding(baseAddress.Scheme);
          var silverlightEndpoint = AddServiceEndpoint(contractName, silverlightBinding, "sl"); // relative to the base address, as "/sl" is; on Mono "/sl" reads as a file path
          silverlightEndpoint.Behaviors.Add(new SilverlightFaultBehavior());
          OnEndpointCreated(silverlightEndpoint);

        } catch (NotSupportedException ex) {
          TraceFns.WriteLine("Silverlight EntityService endpoint not created: " + ex.Message);
        }

      }
    }

    /// <summary>
    /// Override to open additional endpoints when hosting uses UDP discovery.
    /// </summary>
    /// <returns></returns>
    public override ReadOnlyCollection<ServiceEndpoint> AddDefaultEndpoints() {
      return new ReadOnlyCollection<ServiceEndpoint>(
        Enumerable.Empty<ServiceEndpoint>().ToList());
    }

    private void ConfigureExistingEndpoints(Type contractType) {
      var clientAppType = FensaFenConfig.Instance.ObjectServer.ServerSettings.SupportedClientApplicationType;
      if (!clientAppType.SupportsSilverlight()) return;

      var suffix = "/sl";
      this.Description.Endpoints.Where(e => e.Contract.ContractType == contractType).ForEach(e => {
        var addEndpointBehavior = ((clientAppType == ClientApplicationType.Silverlight) ||
             (e.Address.Uri.AbsoluteUri.EndsWith(suffix)));

        if (addEndpointBehavior && !e.Behaviors.Contains(typeof(SilverlightFaultBehavior))) {
          e.Behaviors.Add(new SilverlightFaultBehavior());
        }
      });
    }
  }



  /// <summary>
  /// The default <see cref="ServiceHostEvents"/> for instantiation by a MEF composition.
  /// <para>
  /// This built-in implementation provides a no-op default version if no other
  /// implementation is provided.
  /// </para>
  /// </summary>
  [DefaultExport(typeof(ServiceHostEvents))]
  public class ServiceHostEvents {

    /// <summary>
    /// Called whenever an enpoint is created to allow a derived class to perform custom work
    /// on the endpoint.
    /// </summary>
    /// <param name="endpoint"></param>
    public virtual void OnEndpointCreated(ServiceEndpoint endpoint) { }

    /// <summary>
    /// Called after this ServiceHost has been initially constructed to allow for furthe configuration.
    /// </summary>
    public virtual void OnServiceHostCreated(ServiceHost host) { }
  }
}

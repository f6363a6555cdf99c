/*
 * Builds and opens a WCF channel to a named service for subclasses that choose the binding and
 * address. Setup first looks for a configuration-file endpoint named by GetConfigKey, then falls
 * back to a binding and address built in code. The factory is then configured, announced to an
 * optional composed ServiceProxyEvents handler, and used to create and open the channel. Any
 * failure comes out as an EntityServerConnectionException.
 */
using System;
using FensaFen.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel
{
  internal abstract class WcfProxy<TContract> where TContract : class
  {
    ServiceProxyEvents _eventHandler;

    protected abstract Boolean TryConfig();
    protected abstract String GetServiceAddress();
    protected abstract Binding GetBinding(String scheme);
    protected abstract void ConfigureFactory(ChannelFactory<TContract> factory);

    /// <summary>
    /// ServiceName is set before GetServiceMoniker runs because the default moniker is derived from
    /// it. ServiceKey is assigned only afterwards, so a moniker override cannot depend on the key.
    /// </summary>
    public WcfProxy(String serviceName, String serviceKey = null, Boolean delayedCreation = false)
    {
      ServiceName = serviceName;
      ServiceMoniker = GetServiceMoniker();
      ServiceKey = serviceKey;

      // With delayedCreation, the subclass must call CreateProxy itself. DuplexProxy does this
      // after storing its callback, which CreateChannelFactory needs.
      if (!delayedCreation)
      {
        Proxy = CreateProxyCore();
      }
    }

    public void CreateProxy()
    {
      Proxy = CreateProxyCore();
    }

    public String ServiceName
    {
      get;
      private set;
    }

    public String ServiceMoniker
    {
      get;
      private set;
    }

    public String ServiceKey
    {
      get;
      private set;
    }

    public TContract Proxy
    {
      get;
      private set;
    }

    public String EndpointAddress
    {
      get;
      private set;
    }

    public virtual Boolean SupportSyncOpen
    {
      get { return true; }
    }

    private TContract CreateProxyCore()
    {
      TContract proxy = null;
      ChannelFactory<TContract> factory = null;

      // A subclass returns false here to skip the configuration file and go straight to
      // programmatic setup.
      if (TryConfig())
      {
        String configKey = GetConfigKey();
        try
        {
          TraceFns.WriteLine("Trying automatic configuration of " + configKey);

          // An InvalidOperationException here is traced and swallowed, so factory stays null and
          // programmatic configuration is used instead.
          factory = CreateChannelFactory(configKey);
        }
        catch (InvalidOperationException iox)
        {
          // No binding for this configuration - Default to programmatic configuration
          TraceFns.WriteLine(iox.Message);
        }
      }

      // Configure proxy if no config exists or the configuration failed.
      try
      {
        // Factory is still null when TryConfig returned false or when the configured endpoint
        // could not be loaded.
        if (factory == null)
        {
          String msg = "Trying programmatic configuration of " + ServiceMoniker;
          if (!String.IsNullOrEmpty(ServiceKey))
          {
            msg += " using ServiceKey '" + ServiceKey + "'";
          }

          TraceFns.WriteLine(msg);

          var uri = new Uri(GetServiceAddress());
          Binding binding = GetBinding(uri.Scheme);
          EndpointAddress address = new EndpointAddress(uri);
          factory = CreateChannelFactory(binding, address);
        }

        // Factory setup and the two notifications run before CreateChannel, so their changes apply
        // to the channel that is produced.
        ConfigureFactory(factory);

        OnEndpointCreated(factory.Endpoint);

        OnFactoryCreated(factory);

        proxy = factory.CreateChannel();
        // When SupportSyncOpen is true, the channel is opened now, so connection errors surface
        // here and are wrapped below.
        if (SupportSyncOpen)
        {
          ICommunicationObject commObj = proxy as ICommunicationObject;
          commObj.Open();
        }

        // EndpointAddress is recorded only after creation succeeds. If creation fails, it keeps
        // any earlier value.
        EndpointAddress = factory.Endpoint.Address.Uri.AbsoluteUri;
        TraceFns.WriteLine(String.Format("Created proxy to {0} using Uri {1}", ServiceMoniker, EndpointAddress));
      }
      catch (UriFormatException uix)
      {
        // The message calls GetServiceAddress again, and that address is the one that failed to
        // parse.
        String msg = "Communications with the service '" +
          ServiceMoniker +
          "' cannot be started because the Uri of '" +
          GetServiceAddress() +
          "' is invalid.  If running in Visual Studio, make sure that the web application project is the startup project. Otherwise, check the ObjectServer attributes in the fensafen.configuration.";
        throw new EntityServerConnectionException(msg, uix);
      }
      catch (Exception x)
      {
        TraceFns.WriteLine(x.Message);
        throw new EntityServerConnectionException(
          "Communications with the service '" +
          ServiceMoniker +
          "' using Uri of '" +
          GetServiceAddress() +
          " cannot be started.  See the internal exception for more information.", x);
      }

      return proxy;
    }

    /// <summary>
    /// For example, ServiceKey "A" with moniker "Svc" gives "A_Svc". A null or empty key gives just
    /// "Svc".
    /// </summary>
    protected virtual String GetConfigKey()
    {
      if (!String.IsNullOrEmpty(ServiceKey))
      {
        return String.Format("{0}_{1}", ServiceKey, ServiceMoniker);
      }
      else
      {
        return ServiceMoniker;
      }
    } 

    protected virtual String GetServiceMoniker()
    {
      return RemoteServiceFns.GetServiceMoniker(ServiceName);
    }

    protected virtual ChannelFactory<TContract> CreateChannelFactory(String configName)
    {
      return new ChannelFactory<TContract>(configName);
    }

    protected virtual ChannelFactory<TContract> CreateChannelFactory(Binding binding, EndpointAddress address)
    {
      return new ChannelFactory<TContract>(binding, address);
    }

    protected virtual void OnEndpointCreated(ServiceEndpoint endpoint)
    {
      ServiceProxyEventHandler.OnEndpointCreated(endpoint);
    }

    protected virtual void OnFactoryCreated(ChannelFactory<TContract> factory)
    {
      ServiceProxyEventHandler.OnFactoryCreated(factory);
    }

    /// <summary>
    /// The handler is looked up from CompositionHost on first use, then cached and reused by both
    /// notifications.
    /// </summary>
    ServiceProxyEvents ServiceProxyEventHandler
    {
      get
      {
        if (_eventHandler == null)
        {
          _eventHandler = CompositionHost.Instance.GetExportedInstance<ServiceProxyEvents>(true,
             ImportCardinality.ZeroOrOne,
             CreationPolicy.Any);
        }

        return _eventHandler;
      }
    }
  }
}

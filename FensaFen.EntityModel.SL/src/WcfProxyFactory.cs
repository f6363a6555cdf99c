/*
 * GetProxy builds a DefaultClientProxy and returns its channel and endpoint address. WcfProxy
 * builds a channel factory from named client configuration when TryConfig allows, and otherwise
 * from a programmatic binding and address. It then lets the subclass configure the factory, raises
 * endpoint and factory events through an exported ServiceProxyEvents, creates the channel, opens
 * it synchronously when supported and records the address. Errors in the main creation path are
 * wrapped in EntityServerConnectionException.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  internal static class WcfProxyFactory {
    /// <summary>
    /// The proxy is created in the constructor, so the address is already set when it is read here.
    /// </summary>
    public static TContract GetProxy<TContract>(string serviceName, out string address) where TContract : class {
      var cp = new DefaultClientProxy<TContract>(serviceName);
      address = cp.EndpointAddress;
      return cp.Proxy;
    }
  }

  internal abstract class WcfProxy<TContract> where TContract : class {
    private ServiceProxyEvents _eventHandler;

    public WcfProxy(string serviceName) : this(serviceName, false) {}
    /// <summary>
    /// ServiceMoniker must be computed before CreateProxyCore, which uses it as the configuration
    /// name and in messages; with delayedCreation, Proxy and EndpointAddress stay null until
    /// CreateProxy is called.
    /// </summary>
    public WcfProxy(string serviceName, Boolean delayedCreation) {
      this.ServiceName = serviceName;
      this.ServiceMoniker = GetServiceMoniker();
      if (!delayedCreation) this.Proxy = this.CreateProxyCore();
    }

    public void CreateProxy() {
      this.Proxy = this.CreateProxyCore();
    }

    public string ServiceName {get; private set;}
    public string ServiceMoniker {get; private set;}
    public TContract Proxy {get; private set;}
    public string EndpointAddress {get; private set;}
    public virtual Boolean SupportSyncOpen { get { return true; } }
    protected abstract Boolean TryConfig();
    protected abstract String GetServiceAddress();
    protected abstract Binding GetBinding(string scheme);
    protected abstract void ConfigureFactory(ChannelFactory<TContract> factory);

    private TContract CreateProxyCore() {
      TContract proxy = null;
      ChannelFactory<TContract> factory = null;

      if (this.TryConfig()) {
        try {
          TraceFns.WriteLine("Trying automatic configuration of " + this.ServiceMoniker);
          factory = CreateChannelFactory(this.ServiceMoniker);
        } catch (InvalidOperationException ex) {
          TraceFns.WriteLine(ex.Message);
        }
      }

      try {
        if (factory == null) {
          TraceFns.WriteLine("Trying programmatic configuration of " + this.ServiceMoniker);
          var uri = new Uri(GetServiceAddress());
          Binding binding = GetBinding(uri.Scheme);
          var svcAddr = new EndpointAddress(uri);
          factory = CreateChannelFactory(binding, svcAddr);
        }

        // Runs before the events so handlers see the subclass's settings.
        ConfigureFactory(factory);

        // Event to customize endpoint or channel factory.
        this.OnEndpointCreated(factory.Endpoint);
        this.OnFactoryCreated(factory);

        proxy = factory.CreateChannel();
        // SupportSyncOpen is true unless overridden; the channel is opened here only in that case.
        if (this.SupportSyncOpen) {
          var co = proxy as ICommunicationObject;
          co.Open();
        }
        this.EndpointAddress = factory.Endpoint.Address.Uri.AbsoluteUri;

        TraceFns.WriteLine(String.Format("Created proxy to {0} using Uri {1}", this.ServiceMoniker, this.EndpointAddress));

      } catch (UriFormatException ex) {
        var message = "Communications with the service '" + this.ServiceMoniker
          + "' cannot be started because the Uri of '" + this.GetServiceAddress()
          + "' is invalid.  If running in Visual Studio, make sure that the web application project is the startup project."
          + " Otherwise, check the ObjectServer attributes in the fensafen.configuration.";
        throw new EntityServerConnectionException(message, ex);

      } catch (Exception ex) {
        TraceFns.WriteLine(ex.Message);
        throw new EntityServerConnectionException("Communications with the service '" + this.ServiceMoniker
          + "' using Uri of '" + this.GetServiceAddress() + " cannot be started.  See the internal exception for more information.", ex);
      }

      return proxy;

    }

    protected virtual string GetServiceMoniker() {
      return RemoteServiceFns.GetServiceMoniker(this.ServiceName);
    }

    protected virtual ChannelFactory<TContract> CreateChannelFactory(string configName) {
      return new ChannelFactory<TContract>(configName);
    }

    protected virtual ChannelFactory<TContract> CreateChannelFactory(Binding binding, EndpointAddress address) {
      return new ChannelFactory<TContract>(binding, address);
    }

    /// <summary>
    /// Resolved through composition on first use and cached for this proxy instance.
    /// </summary>
    private ServiceProxyEvents ServiceProxyEventHandler {
      get {
        if (_eventHandler == null) {
          _eventHandler = CompositionHost.Instance.GetExportedInstance<ServiceProxyEvents>(true);
        }
        return _eventHandler;
      }
    }

    protected virtual void OnEndpointCreated(ServiceEndpoint endpoint) {
      this.ServiceProxyEventHandler.OnEndpointCreated(endpoint);
    }

    protected virtual void OnFactoryCreated(ChannelFactory<TContract> factory) {
      this.ServiceProxyEventHandler.OnFactoryCreated(factory);
    }

  }

  internal class DefaultClientProxy<TContract> : WcfProxy<TContract> where TContract : class {
    public DefaultClientProxy(string serviceName) : base(serviceName) { }

    protected override Boolean TryConfig() {
      return XapFns.IsClientConfigPresent;
    }

    protected override string GetServiceAddress() {
      string epAddr = this.ServiceName;
      // Adds ".svc" when it does not appear anywhere in the name: "Orders" becomes "Orders.svc",
      // while "Orders.svc" stays unchanged.
      if (this.ServiceName.IndexOf(".svc") < 0) epAddr += ".svc";
      return RemoteServiceFns.GetServiceAddress(epAddr, true);
    }

    protected override Binding GetBinding(string scheme) {
      return RemoteServiceFns.GetDefaultSilverlightBinding(scheme);
    }

    /// <summary>
    /// No extra factory configuration for the default proxy.
    /// </summary>
    protected override void ConfigureFactory(ChannelFactory<TContract> factory) { }
  }
}

using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition;


using FensaFen.Core.Reflection;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Turns server exceptions into WCF faults, letting a composed interceptor replace the exception
  /// first.
  /// </summary>
  class EntityServerErrorHandler : IErrorHandler {
    public EntityServerErrorHandler(ErrorHandlerActivationContext context) {
      _context = context;
    }

    public bool HandleError(Exception error) {
      // Returning false leaves session handling to WCF's default behavior.
      return false;
    }

    private EntityServerErrorInterceptor Interceptor {
      get {
        if (_interceptor == null) {
          // ZeroOrOne means no interceptor may be exported; the null then makes OnError throw, and
          // that exception is swallowed below.
          _interceptor = CompositionHost.Instance.GetExportedInstance<EntityServerErrorInterceptor>(true, ImportCardinality.ZeroOrOne, CreationPolicy.Any, _context.CompositionContext);
        }
        return _interceptor;
      }
    }

    public void ProvideFault(Exception error, MessageVersion version, ref Message msg) {

      var eventArgs = new ErrorInterceptorArgs(error);

      try {
        // Interceptor failures are ignored so they never mask the original error.
        Interceptor.OnError(eventArgs);
      } catch { }
      // possible that they have still not created a new exception or nulled the original
      if (eventArgs.Exception == null) {
        eventArgs.Exception = error;
      }

      // Fault exceptions pass through unchanged so WCF serializes them as they are, keeping login
      // faults intact.
      if (eventArgs.Exception is FaultException) {
        return; // assume this is already serailizable, in particular do not convert login faults.
      }

      MessageFault messageFault = CreateMessageFault(eventArgs.Exception);
      msg = Message.CreateMessage(version, messageFault, null);
    }

    private MessageFault CreateMessageFault(Exception e) {

      // use wrap because it will convert known security exceptions to one of ours.
      var ese = EntityServerException.Wrap(e, true);

      // Login failures become LoginFault, every other error becomes EntityServerFault, matching
      // the declared fault contracts.
      if (ese is LoginException) {
        var loginFault = ((LoginException)ese).CreateFault();
        var fex = new FaultException<LoginFault>(loginFault, ese.Message);
        return fex.CreateMessageFault();
      } else {
        var fault = ese.CreateFault();
        var fex = new FaultException<EntityServerFault>(fault, fault.Message);
        return fex.CreateMessageFault();
      }
    }

    private EntityServerErrorInterceptor _interceptor;
    private ErrorHandlerActivationContext _context;
  }

  /// <summary>
  /// This allows end user composable type factories to be used.
  /// </summary>
  public class ErrorHandlerActivationContext {
    public ErrorHandlerActivationContext() {

    }

    public ErrorHandlerActivationContext(string dataSourceExtension, CompositionContext compositionContext) {
      DataSourceExtension = dataSourceExtension;
      CompositionContext = compositionContext;
    }

    /// <summary>
    /// Gets or sets the data source extension.
    /// </summary>
    /// <value>The data source extension.</value>
    public string DataSourceExtension { get; set; }

    /// <summary>
    /// Gets or sets the composition context.
    /// </summary>
    /// <value>The composition context.</value>
    public CompositionContext CompositionContext { get; set; }
  
  }
}

using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Security {
  // Handles checking if an EntityServer is connected and establishes the login dialog to be used if necessary.

  /// <summary>
  /// The <see cref="Authenticator"/> is responsible for handling the authentication process, 
  /// e.g. obtaining authentication credentials from users through some form of UI, 
  /// invoking logic to validate these credentials, etc.
  /// </summary>
  /// <remarks>
  /// The <c>Authenticator</c> is a singleton service. It has a static method 
  /// <see cref="FensaFen.EntityModel.Security.Authenticator.Instance"/> that you use to get a 
  /// reference to the singleton.
  /// </remarks>
  public class Authenticator {

    private Authenticator() { }

    /// <summary>
    /// The singleton instance of the <see cref="Authenticator"/>.
    /// </summary>
    public static Authenticator Instance = new Authenticator();

    /// <summary>
    /// The default <see cref="IAuthenticationContext"/>. You may set this context if you
    /// wish to be able to query the context for authentication information.
    /// In particular, the application may find any information it added via
    /// <see cref="IAuthenticationContext"/>.ExtendedPropertyMap.
    /// </summary>
    public IAuthenticationContext DefaultAuthenticationContext { get; set; }

    private AsyncOpManager _asyncOpManager;

    /// <summary>
    /// Immediately login to the ObjectServer associated with the specified credential in a synchronous manner.
    /// </summary>    
    /// <param name="credential">
    /// The credential to use to login to the <c>ObjectServer</c>. If omitted, no explicit login will be attempted and the system will
    /// make an implicit login attempt the next time it attempts communication with the server.
    /// </param>    
    /// <param name="options">
    /// Optional <see cref="LoginOptions"/>.  DataSourceExtension and CompositionContext name
    /// may be provided to help locate the correct ObjectServer (EntityServerProxy).
    /// UsesDistributedEntityService will indicate whether to use the distributed or reference EntityServer, 
    /// which can be helpful in location the correct EntityServer service address.  
    /// </param>    
    /// <returns>An <see cref="IAuthenticationContext"/> if a login has been sucessful. <br />
    /// An <see cref="System.Exception"/> will be thrown to halt execution 
    /// if the login is not successful. 
    /// </returns>
    public IAuthenticationContext Login(ILoginCredential credential = null, LoginOptions options = null) {
      // Only the server call differs between the login overloads; connecting, setting the thread
      // principal and building the context are shared in LoginCore.
      Func<EntityServerProxy, SessionBundle> loginFunc = es => es.Login(credential);
      return LoginCore(loginFunc, options);
    }

    /// <summary>
    /// Immediately login to the ObjectServer associated with the supplied sessionKey in a synchronous manner.
    /// </summary>    
    /// <param name="sessionKey">
    /// The sessionKey to use to login to the <c>ObjectServer</c>.
    /// </param>    
    /// <param name="options">
    /// Optional <see cref="LoginOptions"/>.  DataSourceExtension and CompositionContext name
    /// may be provided to help locate the correct ObjectServer (EntityServerProxy).
    /// UsesDistributedEntityService will indicate whether to use the distributed or reference EntityServer, 
    /// which can be helpful in location the correct EntityServer service address.  
    /// </param>    
    /// <returns>An <see cref="IAuthenticationContext"/> if a login has been sucessful. <br />
    /// An <see cref="System.Exception"/> will be thrown to halt execution 
    /// if the login is not successful. 
    /// </returns>
    public IAuthenticationContext Login(Guid sessionKey, LoginOptions options = null) {
      Func<EntityServerProxy, SessionBundle> loginFunc = es => es.LoginSession(sessionKey);
      return LoginCore(loginFunc, options);
    }

    /// <summary>
    /// Login asynchronously to the ObjectServer associated with the specified credential.
    /// </summary>
    /// <param name="credential">
    /// The credential to use to login to the <c>ObjectServer</c>.
    /// </param>
    /// <param name="options">
    /// Optional <see cref="LoginOptions"/> used to locate the correct ObjectServer (EntityServerProxy).
    /// </param>
    /// <param name="userCallback">
    /// An optional user supplied callback <see cref="System.Delegate"/>.
    /// </param>
    /// <param name="userState">
    /// An optional parameter that will be returned to the user within the callback. 
    /// </param>
    /// <returns>
    /// A <see cref="LoginOperation"/>.
    /// </returns>
    public LoginOperation LoginAsync(ILoginCredential credential = null, LoginOptions options = null, Action<LoginOperation> userCallback = null, object userState = null) {
      var op = new LoginOperation(credential, options, userState, userCallback);
      var processor = new AsyncProcessor<LoginOperation>(op, AsyncOpManager);
      LoginCoreAsync(processor);
      return op;
    }

    /// <summary>
    /// Logout to the ObjectServer associated with the supplied IAuthenticationContext in a synchronous manner.
    /// </summary>    
    /// <param name="context">
    /// The <see cref="IAuthenticationContext"/> to use to login to the <c>ObjectServer</c>.
    /// </param>    
    public void Logout(IAuthenticationContext context) {
      // A null context or one already logged out makes this a no-op, so calling Logout twice is
      // harmless.
      if (context == null || context.LoginState != LoginState.LoggedIn) return;
      Object objOptions = null;
      // The options stored by CreateAC at login pick the same EntityServerProxy the session was
      // opened on.
      context.ExtendedPropertyMap.TryGetValue("Options", out objOptions);
      // There must always be options if context is LoggedIn.
      var options = (LoginOptions) objOptions ?? new LoginOptions();
      var entityServer = EntityServerProxy.GetInstance(options.DataSourceExtension, options.CompositionContextName,
        options.UsesDistributedEntityService, options.ServiceKey);
      // When the proxy is not connected, the server is not called and the context keeps its
      // logged-in state.
      if (!entityServer.IsConnected) return;
      // Logout needs only the session key, so the credential part of the bundle is left empty.
      var sessionBundle = new SessionBundle(context.SessionKey, String.Empty); 
      entityServer.Logout(sessionBundle);
      // The context is cleared only after the server logout returns; if that call throws, the
      // context stays logged in.
      LogoutAC(context);
    }

    /// <summary>
    /// Logout asynchronously from the associated ObjectServer specified by the AuthenticationContext.
    /// </summary>
    /// <param name="context">
    /// The AuthenticationContext.
    /// </param>
    /// <param name="userCallback">
    /// An optional user supplied callback <see cref="System.Delegate"/>.
    /// </param>
    /// <param name="userState">
    /// An optional parameter that will be returned to the user within the callback. 
    /// This might contain any data to which the user wished.
    /// </param>
    /// <returns>
    /// A <see cref="BaseOperation"/>.
    /// </returns>
    /// <remarks>
    /// <para>If you do not assign a callback to this method, you must call either
    /// <see cref="FensaFen.Core.ICompletableAsyncOperation.WaitUntilFinished()"/> or any of its
    /// overloads to make sure that the async operation runs to completion.  If this is not done, 
    /// an application shutdown may abort or terminate the async operation before it completes.
    /// </para>
    /// </remarks>
    public BaseOperation LogoutAsync(IAuthenticationContext context, Action<BaseOperation> userCallback = null, object userState = null) {
      var op = new BaseOperation(userState, userCallback);
      var processor = new AsyncProcessor<BaseOperation>(op, AsyncOpManager);
      LogoutCoreAsync(processor, context);
      return op;
    }

    #region RIA Async Login

    /// <summary>
    /// The processor is returned unstarted, so the caller can keep the LoginOperation before any
    /// callback can fire; the Action must be invoked to begin the login.
    /// </summary>
    internal Tuple<LoginOperation, Action> LoginAsync(ILoginCredential credential, Func<IAuthenticationContext> getContext, LoginOptions options,
                                                     Action<LoginOperation> userCallback, object userState) {
      var op = new LoginOperation(credential, options, userState, userCallback);
      var processor = new AsyncProcessor<LoginOperation>(op, AsyncOpManager);
      Action executeProcessor = () => LoginCoreAsync(processor, getContext);
      // Must delay execution to allow caller to grab handle to LoginOperation.
      return Tuple.Create(op, executeProcessor);
    }

    #endregion

    #region Async Pattern

    internal IAsyncResult BeginLogin(ILoginCredential credential, LoginOptions options,
        AsyncCallback asyncCallback, object userState) {     
      var op = new LoginOperation(credential, options, userState, null);
      var processor = new AsyncProcessor<LoginOperation>(op, asyncCallback, op.UserState,
          AsyncOpManager);
      LoginCoreAsync(processor);
      return processor.AsyncResult;
    }

    /// <summary>
    /// Throws if result did not come from BeginLogin, since the cast and the LoginEventArgs lookup
    /// are not checked.
    /// </summary>
    internal IAuthenticationContext EndLogin(IAsyncResult result) {
      var asyncResult = result as AsyncResult;
      var args = asyncResult.End().AsyncArgs as LoginEventArgs;
      return args.AuthenticationContext;
    }

    internal IAsyncResult BeginLogout(IAuthenticationContext context, AsyncCallback asyncCallback, Object userState) {
      var op = new BaseOperation(userState, null);
      var processor = new AsyncProcessor<BaseOperation>(op, asyncCallback, op.UserState,
          AsyncOpManager);
      LogoutCoreAsync(processor, context);
      return processor.AsyncResult;
    }

    internal void EndLogout(IAsyncResult result) {
      var asyncResult = result as AsyncResult;
      asyncResult.End();
    }

    #endregion

    #region Private core methods

    /// <summary>
    /// Unlike the async path, a failure in Connect or in the login call propagates as an exception
    /// to the caller.
    /// </summary>
    private IAuthenticationContext LoginCore(Func<EntityServerProxy, SessionBundle> loginFunc, LoginOptions options = null) {
      // With no options, a default LoginOptions chooses the proxy by configuration, with a null
      // extension, context name and service key.
      var lo = options ?? new LoginOptions();
      var entityServer = EntityServerProxy.GetInstance(lo.DataSourceExtension, lo.CompositionContextName,
        lo.UsesDistributedEntityService, lo.ServiceKey);
      if (!entityServer.IsConnected) {
        entityServer.Connect(ConnectAction.All);
      }
      var sessionBundle = loginFunc(entityServer);
      // The current thread principal is replaced only when the server returned a non-null
      // principal.
      SetThreadPrincipal(sessionBundle.Principal);
      return CreateAC(sessionBundle, lo);
    }

    private void LoginCoreAsync(AsyncProcessor<LoginOperation> processor, Func<IAuthenticationContext> getContext = null, bool checkConnected = true) {
      var lo = processor.Args.TypedEventArgs.LoginOptions;
      var entityServer = EntityServerProxy.GetInstance(lo.DataSourceExtension, lo.CompositionContextName,
          lo.UsesDistributedEntityService, lo.ServiceKey);
      // When getContext yields an already logged-in context, the operation is marked as completed
      // synchronously with that context.
      processor.PreAction = op => {
        if (op.HasError) return op;
        var ac = getContext == null ? null : getContext();
        if (ac != null && ac.LoginState == LoginState.LoggedIn) {
          op.TypedEventArgs.AuthenticationContext = ac;
          op.TypedEventArgs.CompletedSynchronously = true;
        }
        return op;
      };
      processor.AsyncAction = op => {
        // This runs in the background, so the server login does not block the caller.
        var sb = entityServer.Login(op.TypedEventArgs.LoginCredential);
        op.TypedEventArgs.AuthenticationContext = CreateAC(sb, lo);
        return op;
      };
      processor.PostAction = op => {
        // A failed or cancelled login leaves the thread principal unchanged.
        if (op.Error != null || op.Cancelled) return op;
        SetThreadPrincipal(op.TypedEventArgs.AuthenticationContext.Principal);
        return op;
      };
      // The login is chained behind the async connect. A connect error is copied onto the login
      // operation, which still executes so that its callback reports the failure.
      if (checkConnected && !entityServer.IsConnected) {
        // connect is async.
        var bop = new BaseOperation(null, cop => {
          if (cop.HasError) {
            processor.AsyncArgs.Error = cop.Error;
            processor.Execute();
          }
          else {
            // trigger login execution.
            processor.Execute();
          }
        });
        ConnectCoreAsync(entityServer, bop);
      }
      else {
        processor.Execute();
      }
    }

    /// <summary>
    /// Connecting runs in three phases matching the processor stages. An exception in the first or
    /// last phase is stored on WorkState instead of thrown, and a stored error skips the later
    /// phases.
    /// </summary>
    private void ConnectCoreAsync(EntityServerProxy entityServer, BaseOperation bop) {
      new AsyncProcessor<BaseOperation>(bop, AsyncOpManager) {
        PreAction = op => {
          try {
            entityServer.Connect(ConnectAction.PreAction);
          }
          catch (Exception ex) {
            op.AsyncArgs.WorkState.Error = ex;
          }
          return op;
        },
        AsyncAction = op => {
          if (op.AsyncArgs.WorkState.Error == null) {
            entityServer.Connect(ConnectAction.AsyncAction);
          }
          return op;
        },
        PostAction = op => {
          if (op.Error == null && op.AsyncArgs.WorkState.Error == null) {
            try {
              entityServer.Connect(ConnectAction.PostAction);
            }
            catch (Exception ex) {
              op.AsyncArgs.WorkState.Error = ex;
            }
          }
          return op;
        }
      }.Execute();
    }

    private void LogoutCoreAsync(AsyncProcessor<BaseOperation> processor, IAuthenticationContext context) {
      Object objOptions = null;
      if (context != null) {
        context.ExtendedPropertyMap.TryGetValue("Options", out objOptions);
      }
      // There must always be options if context is LoggedIn.
      var options = (LoginOptions)objOptions ?? new LoginOptions();
      var entityServer = EntityServerProxy.GetInstance(options.DataSourceExtension, options.CompositionContextName,
        options.UsesDistributedEntityService, options.ServiceKey);
      processor.PreAction = op => {
        // Marking the operation as completed synchronously makes the server logout in AsyncAction
        // run only for a logged-in context on a connected proxy.
        op.AsyncArgs.CompletedSynchronously = (context == null || context.LoginState != LoginState.LoggedIn || !entityServer.IsConnected);
        return op;
      };
      processor.AsyncAction = op => {
        var sb = new SessionBundle(context.SessionKey, String.Empty);
        entityServer.Logout(sb);
        return op;
      };
      processor.PostAction = op => {
        // The context is cleared even when the server call failed or was skipped, unlike the
        // synchronous Logout.
        if (context != null) {
          LogoutAC(context);
        }
        return op;
      };
      processor.Execute();
    }


    /// <summary>
    /// Logout relies on the "Options" key to find the proxy again, so it must stay in the map.
    /// </summary>
    private IAuthenticationContext CreateAC(SessionBundle sb, LoginOptions lo) {
      var map = new Dictionary<String, Object>();
      map.Add("Options", lo);                                   // Provided LoginOptions
      map.Add("EncryptedCredential", sb.EncryptedCredential);   // Result from AuthManager
      return new AuthenticationContext(sb.SessionKey, sb.Principal, map);
    }

    private void LogoutAC(IAuthenticationContext context) {
      var ac = context as AuthenticationContext;
      if (ac != null) {
        ac.Clear();
      }
    }

    /// <summary>
    /// Failures when assigning Thread.CurrentPrincipal are ignored, so login still succeeds even if
    /// the principal cannot be set.
    /// </summary>
    internal static void SetThreadPrincipal(IPrincipal principal) {
      if (principal == null) return;
      try {
        Thread.CurrentPrincipal = principal;
      }
      catch { }
    }

    #endregion


    /// <summary>
    /// The manager is created on first use without locking, so concurrent first calls may each
    /// create one.
    /// </summary>
    private AsyncOpManager AsyncOpManager {
      get {
        if (_asyncOpManager == null) {
          _asyncOpManager = new AsyncOpManager(null);
        }
        return _asyncOpManager;
      }
    }

  }

}

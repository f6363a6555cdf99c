/*
 * Runs login and logout against an EntityServerProxy chosen from LoginOptions, each as an
 * AsyncProcessor whose PreAction, AsyncAction and PostAction are set before Execute is called.
 * Public methods return the operation for callback use, the Begin/End pair exposes the processor's
 * IAsyncResult, and the internal LoginAsync hands back the operation with a deferred action that
 * starts the login later. Login first connects the server when it is not connected; logout finds
 * the same server through the LoginOptions that login stored in the context's ExtendedPropertyMap.
 * All operations share one lazily created AsyncOpManager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Security.Principal;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Linq;


namespace FensaFen.EntityModel.Security {
  public class Authenticator {
    /// <summary>
    /// Shared instance; the constructor is private, so this is the only Authenticator outside code
    /// can obtain.
    /// </summary>
    public static Authenticator Instance = new Authenticator();

    private AsyncOpManager _asyncOpManager;

    Authenticator() {
    }

    public IAuthenticationContext DefaultAuthenticationContext { get; set; }

    /// <param name="credential"> <see cref="ILoginCredential"/></param>
    /// <param name="options">
    /// <see cref="LoginOptions"/>
    /// </param>
    /// <param name="userCallback"> A callback <see cref="Action{TEntityQueriedArgs}"/> that will be called when this operation completes.
    /// A typical implementation might look like:
    /// <code>
    /// em.FetchEntitiesAsync(query, fop => { if (fop.HasError) MessageBox.Show(fop.Error.Message); });
    /// </code>
    /// </param><param name="userState">This parameter will be included with the return from this method, as the UserState property.</param>
    public LoginOperation LoginAsync(ILoginCredential credential = null, LoginOptions options = null,
      Action<LoginOperation> userCallback = null, object userState = null) {

      var op = new LoginOperation(credential, options, userState, userCallback);
      var processor = new AsyncProcessor<LoginOperation>(op, this.AsyncOpManager);
      LoginCoreAsync(processor);
      return op;
    }

    /// <param name="userCallback"> A callback <see cref="Action{TEntityQueriedArgs}"/> that will be called when this operation completes.
    /// A typical implementation might look like:
    /// <code>
    /// em.FetchEntitiesAsync(query, fop => { if (fop.HasError) MessageBox.Show(fop.Error.Message); });
    /// </code>
    /// </param><param name="userState">This parameter will be included with the return from this method, as the UserState property.</param>
    public BaseOperation LogoutAsync(IAuthenticationContext context, Action<BaseOperation> userCallback = null, object userState = null) {
      var op = new BaseOperation(userState, userCallback);
      var processor = new AsyncProcessor<BaseOperation>(op, this.AsyncOpManager);
      LogoutCoreAsync(processor, context);
      return op;
    }

    // call from AuthMgr where we are doing our own asyncOp scheduler
    internal Tuple<LoginOperation,Action> LoginAsync(ILoginCredential credential, Func<IAuthenticationContext> getContext, LoginOptions options,  Action<LoginOperation> userCallback, object userState) {

      // Nothing runs yet: the caller decides when to invoke the returned action, and getContext
      // lets an already logged-in context satisfy the login.
      var op = new LoginOperation(credential, options, userState, userCallback);
      var processor = new AsyncProcessor<LoginOperation>(op, this.AsyncOpManager);
      Action postOpAction = () => LoginCoreAsync(processor, getContext);
      return Tuple.Create(op, postOpAction);
    }

    internal IAsyncResult BeginLogin(ILoginCredential credential, LoginOptions options, AsyncCallback asyncCallback, object userState) {
      var op = new LoginOperation(credential, options, userState, null);
      // The processor carries the AsyncCallback and user state instead of an operation callback,
      // so completion is reported through processor.AsyncResult.
      var processor = new AsyncProcessor<LoginOperation>(op, asyncCallback, op.UserState, this.AsyncOpManager);
      LoginCoreAsync(processor);
      return processor.AsyncResult;
    }

    internal IAuthenticationContext EndLogin(IAsyncResult result) {
      // Expects the IAsyncResult returned by BeginLogin; the AsyncArgs of the object returned by
      // End are cast to LoginEventArgs to reach the context.
      var ar = result as AsyncResult;
      var loginArgs = ar.End().AsyncArgs as LoginEventArgs;
      return loginArgs.AuthenticationContext;
    }

    internal IAsyncResult BeginLogout(IAuthenticationContext context, AsyncCallback asyncCallback, object userState) {
      var op = new BaseOperation(userState, null);
      var processor = new AsyncProcessor<BaseOperation>(op, asyncCallback, op.UserState, this.AsyncOpManager);
      LogoutCoreAsync(processor, context);
      return processor.AsyncResult;
    }

    internal void EndLogout(IAsyncResult result) {
      var ar = result as AsyncResult;
      ar.End();
    }

    private void LoginCoreAsync(AsyncProcessor<LoginOperation> processor, Func<IAuthenticationContext> getContext = null, bool checkConnected = true) {
      var loginOptions = processor.Args.TypedEventArgs.LoginOptions;
      // The proxy is resolved from the options before any phase runs, so all three actions and the
      // connect step use the same instance.
      var entityServer = EntityServerProxy.GetInstance(loginOptions.DataSourceExtension,  loginOptions.CompositionContextName,  loginOptions.UsesDistributedEntityService,  loginOptions.ServiceKey);

      processor.PreAction = op => {
        // An error already set, such as one copied from a failed connect, is passed through
        // unchanged.
        if (op.HasError) return op;

        var context = (getContext == null) ? null : getContext();
        // Only a context that is already logged in is reused; its args are then marked
        // CompletedSynchronously.
        if (context != null && context.LoginState == LoginState.LoggedIn) {
          op.TypedEventArgs.AuthenticationContext = context;
          op.TypedEventArgs.CompletedSynchronously = true;
        }
        return op;
      };

      processor.AsyncAction = op => {
        var sb = entityServer.Login(op.TypedEventArgs.LoginCredential);
        // The new context keeps these options, which LogoutCoreAsync later reads to reach the same
        // server.
        op.TypedEventArgs.AuthenticationContext = CreateAC(sb, loginOptions);
        return op;
      };

      processor.PostAction = op => {
        // The thread principal is set only after a login that neither failed nor was cancelled.
        if (op.Error != null || op.Cancelled) return op;
        SetThreadPrincipal(op.TypedEventArgs.AuthenticationContext.Principal);
        return op;
      };

      // When a connection is needed, login waits for the connect operation; a connect error is
      // copied to the login args before Execute, so the login's PreAction sees it.
      if (checkConnected && !entityServer.IsConnected) {
        Action<BaseOperation> completedCallback = cop => {
          if (cop.HasError) {
            processor.AsyncArgs.Error = cop.Error;
            processor.Execute();
          } else {
            processor.Execute();
          }
        };
        var connectOp = new BaseOperation(null, completedCallback);
        ConnectCoreAsync(entityServer, connectOp);
      } else {
        processor.Execute();
      }
    }
    
    private void ConnectCoreAsync(EntityServerProxy entityServer, BaseOperation bop) {
      
      // Connects in three phases matching the processor's own; a failure in one phase is stored in
      // WorkState.Error and the later phases skip their Connect call.
      new AsyncProcessor<BaseOperation>(bop, this.AsyncOpManager) {
        PreAction = op => {
          try {
            entityServer.Connect(ConnectAction.PreAction);
          } catch (Exception e) {
            op.AsyncArgs.WorkState.Error = e;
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
            } catch (Exception e) {
              op.AsyncArgs.WorkState.Error = e;
            }
          }
          return op;
        }
      }.Execute();
    }

    private void LogoutCoreAsync(AsyncProcessor<BaseOperation> processor, IAuthenticationContext context) {
      object cacheOptions = null;
      if (context != null) {
        // The options saved under this key at login select the server; without them a default
        // LoginOptions is used.
        context.ExtendedPropertyMap.TryGetValue("Options", out cacheOptions);
      }
      var loginOptions = (LoginOptions) cacheOptions ?? new LoginOptions(null, null, EntityServiceOption.UseDefaultService, null);
      var entityServer = EntityServerProxy.GetInstance(loginOptions.DataSourceExtension,
                                          loginOptions.CompositionContextName,
                                          loginOptions.UsesDistributedEntityService,
                                          loginOptions.ServiceKey);

      processor.PreAction = op => {
        // Marks CompletedSynchronously when there is no logged-in context or the server is not
        // connected.
        op.AsyncArgs.CompletedSynchronously = context == null || context.LoginState != LoginState.LoggedIn || !entityServer.IsConnected;
        return op;
      };
     
      processor.AsyncAction = op => {
        var sb = new SessionBundle(context.SessionKey, String.Empty);
        entityServer.Logout(sb);
        return op;
      };

      processor.PostAction = op => {
        // Clearing an AuthenticationContext drops its principal, session key and extended
        // properties, so its LoginState becomes LoggedOutMustLoginExplicitly.
        if (context != null) {
          LogoutAC(context);
        }
        return op;
      };
      processor.Execute();
    }

    private IAuthenticationContext CreateAC(SessionBundle sb, LoginOptions lo) {
      var map = new Dictionary<string, object>();
      // Both keys are read back by name; renaming "Options" would break the server lookup in
      // LogoutCoreAsync.
      map.Add("Options", lo);
      map.Add("EncryptedCredential", sb.EncryptedCredential);
      var ac = new AuthenticationContext(sb.SessionKey, sb.Principal, map);
      return ac;
    }

    private void LogoutAC(IAuthenticationContext context) {
      var ac = context as AuthenticationContext;
      if (ac != null) ac.Clear();
    }

    internal static void SetThreadPrincipal(IPrincipal principal) {
    }

    private AsyncOpManager AsyncOpManager {
      get {
        // Created on first use and reused for every operation this instance starts.
        if (_asyncOpManager == null) {
          _asyncOpManager = new AsyncOpManager();
        }
        return _asyncOpManager;
      }
    }
  }
}

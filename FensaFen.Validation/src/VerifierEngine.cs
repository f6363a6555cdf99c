using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Composition;
using System.Resources;
using System.ComponentModel.DataAnnotations;
using FensaFen.Core.Configuration;


namespace FensaFen.Validation {
  /// <summary>
  /// Execution engine that runs a collection of <see cref="Verifier"/>s against instances to be verified.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The verifier engine is responsible for discovering appropriate verifiers for instances to be verified. It also maintains the following configuration settings:
  /// </para>
  /// <para>
  /// 1) a dictionary of local message strings (<see cref="ErrorsResourceManager"/>), from which verifiers can
  /// pull message strings. Verifiers automatically look up their message strings from base to leaf.
  /// </para>
  /// <para>
  /// 2) a composition container that the engine uses to find verifier providers during discovery mode. If no
  /// <see cref="CompositionContext"/> is provided, the default container will be used.
  /// </para>
  /// <para>
  /// 3) a <see cref="DefaultVerifierOptions"/> instance, that provides default configurations for attributes like: <see cref="VerifierOptions.ExecutionModes"/> and <see cref="VerifierOptions.ErrorContinuationMode"/>.
  /// </para>
  /// </remarks>
  public class VerifierEngine {
    public delegate string PropertyNameTranslator(Type type, string propertyName);
    public delegate VerifierErrorContinuationMode VerifierBatchInterceptor(object instance, TriggerContext triggerContext, VerifierContext verifierContext);

    /// <summary>
    /// Static event fired when a new VerifierEngine created. 
    /// </summary>
    /// <remarks>
    /// This event can be useful to 'seed' each new VerifierEngine instance with the
    /// set of verifiers that are common to all engine instances.
    /// </remarks>
    public static event EventHandler<VerifierEngineCreatedEventArgs> VerifierEngineCreated;

    /// <summary>
    /// Instance event fired when the Verifiers in VerifierEngine change.
    /// </summary>
    /// <remarks> This event is fired upon any additon or removal of a Verifier.
    /// </remarks>
    public virtual event EventHandler<VerifiersChangedEventArgs> VerifiersChanged;

    /// <summary>
    /// Executes all of the verifiers associated with the specified instance.
    /// </summary>
    /// <param name="instance">The instance to be verified.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection Execute(object instance) {
      return Execute(instance, null);
    }

    /// <summary>
    /// Executes all of the verifiers associated with the specified instance.
    /// </summary>
    /// <param name="instance">The instance to be verified.</param>
    /// <param name="verifierContext"><see cref="VerifierContext"/> instance associated with this request.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection Execute(object instance, VerifierContext verifierContext) {
      return Execute(instance, null, verifierContext);
    }

    /// <summary>
    /// Executes the specified collection of verfiers.
    /// </summary>
    /// <param name="instance">The instance to be verfified.
    /// </param>
    /// <param name="verifiers">The list of verifiers to be executed against the instance. If null, this will be the list of verifiers returned by calling 'GetVerifiers(instance.GetType())'.</param>
    /// <param name="verifierContext"><see cref="VerifierContext"/> instance associated with this request.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection Execute(object instance, IEnumerable<Verifier> verifiers, VerifierContext verifierContext) {
      // A null instance is rejected before the Enabled check, so the argument error is raised even
      // when the engine is turned off.
      if (instance == null) throw new ArgumentNullException("instance");
      if (!this.Enabled) return new VerifierResultCollection();
      // Passing null for verifiers means "use every verifier for the runtime type". The call
      // discovers verifiers for that type if needed and sorts them. It also turns on the recursion
      // into verifiable children further down.
      var associatedVerifiers = verifiers ?? GetAssociatedVerifiersBase(instance.GetType(), true);
      // Without a caller context, a fresh one is built from the engine defaults. Each top-level
      // call then collects its own results, while nested child calls share this one.
      if (verifierContext == null) verifierContext = new VerifierContext(this.DefaultVerifierOptions.ErrorContinuationMode, this.DefaultCustomContext);
      // A reused context may already hold results from earlier calls. Recording the count here
      // lets only the results added by this call be passed to the instance. For example, if 3
      // results exist and this call adds 2, the instance is told about results 4 and 5 only.
      var startingIndex = verifierContext.VerifierResults == null ? 0 : verifierContext.VerifierResults.Count;
      var verifierResults = this.ExecuteCollection(associatedVerifiers, VerifierExecutionModes.Instance, instance, null, verifierContext);

      // The subset of results that may have just been created. Yes, it is possible that this subset
      // will have been empty before this method was called, in which case this subset will be empty even after this call.
      HandleVerifierResults(instance, verifierResults.Skip(startingIndex), VerifierExecutionModes.Instance);

      // call on any 'children'.
      if (!verifierResults.WasStopped) {
        // Children are visited only when no explicit verifier list was supplied and the last
        // verifier did not stop the batch. Each child runs with the same context, so its results
        // accumulate in the same collection that is returned here.
        var notify = instance as INotifyVerifierResults;
        if (verifiers == null && notify != null) {
          // Unfortunately I don't think we can easily avoid these temp lists, since the first ToList 
          // avoids enumeration issues with the underlying collection and the the second ToList is
          // needed to force the deferred SelectMany to actually execute immediately, so that any
          // VerifierResults will be passed on to the composite.
          notify.GetVerifiableChildren().Cast<object>().SelectMany(o => Execute(o, verifierContext)).ToList();
        }
      }
      // The returned collection is the shared context collection. It can therefore include results
      // from earlier calls and from child instances, not only from this instance.
      return verifierResults;
    }

    /// <summary>
    /// Executes all <see cref="Verifier" />s whose <see cref="VerifierOptions.ExecutionModes" /> include <c>OnAfterSetTriggers</c>.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that was set.</param>
    /// <param name="memberName">The name of member that was set.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    /// <overloads>
    /// Allows VerifierEngine to be called to execute Verifiers after a set operation
    /// has occurred. Primarily intended for use within code generation scenarios - for example,
    /// ADO.NET Entity Framework or LINQ to SQL.
    /// </overloads>
    public VerifierResultCollection ExecuteAfterSet(object triggerItemInstance, string memberName) {
      return this.ExecuteAfterSet(triggerItemInstance, memberName, null);
    }

    /// <summary>
    /// Executes all <see cref="Verifier" />s whose <see cref="VerifierOptions.ExecutionModes" /> include <c>OnAfterSetTriggers</c>.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that was set.</param>
    /// <param name="memberName">The name of member that was set.</param>
    /// <param name="verifierContext"><see cref="VerifierContext"/> instance associated with this request.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection ExecuteAfterSet(object triggerItemInstance, string memberName, VerifierContext verifierContext) {
      // The trigger is keyed on the runtime type of the instance, not the declared type. Subclass
      // triggers are copied from their base entries in UpdateInheritenceChain.
      var triggerItem = new TriggerItem(triggerItemInstance.GetType(), memberName);
      return ExecuteAfterSet(triggerItemInstance, triggerItem, verifierContext);
    }

    /// <summary>
    /// Executes all <see cref="Verifier" />s whose <see cref="VerifierOptions.ExecutionModes" /> include <c>OnAfterSetTriggers</c>.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that was set.</param>
    /// <param name="triggerItem">The TriggerItem that was set.</param>
    /// <param name="verifierContext"><see cref="VerifierContext"/> instance associated with this request.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection ExecuteAfterSet(object triggerItemInstance, TriggerItem triggerItem, VerifierContext verifierContext) {
      // Only the TriggerItem overloads check for null. The string overloads dereference the
      // instance first, so a null there fails with a null reference instead of an argument error.
      if (triggerItemInstance == null) throw new ArgumentNullException("triggerItemInstance");
      if (!this.Enabled) return new VerifierResultCollection();
      if (verifierContext == null) verifierContext = new VerifierContext(this.DefaultVerifierOptions.ErrorContinuationMode, this.DefaultCustomContext);
      // Looking up a trigger runs discovery for the trigger's type first. That way verifiers
      // declared on that type and its bases are registered before the list is read.
      var associatedTriggerVerifiers = this.GetAssociatedVerifiers(triggerItem, true);
      var triggerContext = new TriggerContext(triggerItem, triggerItemInstance, TriggerTiming.AfterSet);
      var verifierResults = ExecuteCollection(associatedTriggerVerifiers, VerifierExecutionModes.OnAfterSetTriggers, triggerItemInstance, triggerContext, verifierContext);
      // Every result in the collection is handed over here, not just the ones added by this call.
      HandleVerifierResults(triggerItemInstance, verifierResults, VerifierExecutionModes.OnAfterSetTriggers);
      return verifierResults;
    }

    /// <summary>
    /// Executes all Verifiers whose ExecutionModes include OnBeforeSetTriggers.
    /// </summary>
    /// <param name="triggerItemInstance">The instance to be set.</param>
    /// <param name="memberName">The name of member to be set.</param>
    /// <param name="proposedValue">The proposed value for the member.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, string memberName, object proposedValue) {
      return this.ExecuteBeforeSet(triggerItemInstance, memberName, proposedValue, null);
    }

    /// <summary>
    /// Executes all Verifiers whose ExecutionModes include OnBeforeSetTriggers.
    /// </summary>
    /// <param name="triggerItemInstance">The instance to be set.</param>
    /// <param name="memberName">The name of member to be set.</param>
    /// <param name="proposedValue">The proposed value for the member.</param>
    /// <param name="verifierContext"><see cref="VerifierContext"/> instance associated with this request.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, string memberName, object proposedValue, VerifierContext verifierContext) {
      var triggerItem = new TriggerItem(triggerItemInstance.GetType(), memberName);
      return ExecuteBeforeSet(triggerItemInstance, triggerItem, proposedValue, verifierContext);
    }

    /// <summary>
    /// Executes all Verifiers whose ExecutionModes include OnBeforeSetTriggers.
    /// </summary>
    /// <param name="triggerItemInstance">The instance to be set.</param>
    /// <param name="triggerItem">The TriggerItem to be set.</param>
    /// <param name="proposedValue">The proposed value for the member.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, TriggerItem triggerItem, object proposedValue) {
      return this.ExecuteBeforeSet(triggerItemInstance, triggerItem, proposedValue, null);
    }
    /// <summary>
    /// Executes all Verifiers whose ExecutionModes include OnBeforeSetTriggers.
    /// </summary>
    /// <param name="triggerItemInstance">The instance to be set.</param>
    /// <param name="triggerItem">The TriggerItem to be set.</param>
    /// <param name="proposedValue">The proposed value for the member.</param>
    /// <param name="verifierContext"><see cref="VerifierContext"/> instance associated with this request.</param>
    /// <returns>A list of VerifierResults, one for each 'failed' validation.</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, TriggerItem triggerItem, object proposedValue, VerifierContext verifierContext) {
      if (triggerItemInstance == null) throw new ArgumentNullException("triggerItemInstance");
      if (!this.Enabled) return new VerifierResultCollection();
      if (verifierContext == null) verifierContext = new VerifierContext(this.DefaultVerifierOptions.ErrorContinuationMode, this.DefaultCustomContext);
      var associatedTriggerVerifiers = this.GetAssociatedVerifiers(triggerItem, true);
      // The proposed value travels only inside the trigger context. Before-set verifiers must read
      // it from there, because the member still holds its old value.
      var triggerContext = new TriggerContext(triggerItem, triggerItemInstance, TriggerTiming.BeforeSet, proposedValue);
      var verifierResults = ExecuteCollection(associatedTriggerVerifiers, VerifierExecutionModes.OnBeforeSetTriggers, triggerItemInstance, triggerContext, verifierContext);
      HandleVerifierResults(triggerItemInstance, verifierResults, VerifierExecutionModes.OnBeforeSetTriggers);
      return verifierResults;
    }


    /// <summary>
    /// Returns true if this VerifierEngine contains the specified Verifier.
    /// </summary>
    /// <param name="verifier">
    /// </param>
    /// <returns></returns>
    public bool ContainsVerifier(Verifier verifier) {
      return this.Verifiers.Contains(verifier);
    }

    /// <summary>
    /// Returns the first <see cref="Verifier"/> that matches the specified predicate.
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public Verifier GetVerifier(Predicate<Verifier> predicate) {
      return this.Verifiers.FirstOrDefault(v => predicate(v));
    }

    /// <summary>
    /// Returns the first <see cref="Verifier"/> that matches the specified <see cref="ApplicableType"/>, <see cref="VerifierType"/> and <c>PropertyName</c>.
    /// </summary>
    /// <remarks>
    /// Note that there is an inherent ambiguity in this approach because verifiers can be applied to other verifiers and there
    /// is no value that uniquely distinguishes one from another. 
    /// </remarks>
    /// <param name="applicableType">May be null</param>
    /// <param name="verifierType">May be null</param>
    /// <param name="propertyName">May be null</param>
    /// <returns></returns>
    public Verifier GetVerifier(Type applicableType, Type verifierType, string propertyName) {
      return this.GetVerifier(this.BuildPredicate(applicableType, verifierType, propertyName));
    }

    /// <summary>
    /// Returns a read only list of all the <see cref="Verifier" />s in this engine.
    /// </summary>
    /// <returns></returns>
    public IList<Verifier> GetVerifiers() {
      return this.CopyIfNeeded(this.Verifiers);
    }

    /// <summary>
    /// Returns a read only list of the <see cref="Verifier" />s associated with a particular <see cref="Type" />.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public IList<Verifier> GetVerifiers(Type type) {
      return this.CopyIfNeeded(this.GetAssociatedVerifiers(type, true));
    }

    /// <summary>
    /// Returns a read only list of all the <see cref="Verifier" />s associated with a particular <see cref="Type" /> and member name.
    /// </summary>
    /// <param name="triggerItem"></param>
    /// <returns></returns>
    public IList<Verifier> GetVerifiers(TriggerItem triggerItem) {
      return this.CopyIfNeeded(this.GetAssociatedVerifiers(triggerItem, true));
    }

    /// <summary>
    /// Returns a read only list of all the <see cref="Verifier" />s that match a predicate.
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public IList<Verifier> GetVerifiers(Predicate<Verifier> predicate) {
      return this.Verifiers.Where(v => predicate(v)).ToList();
    }

    /// <summary>
    /// Returns a read only list of all the <see cref="Verifier" />s that match a predicate.
    /// </summary>
    /// <param name="applicableType"></param>
    /// <param name="verifierType"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public IList<Verifier> GetVerifiers(Type applicableType, Type verifierType, string propertyName) {
      return this.GetVerifiers(this.BuildPredicate(applicableType, verifierType, propertyName));
    }

    /// <summary>
    /// In concurrent mode the lookup methods already return a fresh list. Otherwise a copy is made
    /// so callers never hold the engine's internal list.
    /// </summary>
    private IList<Verifier> CopyIfNeeded(IList<Verifier> verifiers) {
      // in concurrent mode the list is already a copy; otherwise copy it so callers never get the internal list.
      if (this.IsConcurrent) {
        return verifiers;
      } else {
        return verifiers.ToList();
      }
    }


    private Predicate<Verifier> BuildPredicate(Type applicableType, Type verifierType, string propertyName) {
      // A null type argument means "match any" on that axis. A match is by assignability, not
      // equality. For example, applicableType = typeof(object) matches every verifier, and a base
      // verifier type matches all of its subclasses.
      var basePred = (verifierType == null && applicableType == null) ?
        (Predicate<Verifier>)(verifier => true) :
        (verifierType == null ?
          (Predicate<Verifier>)(verifier => applicableType.IsAssignableFrom(verifier.ApplicableType)) :
          (applicableType == null ?
            (Predicate<Verifier>)(verifier => verifierType.IsAssignableFrom(verifier.GetType())) :
            (Predicate<Verifier>)(verifier => verifierType.IsAssignableFrom(verifier.GetType()) && applicableType.IsAssignableFrom(verifier.ApplicableType))));

      // Null or empty property name adds no filter. Otherwise only PropertyValueVerifier instances
      // whose name matches exactly, case-sensitive, can pass.
      if (string.IsNullOrEmpty(propertyName)) return basePred;

      return verifier => {
        var propertyVerifier = verifier as PropertyValueVerifier;
        return propertyVerifier != null && propertyVerifier.PropertyName.Equals(propertyName) && basePred(verifier);
      };
    }

    /// <summary>
    /// Adds a Verifier, and connects it to the appropriate Types or triggers.
    /// </summary>
    /// <remarks>One usecase for using this method is to incorporate BOTH the Verifiers defined via attributes and
    /// also Verifiers provided by an IVerifierProvider implementation.
    /// </remarks>
    /// <param name="verifier"></param>
    public virtual void AddVerifier(Verifier verifier) {
      if (verifier == null)
        throw new ArgumentNullException("verifier");
      // Adding a verifier twice to the same engine does nothing. This also stops discovery from
      // re-adding a verifier it has already registered.
      if (verifier.VerifierEngine == this)
        return;

      if (verifier.VerifierEngine != null)
        throw new VerifierException("This verifier has already been added to another VerifierEngine. Verifiers can only belong to a single VerifierEngine at any one point in time.", verifier);
       

      // Force this to be called to build inheritence information.
      DiscoverVerifiers(verifier.ApplicableType.BaseType);
      UpdateInheritenceChain(verifier.ApplicableType);

      // The owning engine is set before the verifier is stored and before Attaching runs. Code in
      // Attaching can therefore reach the engine, and re-entrant adds of this same verifier return
      // early.
      verifier.VerifierEngine = this;
      // This number increases for each add and is never reused, so it stays unique within the
      // engine even after removals.
      verifier.InitializationOrder = _nextInitializationOrder++;
      // Options the verifier does not set itself fall back to the engine defaults through this
      // parent link.
      verifier.VerifierOptions.Parent = this.DefaultVerifierOptions;

      this._verifiers.Add(verifier);

      verifier.Attaching();

      // The keys are copied because GetAssociatedVerifiersBase can add map entries while the loop
      // runs. The verifier is appended to the list of every already-known type that is its
      // applicable type or a subclass of it. Adding resets that list's sorted flag.
      foreach (var typeVerifierPair in this._typeVerifiersMap.ToList()) {
        var type = typeVerifierPair.Key;

        if (IsOrInheritsFrom(type, verifier.ApplicableType)) {
          var verifierList = GetAssociatedVerifiersBase(type, false);
          verifierList.Add(verifier);
        }

      }

      // Triggers are registered only after the verifier is in the type lists. Each trigger is also
      // pushed down to every known subtype.
      foreach (var triggerLink in verifier.TriggerLinks) {
        RegisterTrigger(verifier, triggerLink.TriggerItem);
      }
      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.VerifierAdded, verifier));
      

      // The verifier's own type is discovered last. Any verifiers found there are added after this
      // one, and for a type that has already been discovered this call returns at once.
      DiscoverVerifiers(verifier.ApplicableType);
    }

    /// <summary>
    /// Removes a Verifier from the VerifierEngine.
    /// </summary>
    /// <remarks>
    /// The Verifier will no longer be executed when an instance is verified.
    /// </remarks>
    /// <param name="verifier"></param>
    public virtual void RemoveVerifier(Verifier verifier) {
      if (verifier == null)
        throw new ArgumentNullException("verifier");
      if (verifier.VerifierEngine != this)
        throw new VerifierException("This verifier was never added to this VerifierEngine.", verifier);

      // The owner is cleared first, so the same verifier can later be added to this engine or
      // another one.
      verifier.VerifierEngine = null;
      this._verifiers.Remove(verifier);
      foreach (var triggerLink in verifier.TriggerLinks) {
        UnregisterTrigger(verifier, triggerLink.TriggerItem);
      }

      // This reverses the type-list additions done in AddVerifier. The order inside each list is
      // kept, so the sorted state is not reset.
      foreach (var type in _typeVerifiersMap.Keys.ToList()) {
        if (IsOrInheritsFrom(type, verifier.ApplicableType)) {
          var verifierList = this.GetAssociatedVerifiersBase(type, false);
          verifierList.Remove(verifier);
        }
      }
      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.VerifierRemoved, verifier));
    }

    /// <summary>
    /// Provides an opportunity to translate a property name to a new string which is used as the result.DisplayName
    /// </summary>
    /// <remarks>
    /// This is primarily used by the default VerifierProvider,(actually the PropertyVerifier itself) 
    /// to provide easy mechanism for creating custom VerifierResult.DisplayNames for every PropertyVerifier. 
    /// This can be used to provide internationalization of the DisplayNames, for example. 
    /// Useful when you don't want to use Verifier attribute/annotation to specify a DisplayName for every applicable property.
    /// </remarks>
    public virtual PropertyNameTranslator PropertyNameToDisplayNameTranslator {
      get { return _propertyNameToDisplayNameTranslator; }
      set { _propertyNameToDisplayNameTranslator = value; }
    }

    ///<summary>
    ///Resource manager instance containing all of the message strings that verifiers can use when producing results.
    ///</summary>
    public virtual ResourceManager ErrorsResourceManager {
      // The message resources are held in VerifierErrorMessageManager, not in this engine. Setting
      // them here affects every engine that reads from that manager.
      get { return VerifierErrorMessageManager.ResourceManager; }
      set { VerifierErrorMessageManager.ResourceManager = value; }
    }

    /// <summary>
    /// An optional delegate that is called at the end of every batch of Verifier executions.
    /// </summary>
    /// <remarks>
    /// This property is not thread-safe. If threading is needed it should be set once at startup.
    /// </remarks>
    public virtual VerifierBatchInterceptor BatchInterceptor {
      get { return _batchInterceptor; }
      set { _batchInterceptor = value; }
    }

    /// <summary>
    /// Determines whether any Verifiers will execute for this instance.
    /// </summary>
    /// <remarks>
    /// This property can be used to globally 'turn off/on' Verifier execution for this instance.
    /// </remarks>
    public virtual bool Enabled {
      get { return _enabled; }
      set { _enabled = value; }
    }

    /// <summary>
    /// Default <see cref="VerifierOptions"/> for all verifiers that are added to this engine.
    /// </summary>
    public virtual VerifierOptions DefaultVerifierOptions { get; set; }

    /// <summary>
    /// If set, this composition context will override the default <see cref="CompositionHost"/>
    /// context when finding verifier providers.
    /// </summary>
    public virtual CompositionContext CompositionContext{ get; set;}

    /// <summary>
    /// Can be used when building message strings that reference custom context objects.
    /// </summary>
    public virtual object DefaultCustomContext {
      get { return _defaultCustomContext; }
      set { _defaultCustomContext = value; }
    }

    /// <summary>
    /// This context can be used to provide arbitrary context to any <see cref="IVerifierProvider"/> being executed by this engine.
    /// </summary>
    public virtual object VerifierProviderContext {
      get { return _verifierProviderContext; }
      set { _verifierProviderContext = value; }
    }

    private List<Verifier> _verifiers = new List<Verifier>();
    private HashSet<Type> _discoveredTypes = new HashSet<Type>();

    public VerifierEngine() {
      // The static created event fires before DefaultVerifierOptions is assigned below.
      OnVerifierEngineCreated(new VerifierEngineCreatedEventArgs(this));
      DefaultVerifierOptions = VerifierOptions.SystemDefault;
      _enabled = true;
    }

    protected static void OnVerifierEngineCreated(VerifierEngineCreatedEventArgs args) {
      // The handler is copied to a local first, so a handler removed by another thread between the
      // check and the call cannot cause a null invocation.
      var tmp = VerifierEngineCreated;
      if (tmp != null)
        tmp(null, args);
    }

    /// <summary>
    /// Clears all stored metadata associated with this VerifierEngine.
    /// </summary>
    public virtual void Clear() {
      // The list is copied because RemoveVerifier changes _verifiers while the loop runs. Each
      // removal still raises VerifiersChanged.
      _verifiers.ToList().ForEach(v => this.RemoveVerifier(v));
      // Once the discovered set is cleared, the next lookup for a type runs attribute and provider
      // discovery again. Provider results come from the cached lookup, not a new query.
      this._discoveredTypes.Clear();
      this._triggerVerifiersMap.Clear();
      this._typeVerifiersMap.Clear();
      this.DefaultVerifierOptions = VerifierOptions.SystemDefault;
    }

    bool _enabled = true;

    Dictionary<TriggerItem, VerifierList> _triggerVerifiersMap = new Dictionary<TriggerItem, VerifierList>();
    Dictionary<Type, VerifierList> _typeVerifiersMap = new Dictionary<Type, VerifierList>();
    ILookup<Type, Verifier> _providerVerifierGroups;
    object _defaultCustomContext;
    object _verifierProviderContext;

    PropertyNameTranslator _propertyNameToDisplayNameTranslator;
    VerifierBatchInterceptor _batchInterceptor;
    VerifierOptions _verifierOptions = VerifierOptions.SystemDefault;
    int _nextInitializationOrder = 1;


    #region Execution

    /// <summary>
    /// Instances that do not implement INotifyVerifierResults are skipped here. Their results are
    /// only returned to the caller.
    /// </summary>
    private static void HandleVerifierResults(object instance, IEnumerable<VerifierResult> verifierResults, VerifierExecutionModes executionMode) {
      var notify = instance as INotifyVerifierResults;
      if (notify != null) {
        notify.HandleVerifierResults(verifierResults, executionMode);
      }
    }

    // instance -> triggerInstance
    private VerifierResultCollection ExecuteCollection(IEnumerable<Verifier> verifiers, VerifierExecutionModes modes, object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // A context passed in from outside is filled with results in place. Its engine, current
      // verifier and end-of-batch flag are overwritten on every call.
      if (verifierContext.VerifierResults == null) {
        verifierContext.VerifierResults = new VerifierResultCollection();
      }
      verifierContext.VerifierEngine = this;
      verifierContext.EndOfBatch = false;
      var result = true;
      foreach (var v in verifiers) {
        // ExecutionModes is a flag set. A verifier runs when it shares any flag with the requested
        // mode, so one verifier can serve instance, before-set and after-set runs.
        if ((v.VerifierOptions.ExecutionModes & modes) > 0) {
          verifierContext.Verifier = v;
          if (triggerContext != null) {
            // For trigger runs, the verifier gets the trigger context and decides for itself what
            // to read from it.
            result = v.ExecuteTrigger(triggerContext, verifierContext);
          } else {
            // A verifier may sit in a type's list only because one of its triggers is on that
            // type. In that case the instance is not of the verifier's applicable type, and the
            // target is reached through the first matching trigger's navigator.
            if (v.ApplicableType.IsAssignableFrom(itemToVerify.GetType())) {
              result = v.Execute(itemToVerify, null, verifierContext);
            } else {
              // hard to image a use case where more than one trigger would match
              // itemToVerify, but if so it would be a Verifier issue.
              try {
                var triggerLink = v.TriggerLinks.FirstOrDefault(tl => tl.TriggerItem.Type.IsAssignableFrom(itemToVerify.GetType()));
                var instance = triggerLink.TargetNavigator(itemToVerify);
                result = v.Execute(instance, null, verifierContext);
              } catch (Exception) {
                throw new InvalidOperationException("Verifier: " + v + " has an issue with its Triggers");
              }
            }
          }
          // A false result stops the loop. Later verifiers in the list, and any child instances in
          // Execute, are skipped for this batch.
          if (!result) break;
        }
      }
      // The count covers the whole shared collection. A reused context that already holds results
      // therefore reaches end of batch even when this call added none.
      if (verifierContext.VerifierResults.Count > 0) {
        EndOfBatch(verifierContext);
      }
      return verifierContext.VerifierResults;
    }

    private void EndOfBatch(VerifierContext verifierContext) {
      verifierContext.EndOfBatch = true;
      if (this.BatchInterceptor != null)
        this.BatchInterceptor(null, null, verifierContext);
    }

    /// <summary>
    /// All verifiers associated with this particular type, returned in sorted order ( This method will always include
    /// both the currently assigned verifiers AND any verifiers that might be in the base type list)
    /// </summary>
    /// <param name="type"></param>
    /// <param name="mustBeSorted"></param>
    /// <returns></returns>
    protected virtual IList<Verifier> GetAssociatedVerifiers(Type type, bool mustBeSorted) {
      var verifiers = GetAssociatedVerifiersBase(type, mustBeSorted);

      if (this.IsConcurrent) {
        // force enumeration, in effect taking a 'snapshop'
        return verifiers.ToList();
      } else {
        return verifiers;
      }
    }

    /// <summary>
    /// Asking about any type, even one with no verifiers, creates and keeps an empty list for it.
    /// Later AddVerifier calls can then append to that list.
    /// </summary>
    private VerifierList GetAssociatedVerifiersBase(Type pType, bool mustBeSorted) {
      DiscoverVerifiers(pType);
      VerifierList verifiers;
      if (!_typeVerifiersMap.TryGetValue(pType, out verifiers)) {
        verifiers = new VerifierList();
        _typeVerifiersMap.Add(pType, verifiers);
      }


      if (mustBeSorted) {
        // The list is sorted in place and only when it has changed since the last sort. Callers
        // outside concurrent mode hold the live list, so the sort order shows through to them.
        verifiers.SortIfNeeded();
      }
      return verifiers;
    }

    /// <summary>
    /// All verifiers associated with this particular type, returned in sorted order ( This method will always include
    /// both the currently assigned verifiers AND any verifiers that might be in the base type list)
    /// </summary>
    /// <param name="triggerItem"></param>
    /// <param name="mustBeSorted"></param>
    /// <returns></returns>
    protected virtual IList<Verifier> GetAssociatedVerifiers(TriggerItem triggerItem, bool mustBeSorted) {
      var verifiers = GetAssociatedVerifiersBase(triggerItem, mustBeSorted);

      if (this.IsConcurrent) {
        // force enumeration, in effect taking a 'snapshop'
        return verifiers.ToList();
      } else {
        return verifiers;
      }
    }

    private VerifierList GetAssociatedVerifiersBase(TriggerItem triggerItem, bool mustBeSorted) {
      DiscoverVerifiers(triggerItem.Type);
      VerifierList verifiers;
      if (!_triggerVerifiersMap.TryGetValue(triggerItem, out verifiers)) {
        verifiers = new VerifierList();
        _triggerVerifiersMap.Add(triggerItem, verifiers);
      }

      if (mustBeSorted) {
        verifiers.SortIfNeeded();
      }

      return verifiers;
    }

    #endregion

    // types must be inserted in order from base to more derived instances.
    private void UpdateInheritenceChain(Type type) {
      // A new type's list is built by scanning every registered verifier once for its applicable
      // type and once for each trigger type. A verifier is added at most once, even when the new
      // type inherits from several of its candidate types.
      if (!_typeVerifiersMap.ContainsKey(type)) {
        VerifierList verifierList = new VerifierList();
        foreach (var verifier in _verifiers) {
          // the base Primray candidate will have already been built
          Type primaryCandidateType = verifier.ApplicableType;
          var candidateTypes = verifier.TriggerLinks
            .Select(tl => tl.TriggerItem.Type)
            .Where(t => t != primaryCandidateType)
            .Concat(new Type[] { primaryCandidateType })
            .ToList();
          foreach (Type candidateType in candidateTypes) {
            if (IsOrInheritsFrom(type, candidateType)) {
              verifierList.Add(verifier);
              break;
            }
          }
        }
        _typeVerifiersMap.Add(type, verifierList);
      }

      // Trigger entries already known for base types are copied down to the new type under the
      // same member name. The keys are snapshotted because entries are added while the loop runs.
      foreach (var triggerItem in _triggerVerifiersMap.Keys.Reverse().ToList()) {
        var t = triggerItem.Type;
        if (IsOrInheritsFrom(type, t)) {
          // add new one
          var newTriggerItem = new TriggerItem(type, triggerItem.MemberName);
          if (!_triggerVerifiersMap.ContainsKey(newTriggerItem)) {
            // all stuff from the base one has already been registered.
            var verifierList = GetAssociatedVerifiersBase(triggerItem, false);
            // just auto enumerate to copy all the state - no need to 
            // trigger rebuild.
            _triggerVerifiersMap.Add(newTriggerItem, new VerifierList(verifierList));
          }
        }
      }

    }

    ///<summary>Returns true if pSubclass is equal to or a sublass of pSuperclass.</summary>
    private bool IsOrInheritsFrom(Type pSubclass, Type pSuperclass) {
      // Assignability covers interfaces too, so "inherits" here also means "implements".
      return pSuperclass.IsAssignableFrom(pSubclass);
    }



    private void DiscoverVerifiersFromVerifierAttributes(Type declaringType, System.Reflection.MemberInfo info) {
      var attrs = System.Attribute.GetCustomAttributes(info, typeof(VerifierAttribute));
      foreach (VerifierAttribute attr in attrs) {
        Verifier verifier;
        try {
          verifier = attr.BuildVerifier(declaringType, info.Name);
        } catch (Exception inner) {
          // In this message, placeholder 2 is the attribute type, and 0 and 1 name the member.
          throw new VerifierException(string.Format("Unable to construct a verifier from attribute type: {2} on method {0}.{1}.", info.DeclaringType, info.Name, attr.GetType()), inner);
        }
        AddVerifier(verifier);
      }
    }

    private void DiscoverVerifiersFromPropertyAnnotations(Type declaringType, MemberInfo info) {
      var attrs = Attribute.GetCustomAttributes(info, typeof(ValidationAttribute));
      foreach (var valAttr in attrs.Cast<ValidationAttribute>()) {
        var verifierValAttr = valAttr as VerifierValidationAttribute;
        // VerifierValidationAttribute is also a VerifierAttribute. It is skipped here so it is not
        // turned into a second verifier next to the one built by
        // DiscoverVerifiersFromVerifierAttributes.
        if (verifierValAttr == null) {
          try {
            var verifier = new ValidationAttributeVerifier(declaringType, info, valAttr);
            AddVerifier(verifier);
          } catch (Exception inner) {
            throw new VerifierException(string.Format("Unable to construct a verifier from attribute type: {2} on method {0}.{1}.", info.DeclaringType, info.Name, valAttr.GetType()), inner);
          }
        }
      }
    }
   
    private void DiscoverPropertyVerifiers(Type type) {
      // DeclaredOnly keeps base-type properties out of this scan. Those are picked up when the
      // base type itself is discovered and then inherited through the type lists.
      var bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
      var propertyInfos = type.GetProperties(bindingFlags);
      foreach (var info in propertyInfos) {
        DiscoverVerifiersFromVerifierAttributes(type, info);
        DiscoverVerifiersFromPropertyAnnotations(type, info);
      }
    }

    private void DiscoverVerifiersFromProviders(Type type) {

      // cache
      if (_providerVerifierGroups == null) {
        _providerVerifierGroups = CompositionHost.Instance.GetExportedInstances<IVerifierProvider>(false, CreationPolicy.Any, CompositionContext).SelectMany(vp => vp.GetVerifiers(this.VerifierProviderContext)).ToLookup(v => v.ApplicableType);
      }
      // An ILookup returns an empty group for a key it does not hold. A type with no provider
      // verifiers adds nothing.
      _providerVerifierGroups[type].ForEach(v => AddVerifier(v));
    }

    /// <summary>
    /// Discovers verifiers associated with a specified type, either directly or from provider.
    /// </summary>
    /// <param name="type"/>
    public virtual void DiscoverVerifiers(Type type) {
      // The type is marked as discovered before any work is done. This ends the recursion when
      // AddVerifier calls back into discovery for the same type.
      if (type == null) return;
      if (_discoveredTypes.Contains(type)) return;
      _discoveredTypes.Add(type);
      // Discovery stops at object, so its members are never scanned.
      if (type == typeof(Object)) return;

      // The base is handled first so that inherited lists and trigger entries exist before this
      // type's own verifiers are added.
      DiscoverVerifiers(type.BaseType);
      UpdateInheritenceChain(type);
      DiscoverPropertyVerifiers(type);
      DiscoverVerifiersFromProviders(type);
    }

    /// <summary>
    /// Discovers verifiers in configuration file.
    /// </summary>
    public void DiscoverVerifiersFromConfig() {
      var verifierElements = FensaFenConfig.Instance.Verifiers.Cast<VerifierElement>();
      BuildVerifiers(verifierElements);
    }

    private void BuildVerifiers(IEnumerable<VerifierElement> verifiers) {
      foreach (var element in verifiers) {
        var verifier = BuildVerifier(element);
        // A verifier left null is skipped instead of being added.
        if (verifier == null) continue;
        AddVerifier(verifier);
      }
    }

    private static Verifier BuildVerifier(VerifierElement element) {
      Verifier verifier = null;
      var args = BuildVerifierArgs(element);
      try {
        // The created object must be a Verifier with a constructor that takes the args object. Any
        // failure is reported with the config element's type names.
        verifier = (Verifier)Activator.CreateInstance(element.VerifierType, args);
      } catch (Exception ex) {
        // Activator wraps constructor failures in an outer exception, so the message is taken from
        // the inner one.
        throw BuildVerifierException("Could not instantiate verifier", element, (ex.InnerException ?? ex).Message);
      }
      return verifier;
    }

    private static VerifierArgs BuildVerifierArgs(VerifierElement element) {
      VerifierArgs args = null;
      // The args type is taken from the TypedVerifierArgs property declared on the verifier type.
      // That type must have a constructor that takes the config element.
      var argsPropertyInfo = ReflectionFns.GetProperty(element.VerifierType, "TypedVerifierArgs");
      var argsType = argsPropertyInfo.PropertyType;

      try {
        args = (VerifierArgs)Activator.CreateInstance(argsType, element);
      } catch (Exception ex) {
        throw VerifierEngine.BuildVerifierException("Could not instantiate " + argsType.Name, element, (ex.InnerException ?? ex).Message);
      }
      return args;
    }

    private static VerifierException BuildVerifierException(string message, VerifierElement element, string innerExceptionMessage) {
      var newMessage = string.Format("{0} for verifierType='{1}', applicableType='{2}': {3}",
          message, element.VerifierTypeName, element.ApplicableTypeName, innerExceptionMessage);
      return new VerifierException(newMessage);
    }

    /// <summary>
    /// Called after a <see cref="Verifier"/> is added to the verifier engine.
    /// </summary>
    protected virtual void OnVerifiersChanged(VerifiersChangedEventArgs args) {
      var tmp = VerifiersChanged;
      if (tmp != null)
        tmp(this, args);
    }

    /// <summary>
    /// Called any time a new Verifier is registered with a trigger item.
    /// May be used in conjunction with the <see cref="VerifiersChanged"/> event.
    /// </summary>
    protected internal virtual void RegisterTrigger(Verifier verifier, TriggerItem trigger) {
      // This call is to guarantee an inheritence update for this new type.
      UpdateInheritenceChain(trigger.Type);
      foreach (var type in _typeVerifiersMap.Keys.ToList()) {
        Type s = trigger.Type;
        if (IsOrInheritsFrom(type, s)) {
          var ti = new TriggerItem(type, trigger.MemberName);
          var verifierList = GetAssociatedVerifiersBase(ti, false);
          verifierList.Add(verifier);
        }
      }

      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.TriggerAdded, verifier, trigger));
    }

    /// <summary>
    /// Called any time a new Verifier is unregistered with a trigger item.
    /// May be used in conjunction with the <see cref="VerifiersChanged"/> event.
    /// </summary>
    protected internal virtual void UnregisterTrigger(Verifier verifier, TriggerItem trigger) {
      foreach (var type in _typeVerifiersMap.Keys.ToList()) {
        Type s = trigger.Type;
        if (IsOrInheritsFrom(type, s)) {
          var ti = new TriggerItem(type, trigger.MemberName);
          var verifierList = GetAssociatedVerifiersBase(ti, false);
          verifierList.Remove(verifier);
        }
      }
      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.TriggerRemoved, verifier, trigger));
    }

    /// <summary>
    /// Returns verifiers assigned to this verifier engine. 
    /// Thread safety of this method depends on the value of <see cref="IsConcurrent" />.
    /// </summary>
    /// <remarks>
    /// Overriding this method and setting <see cref="IsConcurrent"/> to true is all that
    /// is required to make this class reasonably concurrent. At this point just avoid
    /// making any modifications after the initial setup period. Generally I would try
    /// and perform all Verifier additions before any verification occurs.
    /// </remarks>
    protected virtual IList<Verifier> Verifiers {
      get {
        if (this.IsConcurrent) {
          // force enumeration, in effect taking a 'snapshop'
          return this._verifiers.ToList();
        } else {
          return this._verifiers;
        }
      }
    }

    /// <summary>
    /// Should this validator engine be considered thread safe. Deault is false.
    /// Simply overriding this method to return true is usually sufficient to provide
    /// thread safety.
    /// </summary>
    /// <remarks>
    /// Not sure about what happens if adding a Verifier while another thread is executing. Possibly 
    /// the best policy would be to really resist doing this - as there is no value in not
    /// simply making these modifications to the engine at setup time, and then later
    /// using this engine exclusively for validation.
    /// </remarks>
    protected virtual bool IsConcurrent {
      get { return false; }
    }

    /// <summary>
    /// This list tracks whether it is sorted, so repeated lookups do not sort it again. Add clears
    /// the flag. Remove keeps the relative order, so it leaves the flag alone.
    /// </summary>
    private class VerifierList : List<Verifier> {

      public VerifierList() {
        _isSorted = false;
      }

      /// <summary>
      /// The copied list starts unsorted, even if its source was sorted, so the first sorted lookup
      /// sorts it.
      /// </summary>
      public VerifierList(IEnumerable<Verifier> verifiers)
        : base(verifiers) {
        _isSorted = false;
      }

      /// <summary>
      /// Add hides the base method and is not an override. A call made through a
      /// List&lt;Verifier&gt; reference would skip resetting the flag.
      /// </summary>
      public new void Add(Verifier verifier) {
        base.Add(verifier);
        _isSorted = false;
      }

      public new ReadOnlyCollection<Verifier> AsReadOnly(){
        // The read-only wrapper is made once and then reused. It is a view over this list, so it
        // shows later changes.
        if (_readOnlyWrapper == null) {
          _readOnlyWrapper = base.AsReadOnly();
        }
        return _readOnlyWrapper;
      }


      public bool IsSorted {
        get {
          return _isSorted;
        }
      }


      public void SortIfNeeded() {
        if (_isSorted) return;
        this.Sort();
        _isSorted = true;
      }

      private bool _isSorted;
      private ReadOnlyCollection<Verifier> _readOnlyWrapper;
    }

  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using System.Resources;
using System.ComponentModel.Composition;
using System.Collections.ObjectModel;
using FensaFen.Core.Composition;
using System.ComponentModel.DataAnnotations;

namespace FensaFen.Validation {
  /// <summary>
  /// Provides logic around instance, property, and trigger verification.  Essentially a collection of <see cref="Verifier"/> objects.
  /// </summary>
  public class VerifierEngine {
    /// <summary>
    /// Provides control over the PropertyName as displayed to the user.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public delegate String PropertyNameTranslator(Type type, String propertyName);

    /// <summary>
    /// Delegate for setting VerifierEngine wide error continuation mode.
    /// </summary>
    /// <param name="instance"></param>
    /// <param name="triggerContext"></param>
    /// <param name="verifierContext"></param>
    /// <returns></returns>
    public delegate VerifierErrorContinuationMode VerifierBatchInterceptor(object instance, TriggerContext triggerContext, VerifierContext verifierContext);

    /// <summary>
    /// Event raised after a VerifierEngine is created.  Any new Verifiers added to VerifierEngine during event
    /// will automatically be initialized.
    /// </summary>
    public static event EventHandler<VerifierEngineCreatedEventArgs> VerifierEngineCreated;

    /// <summary>
    /// Event raised when the Verifiers contained in this VerifierEngine are added or removed.
    /// </summary>
    public virtual event EventHandler<VerifiersChangedEventArgs> VerifiersChanged;
    
    /// <summary>
    /// Every verifier ever added and not yet removed, in the order of addition. The per-type and
    /// per-trigger lists below hold the same objects.
    /// </summary>
    private List<Verifier> _verifiers = new List<Verifier>();
    /// <summary>
    /// Types already walked by DiscoverVerifiers. A type is added before its members are scanned,
    /// so a type is scanned at most once until Clear.
    /// </summary>
    private HashSet<Type> _discoveredTypes = new HashSet<Type>();
    private Boolean _enabled = true;

    /// <summary>
    /// For each changing property, keyed by type and member name, the verifiers to run when it is
    /// set. A verifier registered on a type is copied into the entries for that type's subclasses
    /// too.
    /// </summary>
    private Dictionary<TriggerItem, VerifierList> _triggerVerifiersMap = new Dictionary<TriggerItem, VerifierList>();
    /// <summary>
    /// For each type, every verifier whose ApplicableType or trigger type the key type is or
    /// inherits from. These lists are filled lazily and sorted only when execution needs them.
    /// </summary>
    private Dictionary<Type, VerifierList> _typeVerifiersMap = new Dictionary<Type, VerifierList>();

    private VerifierOptions _verifierOptions = VerifierOptions.SystemDefault;
    /// <summary>
    /// Numbering starts at 1 and goes up by one for each added verifier. It is never reset, not
    /// even by Clear.
    /// </summary>
    private int _nextInitializationOrder = 1;      

    /// <summary>
    /// Constructor for VerifierEngine
    /// </summary>
    public VerifierEngine() {
      // The static event is raised before DefaultVerifierOptions is assigned on the next line.
      OnVerifierEngineCreated(new VerifierEngineCreatedEventArgs(this));
      DefaultVerifierOptions = VerifierOptions.SystemDefault;
      _enabled = true;
    }

    /// <summary>
    /// Protected method that raises the static VerifierEngineCreated event.
    /// </summary>
    /// <param name="args"></param>
    protected static void OnVerifierEngineCreated(VerifierEngineCreatedEventArgs args) {
      if (VerifierEngineCreated != null) {
        VerifierEngineCreated(null, args);
      }
    }

    /// <summary>
    /// Clears everything from this VerifierEngine, returning it to a newly constructed state.
    /// </summary>
    public virtual void Clear() {
      // Each removal raises VerifiersChanged and takes the verifier out of the trigger and type
      // lists before those maps are emptied below.
      _verifiers.ToList().ForEach(v => RemoveVerifier(v));
      _discoveredTypes.Clear();
      _triggerVerifiersMap.Clear();
      _typeVerifiersMap.Clear();
      DefaultVerifierOptions = VerifierOptions.SystemDefault;
    }

    /// <summary>
    /// The defalt VerifierOptions instance to use when constructing Verifiers.
    /// </summary>
    public virtual VerifierOptions DefaultVerifierOptions { get; set; }

    /// <summary>
    /// CompositionContext to use when doing MEF lookups.  Should only be necessary for extensibility scenarios.
    /// </summary>
    public virtual CompositionContext CompositionContext { get; set; }

    private Object _defaultCustomContext;
    /// <summary>
    /// Context object that gets passed into to every Execute method. Unless overridden. 
    /// </summary>
    public virtual Object DefaultCustomContext {
      get {
        return _defaultCustomContext;
      }
      set {
        _defaultCustomContext = value;

      }
    }

    private Object _verifierProviderContext;
    /// <summary>
    /// Context object that gets passed to any <see cref="IVerifierProvider"/>s
    /// </summary>
    /// <value></value>
    public virtual Object VerifierProviderContext {
      get {
        return _verifierProviderContext;
      }
      set {
        _verifierProviderContext = value;
      }
    }

    /// <summary>
    /// Resource Manager for error messages.  Defaults to a BrokenRules error messages.
    /// Specifying resource manager will change to default error messages for all created rules.
    /// </summary>
    public virtual ResourceManager ErrorsResourceManager {
      get {
        return VerifierErrorMessageManager.ResourceManager;
      }
      set {
        VerifierErrorMessageManager.ResourceManager = value;        
      }
    }

    private VerifierBatchInterceptor _batchInterceptor;
    /// <summary>
    /// Gets/Sets an optional method to call - typically for VerifierResult filtering - before the VerifierResults are returned from any of the Execute methods.
    /// Set to null to clear.
    /// </summary>
    public virtual VerifierBatchInterceptor BatchInterceptor {
      get {
        return _batchInterceptor;
      }
      set {
        _batchInterceptor = value;
      }
    }

    /// <summary>
    /// Gets/Sets whether the VerifierEngine will execute its Verifiers.  Defaults to true.
    /// </summary>
    public virtual Boolean Enabled {
      get {
        return _enabled;
      }
      set {
        _enabled = value;
      }
    }

    #region discover methods

    /// <summary>
    /// Discovers and "attaches" all of the verifier attributes found on the specified type.
    /// It does this for all of the baseTypes for this type and interfaces as well.
    /// </summary>
    /// <param name="type">the type we want to 'discover' wrt to verifiers</param>
    public virtual void DiscoverVerifiers(Type type) {
      // The type is marked as discovered before any scanning. AddVerifier calls back into
      // DiscoverVerifiers, and this mark is what stops that from recursing without end.
      if (_discoveredTypes.Contains(type)) return;
      _discoveredTypes.Add(type);
      // Walking stops at object, so object itself is never scanned for properties or provider
      // verifiers.
      if (type == typeof(object)) return;
      // The base type is discovered first, so its verifiers already exist when this type's list is
      // built from _verifiers.
      if (type.BaseType != null) DiscoverVerifiers(type.BaseType);
      UpdateInheritenceChain(type);
      DiscoverPropertyVerifiers(type);
      DiscoverVerifiersFromProviders(type);
    }    

    private void DiscoverVerifiersFromProviders(Type type) {
      // The provider lookup is built once, on first use, from every exported IVerifierProvider.
      // Later changes to CompositionContext or VerifierProviderContext do not rebuild it.
      if (_providerVerifierGroups == null) {
        var ivps = CompositionHost.Instance.GetExportedInstances<IVerifierProvider>(false, CreationPolicy.Any, CompositionContext);
        _providerVerifierGroups = ivps.SelectMany(vp => vp.GetVerifiers(VerifierProviderContext)).ToLookup(v => v.ApplicableType);
      }
      // An ILookup returns an empty sequence for a type with no provider verifiers, so no check is
      // needed.
      _providerVerifierGroups[type].ForEach(v => AddVerifier(v));
    }

    ILookup<Type, Verifier> _providerVerifierGroups;

    // Finds verifiers declared on properties
    private void DiscoverPropertyVerifiers(Type type) {
      // DeclaredOnly is used because inherited properties are picked up when the base type is
      // discovered.
      var bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
      foreach (var pi in type.GetProperties(bindingFlags)) {
        DiscoverVerifiersFromVerifierAttributes(type, pi);
        DiscoverVerifiersFromPropertyAnnotations(type, pi);
      }
    }

    private void DiscoverVerifiersFromPropertyAnnotations(Type declaringType, MemberInfo info) {
      var attrs = (ValidationAttribute[])Attribute.GetCustomAttributes(info, typeof(ValidationAttribute));
      if (attrs.Length == 0) return;

      foreach (var attr in attrs) {
        // VerifierValidationAttribute instances are skipped here, so they are never wrapped in a
        // ValidationAttributeVerifier.
        if (attr is VerifierValidationAttribute) continue;
        try {
          var verifier = new ValidationAttributeVerifier(declaringType, info, attr);
          AddVerifier(verifier);
        } catch (Exception e) {
          // {0}.{1} is the declaring type and the member name, and {2} is the attribute type. Any
          // failure is rethrown as a VerifierException that keeps the original exception as its
          // inner exception.
          var msg = String.Format("Unable to construct a verifier from attribute type: {2} on method {0}.{1}.", info.DeclaringType, info.Name, attr.GetType());
          throw new VerifierException(msg, e);
        }
      }
    }

    /// <summary>
    /// 'Discover' all the verifiers listed in the current FensaFen configuration
    /// This should only be done once, typically when the VerifierEngine is first created.
    /// </summary>
    public void DiscoverVerifiersFromConfig() {
      BuildVerifiers(FensaFenConfig.Instance.Verifiers.Cast<Core.Configuration.VerifierElement>());
    }

    private void BuildVerifiers(IEnumerable<Core.Configuration.VerifierElement> verifiers) {
      foreach (var element in verifiers) {
        var v = BuildVerifier(element);
        // A null result from BuildVerifier is skipped and not treated as an error.
        if (v != null) AddVerifier(v);
      }
    }

    private static Verifier BuildVerifier(Core.Configuration.VerifierElement element) {
      Verifier verifier = null;
      VerifierArgs verifierArgs = BuildVerifierArgs(element);
      try {
        // The verifier type must have a public constructor that takes its VerifierArgs.
        verifier = (Verifier)Activator.CreateInstance(element.VerifierType, new object[] { verifierArgs });
      } catch (Exception e) {
        // Activator wraps exceptions thrown by a constructor in a TargetInvocationException. That
        // is why the inner message is the one reported.
        throw BuildVerifierException("Could not instantiate verifier", element, (e.InnerException ?? e).Message);
      }
      return verifier;
    }

    private static VerifierArgs BuildVerifierArgs(Core.Configuration.VerifierElement element) {
      VerifierArgs args = null;
      // The args type is read from the declared type of the verifier's TypedVerifierArgs property.
      // That type must have a constructor that takes the configuration element.
      var vargsPropInfo = ReflectionFns.GetProperty(element.VerifierType, "TypedVerifierArgs");
      var vargsType = vargsPropInfo.PropertyType;
      try {
        args = (VerifierArgs)Activator.CreateInstance(vargsType, new Object[] { element });
      } catch (Exception e) {
        throw BuildVerifierException("Could not instantiate " + vargsType.Name, element, (e.InnerException ?? e).Message);
      }
      return args;
    }

    private static VerifierException BuildVerifierException(String message, Core.Configuration.VerifierElement element, String innerExceptionMessage) {
      // An example result: "Could not instantiate verifier for verifierType='X',
      // applicableType='Y': inner message".
      var msg = String.Format("{0} for verifierType='{1}', applicableType='{2}': {3}", message, element.VerifierTypeName, element.ApplicableTypeName, innerExceptionMessage);
      return new VerifierException(msg);
    }

    #endregion

    #region Execution members

    /// <summary>
    /// Execute all the Verifiers 'attached' to this instance and return a possible list of 'rule' violations.
    /// All verifiers will be executed, regardless of earlier verifier failures, unless the default VerifierErrorContinuationMode
    /// has been changed to StopOnError.
    /// </summary>
    /// <param name="instance">The instance whose Verifiers are to be executed.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection Execute(Object instance) {
      return Execute(instance, (VerifierContext)null);
    }

    /// <summary>
    /// Execute all the Verifiers 'attached' to this instance and return a possible list of 'rule' violations.
    /// All verifiers will be executed, regardless of earlier verifier failures, unless the default VerifierErrorContinuationMode has been
    /// changed to StopOnError on this VerifierEngine or the verifierContext was constructed with an optionsContinuationMode of StopOnError.
    /// </summary>
    /// <param name="instance">The instance whose Verifiers are to be executed.</param>
    /// <param name="verifierContext">contextual info to be provided for this particular execution.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection Execute(Object instance, VerifierContext verifierContext) {
      return Execute(instance, null, verifierContext);
    }

    /// <summary>
    /// Runs the supplied instance through the verifiers that can validate it and returns all the brokenrules at once.
    /// All verifiers will be executed, regardless of earlier verifier failures, unless the default VerifierErrorContinuationMode has been
    /// changed to StopOnError or the verifierContext was constructed with an optionsContinuationMode of StopOnError.
    /// </summary>
    /// <param name="instance">The instance whose Verifiers are to be executed.</param>
    /// <param name="verifiers">verifiers to use - overrides the normal discovery process</param>
    /// <param name="verifierContext">The contextual information supplied for this verification.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection Execute(object instance, IEnumerable<Verifier> verifiers, VerifierContext verifierContext) {
      if (instance == null)
        throw new ArgumentNullException("instance");

      // When the engine is disabled, a new empty collection is returned and the instance is not
      // looked at for discovery, notification or children.
      if (!Enabled) return new VerifierResultCollection();

      // Passing a non-null verifiers argument skips discovery. It also turns off the child-graph
      // pass below.
      var verifs = verifiers ?? GetAssociatedVerifiersBase(instance.GetType(), true);
      
      if (verifierContext == null) {
        verifierContext = new VerifierContext(DefaultVerifierOptions.ErrorContinuationMode, this.DefaultCustomContext);
      }

      // A caller's context may already hold results from earlier batches, because
      // ExecuteCollection appends to it. Example: with 3 prior results and 2 new ones, only the
      // last 2 are sent to the notifier.
      int initialResultCount = verifierContext.VerifierResults == null ? 0 : verifierContext.VerifierResults.Count;
      
      var results = ExecuteCollection(verifs, VerifierExecutionModes.Instance, instance, null, verifierContext);

      HandleVerifierResults(instance, results.Skip(initialResultCount), VerifierExecutionModes.Instance);

      // Children are not validated when a verifier asked to stop.
      if (!results.WasStopped){
        var notifier = instance as INotifyVerifierResults;

        // Validate child graph, if any
        if (verifiers == null && notifier != null) {        
          // Children share the same verifierContext, so their results are appended to the same
          // collection that this call returns. ToList forces the otherwise lazy SelectMany to run.
          notifier.GetVerifiableChildren()
            .Cast<Object>()
            .SelectMany(o => Execute(o, verifierContext)).ToList();
        }
      }

      return results;
    }

    /// <summary>
    /// Executes any trigger verifiers that have been registered with this item and memberName.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that is the 'source' of the change.</param>
    /// <param name="memberName">The name of the member whose value was just changed.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection ExecuteAfterSet(object triggerItemInstance, string memberName) {
      return ExecuteAfterSet(triggerItemInstance, memberName, null);
    }

    /// <summary>
    /// Executes any trigger verifiers that have been registered with this item and memberName.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that is the 'source' of the change.</param>
    /// <param name="memberName">The name of the member whose value was just changed.</param>
    /// <param name="verifierContext">The contextual information that can be used by the individual verifiers that will
    /// be executed.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection ExecuteAfterSet(object triggerItemInstance, string memberName, VerifierContext verifierContext) {
      // The trigger is keyed by the instance's runtime type, not by the type that declares the
      // member.
      var triggerItem = new TriggerItem(triggerItemInstance.GetType(), memberName);
      return ExecuteAfterSet(triggerItemInstance, triggerItem, verifierContext);
    }

    /// <summary>
    /// Executes any trigger verifiers that have been registered with this item and memberName.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that is the 'source' of the change.</param>
    /// <param name="triggerItem">The triggerItem to match</param>
    /// <param name="verifierContext">The contextual information that can be used by the individual verifiers that will
    /// be executed.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection ExecuteAfterSet(object triggerItemInstance, TriggerItem triggerItem, VerifierContext verifierContext) {

      if (triggerItemInstance == null) throw new ArgumentNullException("triggerItemInstance");
      
      if (!Enabled) return new VerifierResultCollection();
      if (verifierContext == null) {
        verifierContext = new VerifierContext(DefaultVerifierOptions.ErrorContinuationMode, DefaultCustomContext);
      }

      // The list is sorted if needed before use. Asking for it also triggers discovery of the
      // trigger's type.
      var verifiers = GetAssociatedVerifiers(triggerItem, true);

      // After-set triggers carry no proposed value.
      var triggerContext = new TriggerContext(triggerItem, triggerItemInstance, TriggerTiming.AfterSet, null);
      var results = ExecuteCollection(verifiers, VerifierExecutionModes.OnAfterSetTriggers, triggerItemInstance, triggerContext, verifierContext);

      HandleVerifierResults(triggerItemInstance, results, VerifierExecutionModes.OnAfterSetTriggers);
      return results;
    }

    /// <summary>
    /// Executes any trigger verifiers that have been registered with this item and memberName.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that is the 'source' of the change.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, string memberName, object proposedValue) {
      return ExecuteBeforeSet(triggerItemInstance, memberName, proposedValue, null);
    }

    /// <summary>
    /// Executes any trigger verifiers that have been registered with this item and memberName.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that is the 'source' of the change.</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, string memberName, object proposedValue, VerifierContext verifierContext) {
      // The trigger is keyed by the instance's runtime type. triggerItemInstance must not be null
      // here, because GetType is called before the null check in the overload it forwards to.
      var triggerItem = new TriggerItem(triggerItemInstance.GetType(), memberName);
      return ExecuteBeforeSet(triggerItemInstance, triggerItem, proposedValue, verifierContext);
    }

    /// <summary>
    /// Executes any trigger verifiers that have been registered with this TriggerItem and ProposedValue pair.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that is the 'source' of the change.</param>
    /// <param name="triggerItem">The TriggerItem</param>
    /// <param name="proposedValue">proposed value</param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, TriggerItem triggerItem, object proposedValue) {
      return ExecuteBeforeSet(triggerItemInstance, triggerItem, proposedValue, null);
    }

    /// <summary>
    /// Executes any trigger verifiers that have been registered with this item and memberName.
    /// </summary>
    /// <param name="triggerItemInstance">The instance that is the 'source' of the change.</param>
    /// <param name="triggerItem"></param>
    /// <param name="proposedValue"></param>
    /// <param name="verifierContext"></param>
    /// <returns>VerifierResults</returns>
    public VerifierResultCollection ExecuteBeforeSet(object triggerItemInstance, TriggerItem triggerItem, object proposedValue, VerifierContext verifierContext) {

      if (triggerItemInstance == null) throw new ArgumentNullException("triggerItemInstance");

      if (!Enabled) return new VerifierResultCollection();

      if (verifierContext == null) {
        verifierContext = new VerifierContext(DefaultVerifierOptions.ErrorContinuationMode, DefaultCustomContext);
      }

      var verifiers = GetAssociatedVerifiers(triggerItem, true);

      // The proposed value is handed to trigger verifiers through the TriggerContext, before the
      // member is changed.
      var triggerContext = new TriggerContext(triggerItem, triggerItemInstance, TriggerTiming.BeforeSet, proposedValue);
      var results = ExecuteCollection(verifiers, VerifierExecutionModes.OnBeforeSetTriggers, triggerItemInstance, triggerContext, verifierContext);

      HandleVerifierResults(triggerItemInstance, results, VerifierExecutionModes.OnBeforeSetTriggers);
      return results;
    }

    #endregion

    #region Get verifier methods

    /// <summary>
    /// Returns whether a particular verifier is contained in this VerifierEngine.
    /// </summary>
    /// <param name="verifier"></param>
    /// <returns></returns>
    public bool ContainsVerifier(Verifier verifier) {      
      return Verifiers.Contains(verifier);
    }
    
    /// <summary>
    /// Returns the first verifier encountered that satisifes the supplied predicate.
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public Verifier GetVerifier(Predicate<Verifier> predicate) {
      // The predicate is evaluated in the order of addition, so "first" means first added.
      return Verifiers.FirstOrDefault(v => predicate(v));
    }

    /// <summary>
    /// Returns the first verifier encountered with the specified values.
    /// </summary>
    /// <param name="applicableType">The <see cref="Verifier.ApplicableType"/> of the verifier(s) to get.  
    /// If this value is null then any applicableType is allowed.</param>
    /// <param name="verifierType">The type of the verifier(s) to get.  If this value is null then any verifierType
    /// is allowed.</param>
    /// <param name="propertyName">The name of properties associated with the verifier.  Applies to verifier types
    /// that derive off <see cref="PropertyVerifier"/> only.  If this value is null then any
    /// propertyName is allowed.</param>
    /// <returns></returns>
    public Verifier GetVerifier(Type applicableType, Type verifierType, String propertyName) {
      return GetVerifier(BuildPredicate(applicableType, verifierType, propertyName));
    }

    /// <summary>
    /// Returns a IList of <see cref="Verifier"/> objects whose type and/or propertyName match.
    /// </summary>
    /// <param name="applicableType">The <see cref="Verifier.ApplicableType"/> of the verifier(s) to get.  
    /// If this value is null then any applicableType is allowed.</param>
    /// <param name="verifierType">The type of the verifier(s) to get.  If this value is null then any verifierType
    /// is allowed.</param>
    /// <param name="propertyName">The name of properties associated with the verifier.  Applies to verifier types
    /// that derive off <see cref="PropertyVerifier"/> only.  If this value is null then any
    /// propertyName is allowed.</param>
    /// <returns>An list of verifiers</returns>
    public IList<Verifier> GetVerifiers(Type applicableType, Type verifierType, String propertyName) {
      return GetVerifiers(BuildPredicate(applicableType, verifierType, propertyName));
    }

    /// <summary>
    /// Returns a IList of <see cref="Verifier"/> objects satisfying the supplied predicate.
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public IList<Verifier> GetVerifiers(Predicate<Verifier> predicate) {
      // The result is always a new list, so changes to it do not touch the engine.
      return Verifiers.Where(v => predicate(v)).ToList();
    }

    /// <summary>
    /// GetVerifiers on this VerifierEngine for the specified type.  Returned Verifiers will be sorted in order of execution.
    /// </summary>
    /// <param name="type">The type to find.</param>
    /// <returns>An list of verifiers</returns>
    public IList<Verifier> GetVerifiers(Type type) {
      // In the non-concurrent case the internal list is copied, so callers cannot change the
      // engine's cache. In the concurrent case GetAssociatedVerifiers has already made a copy.
      return CopyIfNeeded(GetAssociatedVerifiers(type, true));
    }

    /// <summary>
    /// GetVerifiers on this VerifierEngine for the specified TriggerItem.  Returned Verifiers will be sorted in order of execution.
    /// </summary>
    /// <param name="triggerItem">The triggerItem to find verifiers for.</param>
    /// <returns>An list of verifiers</returns>
    public IList<Verifier> GetVerifiers(TriggerItem triggerItem) {
      return CopyIfNeeded(GetAssociatedVerifiers(triggerItem, true));
    }

    /// <summary>
    /// GetVerifiers on this VerifierEngine, regardless of Type.  Returned Verifiers will be sorted by type and order of execution.
    /// </summary>
    /// <returns>An list of verifiers</returns>
    public IList<Verifier> GetVerifiers() {
      return CopyIfNeeded(this.Verifiers);
    }

    #endregion

    #region Add/Remove verifier methods

    /// <summary>
    /// Adds a verifier to the collection of verifiers associated with this VerifierEngine.  The initial
    /// call to an Execute method after a verifier has been added will result in it being sorted within the
    /// appropriate collections.  Any subsequent AddVerifier call will trigger a sort on the next execution.
    /// </summary>
    /// <param name="verifier">
    /// The verifier to add.
    /// </param>
    public virtual void AddVerifier(Verifier verifier) {
      if (verifier == null)
        throw new ArgumentNullException("verifier");

      // Adding a verifier that is already in this engine does nothing, so duplicate adds are
      // harmless.
      if (verifier.VerifierEngine == this) return;

      // A verifier belongs to one engine at a time. It must be removed from its current engine
      // first.
      if (verifier.VerifierEngine != null)
        throw new VerifierException("This verifier has already been added to another VerifierEngine. Verifiers can only belong to a single VerifierEngine at any one point in time.", verifier);

      // Base types are discovered before the verifier is wired in, so the inherited verifiers of
      // the applicable type get lower InitializationOrder numbers.
      if (verifier.ApplicableType.BaseType != null) DiscoverVerifiers(verifier.ApplicableType.BaseType);
      // This makes sure the applicable type has a type list before the loop below looks for keys
      // that inherit from it.
      UpdateInheritenceChain(verifier.ApplicableType);

      verifier.VerifierEngine = this;
      // This number is what orders verifiers of equal standing, such as 1, 2, 3 in the order they
      // were added.
      verifier.InitializationOrder = _nextInitializationOrder++;
      // Options the verifier does not set itself fall back to the engine defaults through Parent.
      verifier.VerifierOptions.Parent = DefaultVerifierOptions;
      
      this._verifiers.Add(verifier);
      
      verifier.Attaching();

      // Find all types that are the verifier's applicable type or subclasses of the verifier's applicable type.
      var typesImplementedBy = _typeVerifiersMap.Keys.ToList();
      foreach (var type in typesImplementedBy) {
        if (IsOrInheritsFrom(type, verifier.ApplicableType)) {
          // mustBeSorted is false here. VerifierList.Add clears the sorted flag, so the list is
          // sorted again on its next execution.
          var list = GetAssociatedVerifiersBase(type, false);
          list.Add(verifier);
        }
      }

      // System Triggers
      foreach (var trigger in verifier.TriggerLinks) {
        RegisterTrigger(verifier, trigger.TriggerItem);
      }
      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.VerifierAdded, verifier));

      // The applicable type itself is discovered last, after this verifier is attached. If
      // discovery is already under way for that type, this returns at once because of the
      // discovered-types mark.
      DiscoverVerifiers(verifier.ApplicableType);
    }

    /// <summary>
    /// Remove a verifier from this VerifierEngine.
    /// </summary>
    /// <param name="verifier"></param>
    public virtual void RemoveVerifier(Verifier verifier) {
      if (verifier == null)
        throw new ArgumentNullException("verifier");

      if (verifier.VerifierEngine != this)
        throw new VerifierException("This verifier was never added to this VerifierEngine.", verifier);

      // The engine reference is cleared first, so this verifier could be added again, even from a
      // VerifiersChanged handler.
      verifier.VerifierEngine = null;
      this._verifiers.Remove(verifier);

      // Remove system triggers
      foreach (var trigger in verifier.TriggerLinks) {
        UnregisterTrigger(verifier, trigger.TriggerItem);
      }

      // Find all types that are the verifier's applicable type or subclasses of the verifier's applicable type.
      foreach (var pType in _typeVerifiersMap.Keys.ToList()) {
        if (IsOrInheritsFrom(pType, verifier.ApplicableType)) {
          var list = GetAssociatedVerifiersBase(pType, false);
          // Removing an item keeps the order of the rest, so the sorted flag is left as it was.
          list.Remove(verifier);
        }
      }

      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.VerifierRemoved, verifier));

    }
    #endregion

    /// <summary>
    /// Sets the handler to invoked translate a given PropertyName into a DisplayName for
    /// display within the error message for a VerifierResult.  This method is invoked 
    /// by the <see cref="VerifierResult.ErrorMessage"/> property whenever needed.  Note that
    /// this lookup is only performed once per occurrence of a given error message and is then 
    /// cached thereafter.
    /// </summary>
    public virtual PropertyNameTranslator PropertyNameToDisplayNameTranslator {
      get {
        return _propertyNameToDisplayNameTranslator;
      }
      set {
        _propertyNameToDisplayNameTranslator = value;
      }
    }
    /// <summary>
    /// Protected method that raises the VerifiersChanged event.
    /// </summary>
    /// <param name="args"></param>
    protected virtual void OnVerifiersChanged(VerifiersChangedEventArgs args) {
      if (VerifiersChanged != null) {
        VerifiersChanged(this, args);
      }
    }

    private PropertyNameTranslator _propertyNameToDisplayNameTranslator;

    #region trigger methods

    /// <summary>
    /// Package level - should not be called by 'user'
    /// </summary>
    /// <param name="verifier"></param>
    /// <param name="trigger"></param>
    protected internal virtual void RegisterTrigger(Verifier verifier, TriggerItem trigger) {
      // The trigger's own type gets a type-map key here, so the loop below also fills the
      // TriggerItem entry for that exact type.
      UpdateInheritenceChain(trigger.Type);

      // Find all types that are the trigger's type or subclasses of the trigger's type.
      var pTypes = _typeVerifiersMap.Keys.ToList();
      foreach (var pType in pTypes) {
        var pType2 = trigger.Type;
        if (IsOrInheritsFrom(pType, pType2)) {
          // One TriggerItem per subclass is used, because lookups in ExecuteBeforeSet and
          // ExecuteAfterSet use the instance's runtime type.
          var propList = new TriggerItem(pType, trigger.MemberName);
          var list = GetAssociatedVerifiersBase(propList, false);
          list.Add(verifier);
        }
      }

      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.TriggerAdded, verifier, trigger));
    }

    /// <summary>
    /// Removes the verifier from the trigger lists of the trigger's type and its subclasses.
    /// </summary>
    /// <param name="verifier"></param>
    /// <param name="trigger"></param>
    protected internal virtual void UnregisterTrigger(Verifier verifier, TriggerItem trigger) {
      // Find all types that are the trigger's type or subclasses of the trigger's type.
      foreach (var pType in _typeVerifiersMap.Keys.ToList()) {
        var pType2 = trigger.Type;
        if (IsOrInheritsFrom(pType, pType2)) {
          var triggerItem = new TriggerItem(pType, trigger.MemberName);
          var list = GetAssociatedVerifiersBase(triggerItem, false);
          list.Remove(verifier);
        }
      }
      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.TriggerRemoved, verifier, trigger));
    }
    #endregion

    #region private methods

    private static void HandleVerifierResults(object instance, IEnumerable<VerifierResult> verifierResults, VerifierExecutionModes executionMode) {
      var notifier = instance as INotifyVerifierResults;
      if (notifier != null) {
        notifier.HandleVerifierResults(verifierResults, executionMode);
      }
    }

    /// <summary>
    /// Results are appended to verifierContext.VerifierResults, which is created if missing. The
    /// returned collection is that same context collection, including any results it held before.
    /// </summary>
    private VerifierResultCollection ExecuteCollection(IEnumerable<Verifier> verifiers, VerifierExecutionModes modes, object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      if (verifierContext.VerifierResults == null) {
        verifierContext.VerifierResults = new VerifierResultCollection();
      }
      verifierContext.VerifierEngine = this;
      verifierContext.EndOfBatch = false; // not yet

      var proceed = true;

      foreach (var verifier in verifiers) {
        // ExecutionModes is a flag set. A verifier runs only if it shares at least one mode bit
        // with this call.
        if ((verifier.VerifierOptions.ExecutionModes & modes) > 0) {
          verifierContext.Verifier = verifier;
          if (triggerContext != null) {
            proceed = verifier.ExecuteTrigger(triggerContext, verifierContext);
          } else {
            // In instance mode, verifiers whose ApplicableType does not match have come in only
            // through their trigger links. The target to check is then reached through the first
            // link whose trigger type matches.
            if (verifier.ApplicableType.IsAssignableFrom(itemToVerify.GetType())) {
              proceed = verifier.Execute(itemToVerify, null, verifierContext);
            } else {
              // special case to handle in memory query trigger support
              try {
                var triggerLink = verifier.TriggerLinks.FirstOrDefault(tl => tl.TriggerItem.Type.IsAssignableFrom(itemToVerify.GetType()));
                var item = triggerLink.TargetNavigator(itemToVerify);
                proceed = verifier.Execute(item, null, verifierContext);
              } catch (Exception) {
                // Any failure here is reported as an InvalidOperationException, including a
                // missing link, a navigator that throws or a verifier that throws. The original
                // exception is not kept.
                throw new InvalidOperationException("Verifier: " + verifier.ToString() + " has an issue with its Triggers");
              }
            }
          }
          // A false return from a verifier stops the whole batch, so later verifiers do not run.
          // In Execute this also stops the child graph from being validated.
          if (!proceed) break;
        }
      }
      // The interceptor is called only when the context holds at least one result. That count
      // includes results the context held before this batch.
      if (verifierContext.VerifierResults.Count > 0) {
        EndOfBatch(verifierContext);
      }
      return verifierContext.VerifierResults;
    }

    private void EndOfBatch(VerifierContext verifierContext) {
      // EndOfBatch is set before the interceptor runs, so the interceptor can tell that the batch
      // is complete.
      verifierContext.EndOfBatch = true;
      // is this too early.  any argument for calling this 'outside/after' the end of the execute call - no
      // because you want to know that the end of this batch was completed correctly.
      if (this.BatchInterceptor != null) {
        // The interceptor is called with a null instance and a null trigger context, and its
        // return value is not used here.
        this.BatchInterceptor(null, null, verifierContext);
      }
    }

    protected virtual IList<Verifier> GetAssociatedVerifiers(Type type, bool mustBeSorted) {

      var list = GetAssociatedVerifiersBase(type, mustBeSorted);
      // Concurrent subclasses get a copy, so callers can go through it while verifiers are added
      // or removed.
      if (IsConcurrent) {
        return list.ToList();
      } else {
        return list;
      }
    }

    private VerifierList GetAssociatedVerifiersBase(Type pType, bool mustBeSorted) {
      // Discovery comes first, because it is what creates and fills the type entry through
      // UpdateInheritenceChain.
      DiscoverVerifiers(pType);

      VerifierList list;
      // A fallback entry is made for types that discovery never builds. typeof(object) is one
      // example, because DiscoverVerifiers returns before scanning it.
      if (!_typeVerifiersMap.TryGetValue(pType, out list)) {
        list = new VerifierList();
        _typeVerifiersMap.Add(pType, list);
      }
      if (mustBeSorted) list.SortIfNeeded();
      return list;
    }

    protected virtual IList<Verifier> GetAssociatedVerifiers(TriggerItem triggerItem, bool mustBeSorted) {
      var list = GetAssociatedVerifiersBase(triggerItem, mustBeSorted);
      if (IsConcurrent) {
        return list.ToList();
      } else {
        return list;
      }
    }

    private VerifierList GetAssociatedVerifiersBase(TriggerItem triggerItem, bool mustBeSorted) {
      DiscoverVerifiers(triggerItem.Type);

      VerifierList list;
      // An unregistered trigger gets an empty list, which is stored so later registrations for
      // subclasses can find the key.
      if (!_triggerVerifiersMap.TryGetValue(triggerItem, out list)) {
        list = new VerifierList();
        _triggerVerifiersMap.Add(triggerItem, list);
      }
      if (mustBeSorted) list.SortIfNeeded();
      return list;
    }

    private void UpdateInheritenceChain(Type type) {
      // first deal with type
      if (!_typeVerifiersMap.ContainsKey(type)) {
        var list = new VerifierList();
        foreach (var verifier in this._verifiers) {
          var primaryCandidateType = verifier.ApplicableType;
          // Each verifier is checked against its ApplicableType and each of its trigger types, and
          // is added at most once, even when the type inherits from several of them.
          var candidateTypes = verifier.TriggerLinks.Select(tl => tl.TriggerItem.Type).Where(t => t != primaryCandidateType).Concat(primaryCandidateType).ToList();
          foreach (var candidateType in candidateTypes) {
            if (IsOrInheritsFrom(type, candidateType)) {
              list.Add(verifier);
              break;
            }
          }
        }
        _typeVerifiersMap.Add(type, list);
      }

      // loop through and drill down on any other information that may have been set preemptively at our level
      foreach (var trigger in this._triggerVerifiersMap.Keys.ToList().Reverse<TriggerItem>()) {
        var pType2 = trigger.Type;
        if (IsOrInheritsFrom(type, pType2)) {
          var tProp = new TriggerItem(type, trigger.MemberName);
          if (!_triggerVerifiersMap.ContainsKey(tProp)) {
            var list2 = GetAssociatedVerifiersBase(trigger, false);
            // The subclass gets its own copy of the list. Later registrations reach it through
            // RegisterTrigger's loop over type keys, not through sharing.
            _triggerVerifiersMap.Add(tProp, new VerifierList(list2));
          }
        }
      }
    }

    private bool IsOrInheritsFrom(Type pSubclass, Type pSuperclass) {
      // Interfaces count too, because IsAssignableFrom is true for an implementing class.
      return (pSuperclass.IsAssignableFrom(pSubclass));
    }

    private void DiscoverVerifiersFromVerifierAttributes(Type declaringType, MemberInfo info) {
      var attrs = (VerifierAttribute[])Attribute.GetCustomAttributes(info, typeof(VerifierAttribute));
      if (attrs.Length == 0) return;

      foreach (var attr in attrs) {
        Verifier verifier;
        try {
          // The verifier is built from the declaring type scanned here, not from
          // info.DeclaringType.
          verifier = attr.BuildVerifier(declaringType, info.Name);
        } catch (Exception e) {
          var msg = String.Format("Unable to construct a verifier from attribute type: {2} on method {0}.{1}.", info.DeclaringType, info.Name, attr.GetType());
          throw new VerifierException(msg, e);
        }
        AddVerifier(verifier);
      }
    }

    private IList<Verifier> CopyIfNeeded(IList<Verifier> verifiers) {
      // A concurrent engine already returns copies, so no second copy is made.
      if (IsConcurrent) return verifiers;
      return verifiers.ToList();
    }

    private Predicate<Verifier> BuildPredicate(Type applicableType, Type verifierType, String propertyName) {
      Predicate<Verifier> basePred;

      if (verifierType == null && applicableType == null) {
        basePred = verifier => true;
      } else if (verifierType == null) {
        // applicableType matches verifiers whose ApplicableType is that type or a subtype of it.
        basePred = verifier => applicableType.IsAssignableFrom(verifier.ApplicableType);
      } else if (applicableType == null) {
        basePred = verifier => verifierType.IsAssignableFrom(verifier.GetType());
      } else {
        basePred = verifier => verifierType.IsAssignableFrom(verifier.GetType()) && applicableType.IsAssignableFrom(verifier.ApplicableType);
      }

      // A property filter matches only PropertyValueVerifier instances, and the name comparison is
      // ordinal and case-sensitive. A null or empty name means no filter.
      if (!String.IsNullOrEmpty(propertyName)) {
        return verifier => {
          var pv = verifier as PropertyValueVerifier;
          return (pv != null) && pv.PropertyName.Equals(propertyName) && basePred(verifier);
        };
      }
      return basePred;
    }

    protected virtual IList<Verifier> Verifiers {
      get { 
        if (IsConcurrent) {
          // A concurrent subclass gets a snapshot, so enumeration is not broken by a change made
          // at the same time.
          return _verifiers.ToList();
        } else {
          return _verifiers;
        }
      }
    }

    // Overridden by subclasses that are indeed concurrent
    protected virtual Boolean IsConcurrent {
      get { return false; }
    }
    #endregion

    /// <summary>
    /// This is just a subclass of List&lt;Verifier&gt; that has the ability to handle 'ReadOnlyCollection' semantics
    /// and provide an 'IsSorted' flag.
    /// </summary>
    private class VerifierList : List<Verifier> {
      private bool _isSorted;

      private ReadOnlyCollection<Verifier> _readOnlyWrapper;

      public VerifierList() {
        _isSorted = false;
      }

      public VerifierList(IEnumerable<Verifier> verifiers)
        : base(verifiers) {
        _isSorted = false;
      }

      /// <summary>
      /// This Add hides List.Add instead of overriding it. It clears the sorted flag only when
      /// called through a VerifierList reference.
      /// </summary>
      public new void Add(Verifier verifier) {
        base.Add(verifier);
        _isSorted = false;
      }

      /// <summary>
      /// The wrapper is cached and shows the live list, so later changes are visible through the
      /// same instance.
      /// </summary>
      public new ReadOnlyCollection<Verifier> AsReadOnly() {
        if (_readOnlyWrapper == null) {
          _readOnlyWrapper = base.AsReadOnly();
        }
        return _readOnlyWrapper;
      }

      public bool IsSorted {
        get { return _isSorted; }
      }

      public void SortIfNeeded() {
        if (_isSorted) return;
        // Sort uses the default comparer of Verifier, so Verifier must provide an ordering.
        // List.Sort is not stable for equal items.
        Sort();
        _isSorted = true;
      }

    }
  }

}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Resources;

using FensaFen.Util;

namespace FensaFen.Verification
{
  #region VerifierEngine class
  /// <summary>
  /// The <b>VerifierEngine</b> class.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The main use of this class is for exectuting verifiers against applicable
  /// types or instances.
  /// </para><para>
  /// It also provides a means to add verifiers. Typically, though, verifier are
  /// added through the <see cref="DiscoverVerifiers"/> method which uses reflection
  /// to find verifiers associated with an entity.
  /// </para><para>
  /// Events are provided to listen to when this happens. In particular,
  /// <see cref="VerifierEngineCreated"/> is a static event that is triggered
  /// whenever a new instance of this class is created.
  /// </para><para>
  /// Note that this class is <b>not</b> thread-safe. Therefore, make sure only one
  /// thread executes methods on an instance of this class.
  /// </para>
  /// </remarks>
  public class VerifierEngine
  {
    #region Delegates

    /// <summary>
    /// Delegate that translates a raw property name into the display name that should be
    /// shown in a value for a verifier generated error message.
    /// </summary>
    /// <param name="pType">Type that the property is part of.</param>
    /// <param name="pPropertyName">Name of the property</param>
    /// <returns>Translated property name.</returns>
    /// <seealso cref="VerifierEngine.PropertyNameToDisplayNameTranslator"/>
    public delegate string PropertyNameTranslator(Type pType, string pPropertyName);

    /// <summary>
    /// Delegate that can be used to intercept "execute" calls before they are actually
    /// executed on the verifier.
    /// </summary>
    /// <param name="pInstance">Instance being verified.</param>
    /// <param name="pTriggerContext">Trigger context (or null, if instance was checked
    /// via <see cref="VerifierEngine.Execute(object, VerifierContext)"/>.</param>
    /// <param name="pVerifierContext">Verifier context.</param>
    /// <returns><see cref="VerifierOnErrorMode"/> saying whether to keep going with the rest
    /// of the checks or not.</returns>
    /// <remarks>Use this to add common functionality like checking the state of the entity
    /// should have before any entity verification routines are called. If checking the entity
    /// has a previous state besides the current one, then the method should return
    /// <see cref="VerifierOnErrorMode.Stop"/> and no other checks will be executed.</remarks>
    public delegate VerifierOnErrorMode VerifierBatchInterceptor(object pInstance, TriggerContext pTriggerContext, VerifierContext pVerifierContext);

    #endregion

    /// <summary>
    /// Logger.
    /// </summary>
    private static log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    #region Class variables

    // Most variables are set to null unless needed - optimization so that we don't allocate
    // memory for variables we don't use

    private System.Resources.ResourceManager mFallbackResourceManager;

    /// <summary>
    /// Our list of all known verifiers. We'll use this list to search for new matching verifiers being executed.
    /// </summary>
    private List<Verifier> mVerifiers = new List<Verifier>();

    /// <summary>
    /// List of all types we've discovered. Keep track of this list so we don't do discovery multiple times.
    /// </summary>
    private Set<Type> mDiscoveredTypes = new Set<Type>();

    private VerifierOnErrorMode mDefaultOnErrorMode = VerifierOnErrorMode.Continue;
    private object mDefaultCustomContext;
    private object mDefaultVerifierProviderContext;
    private bool mEnabled = true;

    private PropertyNameTranslator mPropertyNameToDisplayNameTranslator;

    private VerifierBatchInterceptor mBatchInterceptor;

    /// <summary>
    /// Map of triggers to list of verifiers that should be executed on that trigger.
    /// </summary>
    private Dictionary<TriggerItem, VerifierList> mTriggerVerifiersMap = new Dictionary<TriggerItem, VerifierList>();

    /// <summary>
    /// Map of types to list of verifiers that apply to that type.
    /// </summary>
    private Dictionary<Type, VerifierList> mTypeVerifiersMap = new Dictionary<Type, VerifierList>();

    /// <summary>
    /// The counter starts at 1 and is not reset by Clear.
    /// </summary>
    private int mNextInitializationOrder = 1;
    #endregion

    #region Constructor and events

    /// <summary>
    /// Creates an instance of the VerifierEngine class.
    /// The static <see cref="VerifierEngineCreated" /> event is used to notify
    /// the consuming application of the construction.
    /// </summary>
    public VerifierEngine()
    {
      // Raised before the license check below, so handlers see Enabled as true. The check then
      // overwrites mEnabled, which replaces any Enabled value a handler set.
      OnVerifierEngineCreated(new VerifierEngineCreatedEventArgs(this));

      // Without the VerificationEngine right this leaves the engine disabled for good, because the
      // Enabled setter refuses changes when the right is missing.
      mEnabled = AuthHelper.Instance.IsAuthorized(AuthorizationRight.VerificationEngine);
    }

    /// <summary>
    /// Static event that is raised whenever a new instance of this class is
    /// created. This can be used as a central location to hook up to events in
    /// the <see cref="VerifierEngine" /> and add stuff (such as a
    /// <see cref="BatchInterceptor"/> to customize consumer needs.
    /// </summary>
    public static event EventHandler<VerifierEngineCreatedEventArgs> VerifierEngineCreated;

    /// <summary>
    /// Event is raised when the number of <see cref="Verifier">verifiers</see> in
    /// this <see cref="VerifierEngine" /> changes.
    /// </summary>
    /// <example><code>
    /// private void HookupVerifiersChanged(VerifierEngine pEngine)
    /// {
    ///   pEngine.VerifiersChanged += (s,e) =>
    ///   {
    ///     switch (e.VerifiersChangedType)
    ///     {
    ///       case VerifiersChangedType.VerifierAdded:
    ///         Console.WriteLine("Verifier added: {0}", e.Verifier);
    ///         break;
    ///       case VerifiersChangedType.VerifierRemoved:
    ///         Console.WriteLine("Verifier removed: {0}", e.Verifier);
    ///         break;
    ///       case VerifiersChangedType.TriggerAdded:
    ///         Console.WriteLine("Trigger added: '{0}' for type: {1} and property: {2}. Verifier: {3}",
    ///             e.TriggerItem, e.Verifier);
    ///         break;
    ///       case VerifiersChangedType.TriggerRemoved:
    ///         Console.WriteLine("Trigger removed: '{0}' for type: {1} and property: {2}. Verifier: {3}",
    ///             e.TriggerItem, e.Verifier);
    ///         break;
    ///     }
    ///   };
    /// }
    /// </code></example>
    /// <seealso cref="VerifiersChangedEventArgs" />
    /// <seealso cref="VerifiersChangedType" />
    public event EventHandler<VerifiersChangedEventArgs> VerifiersChanged;

    /// <summary>
    /// Raises the static <see cref="VerifierEngineCreated" /> event.
    /// </summary>
    /// <param name="pArgs">Event arguments.</param>
    protected static void OnVerifierEngineCreated(VerifierEngineCreatedEventArgs pArgs)
    {
      // The event is static, so the sender is always null; handlers get the engine from the args.
      if (VerifierEngineCreated != null)
        VerifierEngineCreated(null, pArgs);
    }

    #endregion

    #region Public methods and properties (not otherwise associated w/ exeucting verifiers or discovery)

    /// <summary>
    /// Gets or sets the default on-error mode when verifiers execute. Defaults to
    /// <see cref="VerifierOnErrorMode.Continue" />, meaning that all verifiers run in a batch
    /// if needed, regardless of any results.
    /// </summary>
    /// <remarks>
    /// The <see cref="VerifierContext" /> passed into an Execute method
    /// can override behavior to be verifier specific.
    /// </remarks>
    public VerifierOnErrorMode DefaultOnErrorMode
    {
      get { return mDefaultOnErrorMode; }
      set { mDefaultOnErrorMode = value; }
    }

    /// <summary>
    /// Context object to default executing verifiers in this engine with. Defaults to
    /// <c>null</c>.
    /// </summary>
    public object DefaultCustomContext
    {
      get { return mDefaultCustomContext; }
      set { mDefaultCustomContext = value; }
    }

    /// <summary>
    /// Gets or sets the default value for the context provided to discovered verifier
    /// providers via the <see cref="VerifierProviderAttribute"/>.
    /// </summary>
    public object DefaultVerifierProviderContext
    {
      get { return mDefaultVerifierProviderContext; }
      set { mDefaultVerifierProviderContext = value; }
    }

    /// <summary>
    /// Gets or sets the resource manager to use to generate default messages when no
    /// other message has been specified. Defaults to <see cref="VerifierErrorsResource.ResourceManager">VerifierErrorsResource.ResourceManager</see>.
    /// </summary>
    public ResourceManager ErrorsResourceManager
    {
      get { return VerifierErrorsResource.ResourceManager; }
      set
        {
        // The original manager is captured on the first set, before the field is overwritten.
        // Setting null afterwards restores it.
        if ( mFallbackResourceManager == null )
          {
          mFallbackResourceManager = VerifierErrorsResource.ResourceManager;
          }

        ResourceManager rm = value ?? mFallbackResourceManager;


        // Also note that ResourceManager doesn't allow you to set your own ResourceSet, so have to do this oddness.
        typeof(VerifierErrorsResource).GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic).
          SetValue(null, rm);
        }
    }

    /// <summary>
    /// Gets or sets the interceptor to run before verifiers are actually executed. Use this
    /// to run common checks before executing business-specific verifiers.
    /// </summary>
    public VerifierBatchInterceptor BatchInterceptor
    {
      get { return mBatchInterceptor; }
      set { mBatchInterceptor = value; }
    }

    /// <summary>
    /// Gets whether a given license enables this feature.
    /// </summary>
    public bool Enabled
    {
      get { return mEnabled; }
      set
      {
        if ( AuthHelper.Instance.IsAuthorized(AuthorizationRight.VerificationEngine) )
        {
          mEnabled = value;
        }
      }
    }

    /// <summary>
    /// Gets or sets the translator delegate used to translate a property name into
    /// its display name used in auto generated messages.
    /// </summary>
    /// <remarks>
    /// By default, the <see cref="Thread.CurrentThread">CurrentThread</see> uses the
    /// <see cref="TextInfo">TextInfo</see> class to modify the casing on the display
    /// name. If translation results in a null, empty, or whitespace value, then
    /// the original property name is just used.
    /// </remarks>
    /// <example><code>
    /// private void HookUpPropertyTranslator(VerifierEngine pEngine)
    /// {
    ///   pEngine.PropertyNameToDisplayNameTranslator = (pType, pPropName) =>
    ///   {
    ///     if (String.IsNullOrWhiteSpace(mc.Language)) return pPropName;
    ///
    ///     LocalizerItem item = from mt in mMasterTranslations
    ///                          where mt.Language == mc.Language &&
    ///                                mt.ContextMatches(pType.Name, pPropName)
    ///                          select mt;
    ///
    ///     return item == null ? pPropName : item.Translation;
    ///   };
    /// }
    /// </code></example>
    public PropertyNameTranslator PropertyNameToDisplayNameTranslator
    {
      get { return mPropertyNameToDisplayNameTranslator; }
      set { mPropertyNameToDisplayNameTranslator = value; }
    }

    #endregion

    #region Public methods - discovery

    /// <summary>
    /// Clears the list of verifiers and discovered types.
    /// </summary>
    /// <remarks>
    /// Think very long and hard before doing this! Besides the impact this will
    /// have on subsequent method calls to retrieve or execute verifiers, certain
    /// listeners to the static events <see cref="VerifierEngineCreated" /> and
    /// <see cref="PropertyManager.TypePropertySetAdded" />
    /// might have been unhooked in anticipation of being executed more than once per type.
    /// </remarks>
    /// <seealso cref="VerifierEngineCreated" />
    /// <seealso cref="PropertyManager.TypePropertySetAdded" />
    public void Clear()
    {
      // No events are raised here, and the verifiers keep their VerifierEngine reference. Passing
      // a cleared verifier back to AddVerifier returns without re-adding it.
      mDiscoveredTypes.Clear();
      mTriggerVerifiersMap.Clear();
      mTypeVerifiersMap.Clear();
      mVerifiers.Clear();
    }

    /// <summary>
    /// Discover verifiers (and their discovery points) for a given type, and associating
    /// verifiers discovered as <see cref="RunWhen" /> criteria met with this
    /// <see cref="VerifierEngine" />.
    /// </summary>
    /// <param name="pType">Runtime type.</param>
    public void DiscoverVerifiers(Type pType)
    {
      DiscoverVerifiers(pType, null);
    }

    /// <summary>
    /// Discover verifiers (and their discovery points) for a given type,and associating
    /// verifiers discovered as <see cref="RunWhen" /> criteria met with this
    /// <see cref="VerifierEngine" />.
    /// </summary>
    /// <param name="pType">Runtime type.</param>
    /// <param name="pVerifierProviderContext">If an attribute target method has an argument,
    /// this value is passed to it when invoked.</param>
    public void DiscoverVerifiers(Type pType, object pVerifierProviderContext)
    {
      // Without the license, discovery only logs and returns, so callers get no exception and no
      // verifiers.
      if (! AuthHelper.Instance.IsAuthorized(AuthorizationRight.VerificationEngine))
      {
        Log.Error("Verifier discovery disabled due to license restrictions");
        return;
      }

      // The type is marked before anything else runs. AddVerifier calls DiscoverVerifiers again
      // for the same type and for base types, and this check ends that re-entry. An interface or
      // object has no base type, so null arrives here from those calls.
      if (pType == null) return;
      if (mDiscoveredTypes.Contains(pType)) return;

      mDiscoveredTypes.Add(pType);

      if (pType != typeof (object))
      {
        // Call for base types first so that things are discovered in the proper stack order (base first, derived last)
        DiscoverVerifiers(pType.BaseType);

        // The type map entry must exist before the property and provider scans. That way,
        // verifiers added from them are put in this type's list by AddVerifier's step A.
        UpdateInheritenceChain(pType);
        


        // Now look for verifiers discoverable via attributes on properties.
        PropertyInfo[] props = pType.GetProperties(BindingFlags.Public | BindingFlags.Static |
                                                   BindingFlags.Instance | BindingFlags.DeclaredOnly);
        foreach (PropertyInfo info in props)
        {
          DiscoverVerifiersFromVerifierAttributes(info);
        }

        // Only provider methods receive this context, so the defaulting can wait until after the
        // property scan.
        if (pVerifierProviderContext == null) pVerifierProviderContext = DefaultVerifierProviderContext;

        // Finally, discover verifiers from methods with the appropriate attribute.
        MethodInfo[] methods = pType.GetMethods(BindingFlags.Public | BindingFlags.Static |
                                                  BindingFlags.Instance | BindingFlags.DeclaredOnly);
        foreach (MethodInfo info in methods)
        {
          DiscoverVerifiersFromProviderAttribute(info, pVerifierProviderContext);
        }
      }
    }

    /// <summary>
    /// Discover verifiers defined in the executing application's config file under the
    /// section tree <see cref="VerificationSection.SectionName">&lt;verification&gt;</see>.
    /// </summary>
    public void DiscoverVerifiersFromConfig()
    {
      string fileName = VerificationSection.ConfigName;
      if (File.Exists(fileName))
      {
        DiscoverVerifiersFromConfig(fileName);
      }
      else
      {
        // GetEntryAssembly can be null in some hosts. In that case the message simply ends after
        // the colon.
        throw new VerifierException(String.Format("No config file found in default application domain: {0}",
          Assembly.GetEntryAssembly()));
      }
    }

    /// <summary>
    /// Discover verifiers, wrappers, providers, and discovery points explicitly coded
    /// in the specified config file (or defaults).
    /// </summary>
    /// <param name="pFileName">Fully qualified file name of the config file.</param>
    /// <exception cref="VerifierException">For validation type issues (see message) and
    /// for type instantiation problems (see InnerException).</exception>
    /// <remarks>
    /// In the event a <see cref="VerifierElement">&lt;verifier&gt;</see> element omits a
    /// <see cref="VerifierElement.ExecutionMode" /> or a
    /// <see cref="VerifierElement.RunWhen" /> attribute, then the associated default
    /// value from <see cref="VerificationSection" /> is used. If the verification
    /// element doesn't specify a verifier argument type, then it is expected the verifier
    /// defines it's own argument type via attribute or convention and has a public
    /// constructor that accepts this argument.
    /// </remarks>
    public void DiscoverVerifiersFromConfig(String pFileName)
    {
      if (! AuthHelper.Instance.IsAuthorized(AuthorizationRight.VerificationEngine))
      {
        Log.Error("Verifier discovery disabled due to license restrictions");
        return;
      }

      if (pFileName == null)
      {
        throw new ArgumentNullException("pFileName");
      }
      if (! File.Exists(pFileName))
      {
        throw new VerifierException("File does not exist: " + pFileName);
      }

      VerificationSection section = VerificationSection.GetSection(pFileName);
      BuildVerifiers(section);
    }

    /// <summary>
    /// Discover verifiers explicitly coded
    /// in the <i>&lt;verification&gt;</i> section over a stream to the config file.
    /// </summary>
    /// <param name="pStream">Stream of the config file.</param>
    /// <exception cref="VerifierException">For validation type issues (see message) and
    /// for type instantiation problems (see InnerException).</exception>
    /// <remarks>
    /// In the event a <see cref="VerifierElement">&lt;verifier&gt;</see> element omits a
    /// <see cref="VerifierElement.ExecutionMode" /> or a
    /// <see cref="VerifierElement.RunWhen" /> attribute, then the associated default
    /// value from <see cref="VerificationSection" /> is used. If the verification
    /// element doesn't specify a verifier argument type, then it is expected the verifier
    /// defines it's own argument type via attribute or convention and has a public
    /// constructor that accepts this argument. If not, an exception is thrown and
    /// work is stopped.
    /// </remarks>
    public void DiscoverVerifiersFromConfig(Stream pStream)
    {
      if (! AuthHelper.Instance.IsAuthorized(AuthorizationRight.VerificationEngine))
      {
        Log.Error("Verifier discovery disabled due to license restrictions");
        return;
      }

      if (pStream == null)
      {
        throw new ArgumentNullException("pStream");
      }

      VerificationSection section = VerificationSection.DeserializeFromConfigStream(pStream);
      if (section == null)
      {
        throw new VerifierException("<" + VerificationSection.SectionName +
                                    "> element does not exist in given stream");
      }
      BuildVerifiers(section);
    }

    #region Discover verifiers from config

    private void BuildVerifiers(VerificationSection pSection)
    {
      if (pSection == null)
      {
        throw new ArgumentNullException("pSection");
      }

      // Elements are built and added in file order. A failure stops the loop, and verifiers
      // already added from this section remain in the engine.
      foreach (var item in pSection.Verifiers)
      {
        Verifier verifier = BuildVerifier((VerifierElement)item);
        if (verifier != null) AddVerifier(verifier);
      }
    }

    private static Verifier BuildVerifier(VerifierElement pElement)
    {
      VerifierArgs verifierArgs = BuildVerifierArgs(pElement);
      try
      {
        // The verifier type needs a public constructor that takes its args object. Exceptions
        // thrown by that constructor arrive wrapped, so the inner message is reported.
        return (Verifier)Activator.CreateInstance(pElement.VerifierType, new object[]{verifierArgs});
      }
      catch (Exception ex)
      {
        throw BuildVerifierException("Could not instantiate verifier", pElement, (ex.InnerException ?? ex).Message);
      }
    }

    private static VerifierArgs BuildVerifierArgs(VerifierElement pElement)
    {
      // The args type is the declared type of the verifier's TypedVerifierArgs property. It must
      // have a public constructor that takes the VerifierElement.
      Type argsType = ReflectionFns.GetProperty(pElement.VerifierType, "TypedVerifierArgs").PropertyType;
      try
      {
        return (VerifierArgs)Activator.CreateInstance(argsType, new object[]{pElement});
      }
      catch (Exception ex)
      {
        throw BuildVerifierException("Could not instantiate " + argsType.Name, pElement, (ex.InnerException ?? ex).Message);
      }
    }

    private static VerifierException BuildVerifierException(String pMsg, VerifierElement pElement,
                                                            String pInnerExceptionMsg)
    {
      return new VerifierException(pMsg + " for verifierType='" + pElement.VerifierTypeName +
                                   "', applicableType='" + pElement.ApplicableTypeName + "': " + pInnerExceptionMsg);
    }

    #endregion

    #endregion

    #region Public methods - executing verifiers

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> for a given type or instance and can be executed
    /// on behalf of that type or instance.
    /// </summary>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pInstance)
    {
      // The cast selects the VerifierContext overload. A bare null matches both the string and
      // VerifierContext overloads, and the call would not compile.
      return Execute(pInstance, (VerifierContext)null);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see>, based on a given <see cref="VerifierContext">
    /// context</see> for a given type or instance, and can be executed
    /// on behalf of that type or instance.
    /// </summary>
    /// <param name="pVerifierContext">Verifier context to determine necessary criteria,
    /// if any.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pInstance, VerifierContext pVerifierContext)
    {
      // The cast routes to the whole-instance path. A null list means the instance's runtime type
      // is looked up and sorted.
      return Execute(pInstance, (IEnumerable<Verifier>)null, pVerifierContext);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> from a given list and can be executed
    /// on behalf of that type or instance.
    /// </summary>
    /// <param name="pVerifiers">Given list of verifiers to execute against.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pInstance, IEnumerable<Verifier> pVerifiers, VerifierContext pVerifierContext)
    {
      if (pInstance == null)
      {
        throw new ArgumentNullException("pInstance");
      }

      // When disabled, neither discovery nor any verifier runs, and the caller gets an empty
      // collection.
      if (! Enabled)
      {
        return new VerifierResultCollection();
      }

      if (pVerifiers == null)
      {
        pVerifiers = GetAssociatedVerifiersBase(pInstance.GetType(), true);
      }

      if (pVerifierContext == null)
      {
        // A new context is built for each call when none is given, so results never carry over
        // between such calls.
        pVerifierContext = new VerifierContext(this.DefaultOnErrorMode, this.DefaultCustomContext);
      }

      return ExecuteCollection(pVerifiers, VerifierExecutionModes.Instance, pInstance, null, pVerifierContext);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Postset">discovered as
    /// <b>post-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>post-set</b> property changes
    /// should initiate verification. May be <c>null</c> if only interested in the
    /// type information.</param>
    /// <param name="pMemberName">Member (property) name whose <b>post-set</b> changes
    /// should initiate verification.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, String pMemberName)
    {
      // A null literal binds to the VerifierContext overload because it is more specific than
      // object. This is therefore the post-set path, not a pre-set with a null proposed value.
      return Execute(pTriggerItemInstance, pMemberName, null);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Postset">discovered as
    /// <b>post-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>post-set</b> property changes
    /// should initiate verification. May be <c>null</c> if only interested in the
    /// type information.</param>
    /// <param name="pMemberName">Member (property) name whose <b>post-set</b> changes
    /// should initiate verification.</param>
    /// <param name="pVerifierContext">Verifier context to determine necessary criteria,
    /// if any.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, String pMemberName,
                                           VerifierContext pVerifierContext)
    {
      // The trigger is keyed by the instance's runtime type, not a declared type, so the instance
      // must not be null.
      var triggerItem = new TriggerItem(pTriggerItemInstance.GetType(), pMemberName);
      return Execute(pTriggerItemInstance, triggerItem, pVerifierContext);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Postset">discovered as
    /// <b>post-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>post-set</b> property changes
    /// should initiate verification. May be <c>null</c> if only interested in the
    /// type information.</param>
    /// <param name="pPropertyDescriptor">Property that was changed. Use this method
    /// instead of one with the string variable to be more typesafe (and not have to
    /// worry about using magic strings).</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, PropertyDescriptor pPropertyDescriptor,
                                           VerifierContext pVerifierContext)

    {
      var triggerItem = new TriggerItem(pPropertyDescriptor);
      return Execute(pTriggerItemInstance, triggerItem, pVerifierContext);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Postset">discovered as
    /// <b>post-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name, and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>post-set</b> property changes
    /// should initiate verification. May be <c>null</c> if only interested in the
    /// type information.</param>
    /// <param name="pTriggerItem">Trigger item representing type and member name.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, TriggerItem pTriggerItem,
                                           VerifierContext pVerifierContext)
    {
      if (pTriggerItemInstance == null)
      {
        throw new ArgumentNullException("pTriggerItemInstance");
      }

      if (! Enabled)
      {
        return new VerifierResultCollection();
      }

      if (pVerifierContext == null)
      {
        pVerifierContext = new VerifierContext(this.DefaultOnErrorMode, this.DefaultCustomContext);
      }

      var verifiers = GetAssociatedVerifiersBase(pTriggerItem, true);
      // Post-set checks carry no proposed value, because the property has already changed.
      var triggerContext = new TriggerContext(pTriggerItem, pTriggerItemInstance, TriggerTiming.Postset, null);
      return ExecuteCollection(verifiers, VerifierExecutionModes.OnPostsetTriggers, pTriggerItemInstance, triggerContext, pVerifierContext);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name, and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>pre-set</b> property changes
    /// should initiate verification. Required, since an instance is used to cache the previous
    /// value of a property prior to the preset taking place.</param>
    /// <param name="pMemberName">Member (property) name whose <b>pre-set</b> changes
    /// should initiate verification.</param>
    /// <param name="pProposedValue">Value that is about to be set.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, String pMemberName, object pProposedValue)
    {
      // Callers who need a pre-set check with a null proposed value must use this four-argument
      // form or cast the null to object. Otherwise the three-argument call resolves to post-set.
      return Execute(pTriggerItemInstance, pMemberName, pProposedValue, null);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name, and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>pre-set</b> property changes
    /// should initiate verification. Required, since an instance is used to cache the previous
    /// value of a property prior to the preset taking place.</param>
    /// <param name="pMemberName">Member (property) name whose <b>pre-set</b> changes
    /// should initiate verification.</param>
    /// <param name="pProposedValue">Value that is about to be set.</param>
    /// <param name="pVerifierContext">Verifier context to determine necessary criteria,
    /// if any.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, String pMemberName, object pProposedValue, VerifierContext pVerifierContext)
    {
      var triggerItem = new TriggerItem(pTriggerItemInstance.GetType(), pMemberName);
      return Execute(pTriggerItemInstance, triggerItem, pProposedValue, pVerifierContext);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name, and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>pre-set</b> property changes
    /// should initiate verification. Required, since an instance is used to cache the previous
    /// value of a property prior to the preset taking place.</param>
    /// <param name="pPropertyDescriptor">Property that is being changed. Use this method
    /// instead of one with the string variable to be more typesafe (and not have to
    /// worry about using magic strings).</param>
    /// <param name="pProposedValue">Value that is about to be set.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, PropertyDescriptor pDescriptor, object pProposedValue)
    {
      return Execute(pTriggerItemInstance, pDescriptor, pProposedValue, null);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name, and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>pre-set</b> property changes
    /// should initiate verification. Required, since an instance is used to cache the previous
    /// value of a property prior to the preset taking place.</param>
    /// <param name="pPropertyDescriptor">Property that is being changed. Use this method
    /// instead of one with the string variable to be more typesafe (and not have to
    /// worry about using magic strings).</param>
    /// <param name="pProposedValue">Value that is about to be set.</param>
    /// <param name="pVerifierContext">Verifier context to determine necessary criteria,
    /// if any.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, PropertyDescriptor pDescriptor, object pProposedValue, VerifierContext pVerifierContext)
    {
      var triggerItem = new TriggerItem(pDescriptor);
      return Execute(pTriggerItemInstance, triggerItem, pProposedValue, pVerifierContext);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name, and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>pre-set</b> property changes
    /// should initiate verification. Required, since an instance is used to cache the previous
    /// value of a property prior to the preset taking place.</param>
    /// <param name="pTriggerItem">Trigger item representing type and member name.</param>
    /// <param name="pProposedValue">Value that is about to be set.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, TriggerItem pTriggerItem, object pProposedValue)
    {
      return Execute(pTriggerItemInstance, pTriggerItem, pProposedValue, null);
    }

    /// <summary>
    /// Gets a list of <see cref="Verifier">verifiers</see> which are <see cref="RunWhen.Preset">discovered as
    /// <b>pre-set</b> criteria met</see> for a given type or instance based on a
    /// trigger property name, and can be executed on behalf of that type
    /// or instance.
    /// </summary>
    /// <param name="pTriggerItemInstance">Instance whose <b>pre-set</b> property changes
    /// should initiate verification. Required, since an instance is used to cache the previous
    /// value of a property prior to the preset taking place.</param>
    /// <param name="pTriggerItem">Trigger item representing type and member name.</param>
    /// <param name="pProposedValue">Value that is about to be set.</param>
    /// <param name="pVerifierContext">Verifier context to determine necessary criteria,
    /// if any.</param>
    /// <seealso cref="RunWhen" />
    /// <seealso cref="VerifierModeFlags" />
    public VerifierResultCollection Execute(object pTriggerItemInstance, TriggerItem pTriggerItem, object pProposedValue, VerifierContext pVerifierContext)
    {
      if (pTriggerItemInstance == null)
      {
        throw new ArgumentNullException("pTriggerItemInstance");
      }

      if (! Enabled)
      {
        return new VerifierResultCollection();
      }

      if (pVerifierContext == null)
      {
        pVerifierContext = new VerifierContext(this.DefaultOnErrorMode, this.DefaultCustomContext);
      }

      var verifiers = GetAssociatedVerifiersBase(pTriggerItem, true);
      var triggerContext = new TriggerContext(pTriggerItem, pTriggerItemInstance, TriggerTiming.Preset, pProposedValue);
      return ExecuteCollection(verifiers, VerifierExecutionModes.OnPresetTriggers, pTriggerItemInstance, triggerContext, pVerifierContext);
    }

    #endregion

    #region Public methods - Verifier accessors

    /// <summary>
    /// Whether this <b>VerifierEngine</b> contains a given verifier.
    /// </summary>
    /// <param name="pVerifier">Verifier to look for.</param>
    public bool ContainsVerifier(Verifier pVerifier)
    {
      return mVerifiers.Contains(pVerifier);
    }

    /// <summary>
    /// Search for a verifier where a match is found based on a given predicate.
    /// </summary>
    /// <param name="pPredicate">Delegate method to determine match.</param>
    /// <returns>The "first" match found or null.</returns>
    public Verifier GetVerifier(Predicate<Verifier> pPredicate)
    {
      foreach (Verifier verifier in mVerifiers)
      {
        // mVerifiers keeps the order in which verifiers were added, so "first" means earliest
        // added.
        if (pPredicate(verifier)) return verifier;
      }
      return null;
    }

    /// <summary>
    /// Get a verifier based on a specific type, property name, and runtime verifier type,
    /// if necessary.
    /// </summary>
    /// <param name="pApplicableType">Applicable type of verifier to search for, or null to ignore criteria.</param>
    /// <param name="pVerifierType">Runtime verifier type of verifier to search for, or null to ignore criteria</param>
    /// <param name="pPropertyName">Property name of verifier to search for, or null to ignore criteria.</param>
    /// <returns>Verifier, if found, or null.</returns>
    public Verifier GetVerifier(Type pApplicableType, Type pVerifierType, String pPropertyName)
    {
      return GetVerifier(BuildPredicate(pApplicableType, pVerifierType, pPropertyName));
    }

    /// <summary>
    /// Gets a all verifiers for this <b>VerifierEngine</b>.
    /// </summary>
    public VerifierCollection GetVerifiers()
    {
      return new VerifierCollection(mVerifiers);
    }

    /// <summary>
    /// Gets a list of verifiers contained in this <b>VerifierEngine</b> for a given type,
    /// including verifiers associated with superclasses.
    /// </summary>
    /// <param name="pType"></param>
    public VerifierCollection GetVerifiers(Type pType)
    {
      return new VerifierCollection(GetAssociatedVerifiersBase(pType, true));
    }

    /// <summary>
    /// Gets a list of verifiers contained in this <b>VerifierEngine</b> for a given
    /// <see cref="TriggerItem">trigger item</see>, including verifiers associated with
    /// superclasses of the type specified in the trigger item that have the same
    /// member name (if not virtual) or overridden (if virtual).
    /// </summary>
    /// <param name="pTriggerItem">Trigger item.</param>
    public VerifierCollection GetVerifiers(TriggerItem pTriggerItem)
    {
      return new VerifierCollection(GetAssociatedVerifiersBase(pTriggerItem, true));
    }

    /// <summary>
    /// Gets a list of verifiers based on some predicate.
    /// </summary>
    /// <param name="pPredicate">Delegate method to determine match.</param>
    public VerifierCollection GetVerifiers(Predicate<Verifier> pPredicate)
    {
      var results = new VerifierCollection();
      foreach (Verifier verifier in mVerifiers)
      {
        if (pPredicate(verifier)) results.Add(verifier);
      }
      return results;
    }

    /// <summary>
    /// Get a list of verifiers based on a specific type, property name, and runtime verifier type,
    /// if necessary.
    /// </summary>
    /// <param name="pApplicableType">Applicable type of verifiers to search for, or null to ignore criteria.</param>
    /// <param name="pVerifierType">Runtime verifier type of verifiers to search for, or null to ignore criteria</param>
    /// <param name="pPropertyName">Property name of verifier to search for, or null to ignore criteria.</param>
    /// <returns>Verifier, if found, or null.</returns>
    public VerifierCollection GetVerifiers(Type pApplicableType, Type pVerifierType, String pPropertyName)
    {
      return GetVerifiers(BuildPredicate(pApplicableType, pVerifierType, pPropertyName));
    }

    private Predicate<Verifier> BuildPredicate(Type pApplicableType, Type pVerifierType, String pPropertyName)
    {
      Predicate<Verifier> basePred;

      if (pVerifierType == null && pApplicableType == null)
      {
        basePred = pVerifier => true;
      }
      else if (pVerifierType == null)
      {
        // This matches verifiers whose applicable type is the given type or derives from it.
        basePred = pVerifier => pApplicableType.IsAssignableFrom(pVerifier.ApplicableType);
      }
      else if (pApplicableType == null)
      {
        basePred = pVerifier => pVerifierType.IsAssignableFrom(pVerifier.GetType());
      }
      else
      {
        basePred = pVerifier => pVerifierType.IsAssignableFrom(pVerifier.GetType()) && pApplicableType.IsAssignableFrom(pVerifier.ApplicableType);
      }

      Predicate<Verifier> pred = basePred;
      // A null or empty name means no property filter. A non-empty name keeps only
      // PropertyValueVerifier instances whose PropertyName matches case-sensitively.
      if (!String.IsNullOrEmpty(pPropertyName))
      {
        pred = pVerifier =>
        {
            PropertyValueVerifier pv = pVerifier as PropertyValueVerifier;
            if (pv == null) return false;

            return pv.PropertyName.Equals(pPropertyName) && basePred(pVerifier);
        };
      }

      return pred;
    }

    #endregion

    #region Public methods - verifier changes


    /// <summary>
    /// Adds a single verifier to this <b>VerifierEngine</b>.
    /// </summary>
    /// <param name="pVerifier">Verifier to add.</param>
    /// <exception cref="VerifierException">If verifier has already been added to
    /// "this" <b>VerifierEngine</b>.</exception>
    public void AddVerifier(Verifier pVerifier)
    {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.VerificationEngine);
      if (pVerifier == null)
      {
        throw new ArgumentNullException("pVerifier");
      }

      // Adding the same verifier twice is a silent no-op and raises no event.
      if (pVerifier.VerifierEngine == this)
      { // Already have it - move on.
        return;
      }

      if (pVerifier.VerifierEngine != null)
      {
        throw new VerifierException("This verifier has already been added to another VerifierEngine. Verifiers can only belong to a single VerifierEngine at any one point in time", pVerifier);
      }

      // Should be discoverable from now on.
      DiscoverVerifiers(pVerifier.ApplicableType.BaseType);
      // This must run before mVerifiers.Add. A new entry for ApplicableType is built from
      // mVerifiers. If the verifier were already in that list, step A below would add it to the
      // entry a second time.
      UpdateInheritenceChain(pVerifier.ApplicableType);

      pVerifier.VerifierEngine = this;
      // Numbers start at 1 and rise by one for each verifier added to this engine. Removing a
      // verifier frees no number.
      pVerifier.InitializationOrder = mNextInitializationOrder++;

      mVerifiers.Add(pVerifier);

      // Now, register with trigger and type maps.

      // 1) Type map in 2 steps (A and B below)

      // A) Register this verifier with any previously discovered type that the verifier applies to.
      foreach (Type type in new IterIsolate(mTypeVerifiersMap.Keys))
      {
        if (IsOrInheritsFrom(type, pVerifier.ApplicableType))
        {
          // The unsorted list is passed here, and Add clears its sorted flag so the next sorted
          // read reorders it.
          GetAssociatedVerifiersBase(type, false).Add(pVerifier);
        }
      }
      // B) Any subsequent type discovery will associated this verifier with a type since the
      //    verifier is in the mVerifiers list.

      // 2) Trigger map. Register any triggers
      foreach (TriggerLink tl in pVerifier.TriggerLinks)
      {
        RegisterTrigger(pVerifier, tl.TriggerItem);
      }

      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.VerifierAdded, pVerifier));

      // This is a no-op if the type was already discovered. Otherwise, verifiers found on the type
      // are added after this one and receive higher InitializationOrder numbers.
      DiscoverVerifiers(pVerifier.ApplicableType);
    }

    /// <summary>
    /// Removes a single verifier from this <b>VerifierEngine</b>.
    /// </summary>
    /// <param name="pVerifier">Verifier to remove.</param>
    /// <exception cref="VerifierException">If verifier has added to another>
    /// <b>VerifierEngine</b>.</exception>
    public void RemoveVerifier(Verifier pVerifier)
    {
      if (pVerifier == null)
      {
        throw new ArgumentNullException("pVerifier");
      }

      // A verifier can only be removed from the engine that owns it.
      if (pVerifier.VerifierEngine != this)
      {
        throw new VerifierException("This verifier was never added to this VerifierEngine.", pVerifier);
      }

      // Clearing the owner lets the verifier be added to another engine afterwards.
      pVerifier.VerifierEngine = null;

      mVerifiers.Remove(pVerifier);

      // Remove from triggers
      foreach (TriggerLink tl in pVerifier.TriggerLinks)
      {
        UnregisterTrigger(pVerifier, tl.TriggerItem);
      }

      // Remove from types
      foreach (Type type in new IterIsolate(mTypeVerifiersMap.Keys))
      {
        if (IsOrInheritsFrom(type, pVerifier.ApplicableType))
        {
          GetAssociatedVerifiersBase(type, false).Remove(pVerifier);
        }
      }

      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.VerifierRemoved, pVerifier));
    }

    /// <summary>
    /// Raises the <see cref="VerifiersChanged" /> event.
    /// </summary>
    /// <param name="pArgs">Event arguments.</param>
    protected virtual void OnVerifiersChanged(VerifiersChangedEventArgs pArgs)
    {
      if (VerifiersChanged != null) VerifiersChanged(this, pArgs);
    }



    internal void RegisterTrigger(Verifier pVerifier, TriggerItem pTrigger)
    {
      // Should be discoverable from now on.
      UpdateInheritenceChain(pTrigger.Type);

      // Register this verifier with any previously discovered type that this trigger applies to.
      foreach (Type type in new IterIsolate(mTypeVerifiersMap.Keys))
      {
        Type triggerType = pTrigger.Type;
        if (IsOrInheritsFrom(type, triggerType))
        {
          TriggerItem tt = new TriggerItem(type, pTrigger.MemberName);
          // The trigger entry for each subtype is created if missing, so the verifier fires for
          // the trigger member on every known subtype.
          GetAssociatedVerifiersBase(tt, false).Add(pVerifier);
        }
      }
      // Any subsequent type discovery will associated this trigger with a type since the
      //    verifier is in the mVerifiers list.

      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.TriggerAdded, pVerifier, pTrigger));
    }

    internal void UnregisterTrigger(Verifier pVerifier, TriggerItem pTrigger)
    {
      // Remove from type
      foreach (Type type in new IterIsolate(mTypeVerifiersMap.Keys))
      {
        Type triggerType = pTrigger.Type;
        if (IsOrInheritsFrom(type, triggerType))
        {
          TriggerItem tt = new TriggerItem(type, pTrigger.MemberName);
          GetAssociatedVerifiersBase(tt, false).Remove(pVerifier);
        }
      }
      OnVerifiersChanged(new VerifiersChangedEventArgs(VerifiersChangedType.TriggerRemoved, pVerifier, pTrigger));
    }

    #endregion

    #region Internal methods

    /// <summary>
    /// Results are appended to any collection already on the context. A context reused across calls
    /// accumulates results from every batch.
    /// </summary>
    private VerifierResultCollection ExecuteCollection(IEnumerable<Verifier> pVerifiers,
                                                      VerifierExecutionModes pModes,
                                                      Object pItemToVerify,
                                                      TriggerContext pTriggerContext,
                                                      VerifierContext pVerifierContext)
    {
      if (pVerifierContext.VerifierResults == null)
      {
        pVerifierContext.VerifierResults = new VerifierResultCollection();
      }

      pVerifierContext.VerifierEngine = this;
      pVerifierContext.EndOfBatch = false;

      foreach (Verifier v in pVerifiers)
      {
        // A verifier runs only if at least one of its execution-mode flags matches the requested
        // modes.
        if ((v.ExecutionModes & pModes) > 0)
        {
          pVerifierContext.Verifier = v;

          // A false return from a verifier ends the batch. The remaining verifiers are skipped,
          // but results gathered so far are still returned.
          if (! (pTriggerContext != null ? v.ExecuteTrigger(pTriggerContext, pVerifierContext) : v.Execute(pItemToVerify, null, pVerifierContext)))
          {
            break;   // Stop.
          }
        }
      }

      // The interceptor's end-of-batch call happens only when the collection is non-empty. That
      // count includes results carried in on a reused context.
      if (pVerifierContext.VerifierResults.Count > 0)
      {
        EndOfBatch(pVerifierContext);
      }
      return pVerifierContext.VerifierResults;
    }

    private void EndOfBatch(VerifierContext pVerifierContext)
    {
      pVerifierContext.EndOfBatch = true;
      if (mBatchInterceptor != null)
      {
        // The end-of-batch call always passes a null instance and a null trigger context, so
        // interceptors must accept both. EndOfBatch is true only during this call.
        mBatchInterceptor(null, null, pVerifierContext);
      }
    }

    /// <summary>
    /// Get associated verifiers for a given type.
    /// </summary>
    private VerifierList GetAssociatedVerifiersBase(Type pType, Boolean pMustBeSorted)
    {
      // Any lookup discovers the type first, so simply querying a type registers the verifiers it
      // declares.
      DiscoverVerifiers(pType);

      VerifierList associatedVerifiers;
      // The entry usually exists already from UpdateInheritenceChain. This creates an empty one
      // for anything else.
      if (! mTypeVerifiersMap.TryGetValue(pType, out associatedVerifiers))
      {
        associatedVerifiers = new VerifierList();
        mTypeVerifiersMap.Add(pType, associatedVerifiers);
      }

      if (pMustBeSorted) associatedVerifiers.SortIfNeeded();

      return associatedVerifiers;
    }

    /// <summary>
    /// Get associated verifiers for a given trigger.
    /// </summary>
    private VerifierList GetAssociatedVerifiersBase(TriggerItem pTriggerItem, Boolean pMustBeSorted)
    {
      // Discovery is done for the trigger's type so that its declared triggers are registered
      // before the map lookup.
      DiscoverVerifiers(pTriggerItem.Type);

      VerifierList associatedVerifiers;
      if (! mTriggerVerifiersMap.TryGetValue(pTriggerItem, out associatedVerifiers))
      {
        associatedVerifiers = new VerifierList();
        mTriggerVerifiersMap.Add(pTriggerItem, associatedVerifiers);
      }

      if (pMustBeSorted) associatedVerifiers.SortIfNeeded();

      return associatedVerifiers;
    }

    class VerifierList : List<Verifier>
    {
      private bool mIsSorted;
      private ReadOnlyCollection<Verifier> mReadOnlyWrapper;

      public bool IsSorted
      {
        get { return mIsSorted; }
      }

      public VerifierList()
      {
        mIsSorted = false;
      }

      /// <summary>
      /// A copy is marked unsorted even if the source was sorted, so the first sorted read sorts it
      /// again.
      /// </summary>
      public VerifierList(IEnumerable<Verifier> pVerifiers)
        : base(pVerifiers)
      {
        mIsSorted = false;
      }

      /// <summary>
      /// This hides List.Add rather than overriding it. Adds made through a List&lt;Verifier&gt;
      /// reference, or through AddRange or Insert, leave mIsSorted unchanged.
      /// </summary>
      public new void Add(Verifier pVerifier)
      {
        base.Add(pVerifier);
        mIsSorted = false;
      }

      public new ReadOnlyCollection<Verifier> AsReadOnly()
      {
        if (mReadOnlyWrapper == null)
        {
          // The wrapper is a view over this list, so caching it still shows later changes.
          mReadOnlyWrapper = base.AsReadOnly();
        }

        return (mReadOnlyWrapper);
      }

      /// <summary>
      /// Lists are sorted lazily. Internal registration passes false to skip sorting, and Add
      /// clears the flag so the next caller that needs order pays for the sort once.
      /// </summary>
      public void SortIfNeeded()
      {
        if (!mIsSorted)
        {
          Sort();
          mIsSorted = true;
        }
      }
    }


    /// <summary>
    /// Updates the inheritence chain for a type.
    /// </summary>
    /// <param name="pType">Type</param>
    /// <remarks>All superclasses of the type will have their verifiers recalculated.</remarks>
    private void UpdateInheritenceChain(Type pType)
    {
      // Update types if needed.
      if (! mTypeVerifiersMap.ContainsKey(pType))
      {
        VerifierList verifiers = new VerifierList();
        foreach (Verifier verifier in mVerifiers)
        {
          Type type = verifier.ApplicableType;
          if (IsOrInheritsFrom(pType, type))
          {
            verifiers.Add(verifier);
          }
        }
        mTypeVerifiersMap.Add(pType, verifiers);
      }

      // Update triggers if needed.
      foreach (TriggerItem trigger in new IterReverse(mTriggerVerifiersMap.Keys))
      {
        Type type = trigger.Type;
        if (IsOrInheritsFrom(pType, type))
        {
          // The new key pairs the type being updated with the member name of an existing trigger
          // on one of its supertypes.
          TriggerItem superTrigger = new TriggerItem(pType, trigger.MemberName);

          // Only the first matching trigger for a member name seeds the new entry. Later matches
          // with the same member name are skipped.
          if (! mTriggerVerifiersMap.ContainsKey(superTrigger))
          {
            List<Verifier> verifiers = GetAssociatedVerifiersBase(trigger, false);
            // The list is copied, so verifiers later added for the subtype do not leak into the
            // supertype's list.
            mTriggerVerifiersMap.Add(superTrigger, new VerifierList(verifiers));
          }
        }
      }
    }

    private bool IsOrInheritsFrom(Type pSubclass, Type pSuperclass)
    {
      // IsAssignableFrom also holds for implemented interfaces. A verifier whose applicable type
      // is an interface therefore applies to every type implementing it.
      return pSuperclass.IsAssignableFrom(pSubclass);
    }
    #endregion

    #region Discovery internals

    /// <summary>
    /// Discovers and adds verifiers as needed based on <see cref="VerifierProviderAttribute"/>
    /// </summary>
    /// <param name="info"></param>
    /// <param name="pVerifierProviderContext"></param>
    private void DiscoverVerifiersFromProviderAttribute(MethodInfo info, object pVerifierProviderContext)
    {
      if (Attribute.GetCustomAttribute(info, typeof(VerifierProviderAttribute)) == null) return;

      if (!info.IsStatic)
      {
        throw new VerifierException(
          String.Format("Methods marked with the [VerifierProviderAttribute] must be static: {0}.{1} is not.", info.DeclaringType, info.Name));
      }

      IEnumerable<Verifier> attributes;
      try
      {
        // The first Invoke argument is ignored for static methods. The method must take exactly
        // one parameter and return IEnumerable<Verifier>; any mismatch or exception in the method
        // surfaces here wrapped in VerifierException.
        attributes = (IEnumerable<Verifier>) info.Invoke(info, new object[] {pVerifierProviderContext});
      }
      catch (Exception ex)
      {
        throw new VerifierException(
          String.Format("Unable to invoke the [VerifierProviderAttribute] marked method {0}.{1}.", info.DeclaringType, info.Name), ex);
      }

      // Add discovered verifiers
      foreach (Verifier verifier in attributes)
      {
        // This is exact type equality, not inheritance. A provider cannot return verifiers for a
        // base or derived type.
        if (verifier.ApplicableType != info.DeclaringType)
        {
          throw new VerifierException(
            String.Format(
              "The {0}.{1} method may only provide verifiers for the type: '{2}'. ",
              info.DeclaringType, info.Name, info.DeclaringType));
        }

        // AddVerifier calls back into DiscoverVerifiers for the declaring type, which returns at
        // once because that type is already marked as discovered.
        AddVerifier(verifier);
      }
    }

    /// <summary>
    /// Discovers and adds verifiers as needed based on <see cref="VerifierAttribute"/>
    /// </summary>
    /// <param name="info"></param>
    private void DiscoverVerifiersFromVerifierAttributes(PropertyInfo info)
    {
      // Native discovery
      object[] nativeAttributes = Attribute.GetCustomAttributes(info, typeof(VerifierAttribute));
      foreach (VerifierAttribute item in nativeAttributes)
      {
        Verifier newVerifier;
        try
        {
          // An exception from any attribute stops the scan, and verifiers built from earlier
          // attributes stay added.
          newVerifier = item.BuildVerifier(info.DeclaringType, info.Name);
        }
        catch (Exception ex)
        {
          throw new VerifierException(
            String.Format(
              "Unable to construct a verifier from attribute type: {2} on method {0}.{1}.",
              info.DeclaringType, info.Name, item.GetType()), ex);
        }

        AddVerifier(newVerifier);
      }
    }
    #endregion
  }
  #endregion

  #region VerifierEngineCreatedEventArgs class

  /// <summary>
  /// Event arguments for the static
  /// <see cref="VerifierEngine.VerifierEngineCreated" /> event.
  /// </summary>
  public class VerifierEngineCreatedEventArgs : EventArgs
  {
    private VerifierEngine mVerifierEngine;

    /// <summary>
    /// The <b>VerifierEngine</b> that was just created.
    /// </summary>
    public VerifierEngine VerifierEngine
    {
      get { return mVerifierEngine; }
    }

    /// <summary>
    /// Constructs an instance of the VerifierEngineCreatedEventArgs class.
    /// </summary>
    /// <param name="pVerifierEngine"></param>
    public VerifierEngineCreatedEventArgs(VerifierEngine pVerifierEngine)
    {
      mVerifierEngine = pVerifierEngine;
    }
  }

  #endregion
}

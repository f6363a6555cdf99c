using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Core.Configuration;

namespace FensaFen.Validation {

  /// <summary>
  /// This class provides various options that control how a Verifier executes.
  /// </summary>
  /// <remarks>
  /// A Verifier consists of exactly two parts: a set of TriggerItems which 
  /// determine when the Verifier should run as well as an action that normally
  /// executes either a template method specific to the Verifier's type ( when the  
  /// Verifier is a derived instance of the <see cref="Verifier"/> base class)
  /// or a user specified delegate (when the Verifier is an instance of the 
  /// <see cref="DelegateVerifier"/> class.
  ///
  /// As an example, consider the RequiredValueVerifier that has a TriggerItem defined for a 
  /// Customer.CompanyName property as well as some action. Here is a complete configuration
  /// for this verifier using the "new Verifier" terminology:
  /// 
  /// verifier = new RequiredValueVerifier(typeof(Customer), "CompanyName", false)
  /// verifier.VerifierOptions.ExecutionModes = ... // the default is to run after the CompanyName 
  ///                                               // property is set
  /// verifier.VerifierOptions.TreatWarningsAsErrors = true;   // make all warnings errors
  /// verifier.ErrorMessageInfo.ErrorMessage = "CompanyName cannot be empty";
  ///
  /// This set of options creates an action that runs after the CompanyName property for any
  /// Customer is set and is applicable whenever the new value is an empty or null string.
  /// Throw an exception if this value is used.  All Verifiers may have a Severity of Warning
  /// at times, but in this case we have chosen to override this and treat any warning produced 
  /// by this verifier as an error. (This is a somewhat silly example because we could also
  /// have simply made the Severity of the Verifier an error in the first place).
  ///
  /// Caveats: A Verifier, once attached to a VerifierEngine cannot be changed and any attempted 
  /// change will result in exception.  To make a change to a verifier, you must first remove it 
  /// from the VerifierEngine, then make your changes and re-register it with the engine again. 
  /// This extra step is done to ensure that the algorithms necessary to discover which verifiers 
  /// apply to an entity can be prepared once only instead of needing to be reprepared each time 
  /// a verifier is run. In addition, it is not permissible to define another VerifierArgs with 
  /// a TriggerLink that targets the same TriggerItem.
  /// </remarks>
  
  [DataContract]
  public class VerifierArgs {

    /// <summary>
    /// Backing field for ApplicableType, which the copy and configuration constructors set directly
    /// and derived Args set through the protected setter.
    /// </summary>
    private Type _applicableType;

    /// <summary>
    /// Constructs a new VerifierArgs that targets all instances of a Type.
    /// </summary>
    public VerifierArgs() {}

    /// <summary>
    /// Constructs a new Args that is a copy of another VerifierArgs.
    /// </summary>
    /// <remarks>
    /// Note that much of the data that exists in VerifierArgs is mutable and this constructor does a 
    /// shallow copy of all values.  So, for example, if you make a change to a triggerLinks after 
    /// constructing a new VerifierArgs off of an existing VerifierArgs then the new VerifierArgs will 
    /// share this trigger link change even though otherwise it is constructed out of a base Args.  BUT -
    /// this change will appear only after the constructor has been run, not before.
    /// </remarks>
    /// <param name="args">The base Args to copy.  May not be null.</param>

    public VerifierArgs(VerifierArgs args) {
      // Shallow copy: the VerifierOptions instance is shared with the source args, so later option
      // changes on either are seen by both. Trigger links and the error message info are not
      // copied; the new args starts with empty ones of its own.
      _sortValue = args.SortValue;
      _tag = args.Tag;
      _verifierOptions = args.VerifierOptions;
      _applicableType = args.ApplicableType;
    }

    /// <summary>
    /// Builds args from a configuration element. Unrecognized or missing mode strings fall back to
    /// Inherit, so the value is then resolved from the parent options.
    /// </summary>
    public VerifierArgs(VerifierElement element) {
      _applicableType = element.ApplicableType;
      _sortValue = element.SortValue;
      _tag = element.Tag;
      _verifierOptions.ExecutionModes =
        ParseEnum<VerifierExecutionModes>(element.ExecutionModes, VerifierExecutionModes.Inherit);
      _verifierOptions.ErrorContinuationMode =
        ParseEnum<VerifierErrorContinuationMode>(element.ErrorContinuationMode, VerifierErrorContinuationMode.Inherit);
    }

    /// <summary>
    /// Returns defaultValue whenever Enum.TryParse fails, including for a null string, so
    /// configuration parsing never throws on a bad mode name.
    /// </summary>
    private T ParseEnum<T>(string value, T defaultValue) where T : struct {
      T eVal;
      if (Enum.TryParse(value, out eVal)) {
        return eVal;
      } else {
        return defaultValue;
      }
    }

    /// <summary>
    /// Identifies the Verifier created from this VerifierArgs. This property is internal and
    /// set by the VerifierEngine.
    /// </summary>
    [DataMember]
    public Verifier Verifier {
      get { return _verifier; }
      // Passes the verifier down to the options and message info so their setters can call
      // ErrorIfFrozen once the verifier is attached to an engine.
      internal set {
        VerifierOptions.Verifier = value;
        ErrorMessageInfo.Verifier = value; 
        _verifier = value;
      }
    }

    /// <summary>
    ///  The applicable type.  This property is normally determined by the Args instance used,
    /// when this cannot happen, then this property should be overridden.  These Args instance types,
    /// for example "PropertyValueVerifierArgs<T>", or "DelegateVerifierArgs<T>", etc. will correctly
    /// determine the applicable type for any derived instance.
    /// </summary>
    public virtual Type ApplicableType {
      get { return _applicableType; }
      protected set { _applicableType = value; }
    }

    
    /// <summary>
    /// Non-public property needed for serialization of ApplicableType.
    /// </summary>
    [DataMember]
    private ITypeWrapper ApplicableTypeWrapper { 
      // Serialization goes through a type wrapper because a System.Type is not itself a data
      // contract member.
      get { return WrapperFns.CreateTypeWrapper(ApplicableType); }
      // Routes through the virtual ApplicableType property, so a derived override of it also
      // receives deserialized values.
      set { ApplicableType = value.Type; }
    }

    /// <summary>
    /// A number between 0.0 and 1.0 or greater that specifies when this Verifier should execute
    /// in relation to other verifiers whose triggers fire.  Normally this value does not need to be
    /// set.  Verifiers with a value of 0.0 (which is the default) will execute first among all verifiers
    /// that are aware of a given "trigger" although with no further guarantees about their order of execution.
    /// To state this another way, by default the exact order in which verifiers execute when the same trigger 
    /// condition occurs in questionable.  However, if the SortValue is set to a number between 0.0 and 1.0, or
    /// higher, then all verifiers that are aware of a given trigger condition will execute in a predictable
    /// sequence from lowest to highest sort value.  Verifiers with equal sort values will execute in non-deterministic
    /// order as before.  A lower sort value of zero simply specifies higher priority than verifiers with higher sort
    /// value.</summary>
    [DataMember]
    public double SortValue {
      get { return _sortValue; }
      set {
        // Every setter on this class checks the frozen state first and throws VerifierException
        // instead of changing a verifier already attached to an engine.
        ErrorIfFrozen();
        _sortValue = value;
      }
    }

    /// <summary>
    /// A property that arbitrary user code may use to attach additional information to a Verifier.  
    /// No meaning is assigned to this property by the Verifier itself.
    /// </summary>
    [DataMember]
    public object Tag {
      get { return _tag; }
      set {
        ErrorIfFrozen();
        _tag = value; 
      }
    }

    /// <summary>
    /// Verifier behavior options that are set here augment any options specified on 
    /// a parent VerifierEngine.  Note that modes like <see cref="VerifierErrorContinuationMode.Continue"/>
    /// and <see cref="VerifierErrorContinuationMode.ContinueIgnoringWarnings"/> specified here will 
    /// override the option of <see cref="VerifierErrorContinuationMode.Abort"/> if they have been
    /// set on a parent VerifierEngine.
    /// </summary>
    [DataMember]
    public VerifierOptions VerifierOptions {
      get { return _verifierOptions; }
      set {
        ErrorIfFrozen(); 
        _verifierOptions = value; 
      }
    }

    /// <summary>
    /// Message resolution parameters applied to the error message once the verifier has failed.
    /// </summary>
    [DataMember]
    public VerifierErrorMessageInfo ErrorMessageInfo {
      get { return _errorMessageInfo; }
      set { 
        ErrorIfFrozen(); 
        _errorMessageInfo = value; 
      }
    }

    #region Verifier frozen checks
    
    /// <summary>
    /// A flag that indicates that this Verifier is being used by the VerifierEngine and therefore is frozen.
    /// A frozen Verifier may not be modified, only removed from the engine. Any changes to a frozen verifier
    /// will result in an exception being thrown.
    /// </summary>
    public bool IsFrozen {
      // Frozen means attached: both the Verifier and its VerifierEngine must be non-null. A
      // verifier that has not been registered can still be edited freely.
      get { return Verifier != null && Verifier.VerifierEngine != null; }
    }

    /// <summary>
    /// Ensures that an exception is thrown if a verifier is frozen.
    /// </summary>
    protected internal void ErrorIfFrozen() {
      if ( IsFrozen ) {
        string msg = "Verifier: " + ToString() + " is frozen.\n" +
          "No properties may be set on a frozen verifier. You can remove the verifier, then make changes and add it back to accomplish a verifier modification.";
        throw new VerifierException(msg);
      }
    }
    #endregion

    #region Trigger Methods

    /// <summary>
    /// Add a TriggerItem to this verifier. When adding triggers this way
    /// it is assumed that the verifier should not automatically exit when the
    /// corresponding property is set, nor should it simply execute before
    /// it sets the property.  To make alterations you must use the overload
    /// that takes a TriggerLink instead.
    /// </summary>
    
    public void AddTrigger(TriggerItem triggerItem) {
      // The TriggerItem overload accepts only items on the ApplicableType; items on other types
      // need a TriggerLink that describes how to navigate to them.
      if (triggerItem.Type != ApplicableType) {
        throw new VerifierException("This overload cannot be used to add a TriggerItem for a type other than the verifier's ApplicableType. Use an overload that specifies either a TriggerLink or some other form of target navigation information",
          Verifier);
      }
      AddTriggerBase(triggerItem);
    }

    /// <summary>
    /// Builds a TriggerItem on the ApplicableType for the named member, so ApplicableType should be
    /// set before this is called.
    /// </summary>
    public void AddTrigger(string pMemberName) {
      var triggerItem = new TriggerItem(ApplicableType, pMemberName);
      AddTriggerBase(triggerItem);
    }

    public void AddTriggers(params string[] pMemberNames) {
      foreach (var memberName in pMemberNames) {
        AddTrigger(memberName);
      }
    }

    /// <summary>
    /// Adding a link is allowed even when frozen, because the engine is told about the new trigger
    /// right away.
    /// </summary>
    public void AddTrigger(TriggerLink pTriggerLink) {
      AddTriggerLink(pTriggerLink);
    }


    /// <summary>
    /// Remove a TriggerItem from a Verifier.
    /// </summary>
    /// <param name="triggerItem">The TriggerItem being removed.</param>
    
    public virtual void RemoveTrigger(TriggerItem triggerItem) {
      // Only the first link whose TriggerItem equals the argument is removed; when there is no
      // such link the call does nothing.
      var triggerLink = _triggerLinks.FirstOrDefault(l => l.TriggerItem == triggerItem);
      if (triggerLink == null) return;
      _triggerLinks.Remove(triggerLink);
      
      // When the verifier is attached, the engine is notified with UnregisterTrigger, the
      // counterpart of the RegisterTrigger call that AddTriggerLink uses.
      if ( Verifier != null && Verifier.VerifierEngine != null ) {
        Verifier.VerifierEngine.UnregisterTrigger(Verifier, triggerItem);
      }
    }

    public void RemoveTrigger(string pMemberName) {
      var triggerItem = new TriggerItem(ApplicableType, pMemberName);
      RemoveTrigger(triggerItem);
    }

    public void RemoveTriggers(params string[] pMemberNames) {
      foreach (var memberName in pMemberNames) {
        RemoveTrigger(memberName);
      }
    }

    /// <summary>
    /// Returns a list of the registered TriggerLinks.
    /// </summary>

    public ReadOnlyCollection<TriggerLink> TriggerLinks {
      // Wraps the live list, so callers see later additions and removals but cannot modify the
      // list through this view.
      get { return new ReadOnlyCollection<TriggerLink>(_triggerLinks); }
    }

    /// <summary>
    /// Gets the TriggerLink associated with a target TriggerItem
    /// or null if none exists.
    /// </summary>
    public TriggerLink GetTriggerLink(TriggerItem triggerItem) {
      return _triggerLinks.FirstOrDefault(l => l.TriggerItem == triggerItem);
    }

    #endregion

    #region Private Code

    protected internal void AddTriggerLink(TriggerLink pTriggerLink) {
      // Duplicate TriggerItems are ignored, so each item has at most one link and the first link
      // added wins. The engine is still notified for a duplicate.
      if (GetTriggerLink(pTriggerLink.TriggerItem) == null) {
        _triggerLinks.Add(pTriggerLink);
      }
      if (Verifier != null && Verifier.VerifierEngine != null) {
        Verifier.VerifierEngine.RegisterTrigger(Verifier, pTriggerLink.TriggerItem);
      }
    }

    internal void AddTriggerBase(TriggerItem triggerItem) {
      var triggerLink = new TriggerLink(triggerItem, null, false);
      AddTriggerLink(triggerLink);
    }

    /// <summary>
    /// Shared mutable instance; a change made through it affects every user of Empty.
    /// </summary>
    public static VerifierArgs Empty = new VerifierArgs();
    
    #endregion

    #region Private fields
    
    /// <summary>
    /// Ordered list of trigger links, each for a distinct TriggerItem, as AddTriggerLink enforces.
    /// </summary>
    private List<TriggerLink> _triggerLinks = new List<TriggerLink>();

    private VerifierErrorMessageInfo _errorMessageInfo = new VerifierErrorMessageInfo();

    private double _sortValue;

    private object _tag;

    private VerifierOptions _verifierOptions = new VerifierOptions();

    private Verifier _verifier;


    #endregion

  }

}

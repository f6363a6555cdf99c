using FensaFen.EntityModel;
using FensaFen.Validation;
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FensaFen.Aop {
  /// <summary>
  /// Aspect attribute that can be used to turn a POCO (Plain Old CLR Class) into an <see cref="IComplexObject"/>.
  /// <para>
  /// When attached to a class definition, this aspect introduces the following interfaces and their members:
  /// INotifyVerifierResults, IDataErrorInfo, INotifyDataErrorInfo, IComplexObject and IComplexObjectSvcs.
  /// <list type="bullet">
  /// <item>
  /// Reads and writes of the class's properties are routed through the matching entity properties of the
  /// complex aspect's metadata.
  /// </item>
  /// <item>
  /// Validation and error information is delegated to the <see cref="ComplexAspect"/>.
  /// </item>
  /// <item>
  /// Provides shallow cloning of the complex object.
  /// </item>
  /// </list>
  /// This attribute is serializable and provides OnSerializing, OnSerialized, OnDeserializing and OnDeserialized methods that
  /// maintain the <see cref="SerializationContext"/> of the underlying ComplexAspect.
  /// </para>
  /// </summary>
  [IntroduceInterface(typeof(IComplexObject), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(IComplexObjectSvcs), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(INotifyVerifierResults), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(INotifyDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(IDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [MulticastAttributeUsage(MulticastTargets.Class, Inheritance = MulticastInheritance.Strict)]
  [Serializable]
  public sealed class ProvideComplexAspectAttribute : InstanceLevelAspect, INotifyVerifierResults, INotifyDataErrorInfo, IDataErrorInfo, IComplexObject, IComplexObjectSvcs {

    #region Aspect infrastructure

    /// <summary>
    /// This is not serialized because it is rebuilt from the instance on demand or supplied through
    /// SetComplexAspect.
    /// </summary>
    [NonSerialized]
    private ComplexAspect _complexAspect;

    /// <summary>
    /// This is bound to the target object's MemberwiseClone, so the clone copies the target's
    /// fields, not the aspect's.
    /// </summary>
    [ImportMember("MemberwiseClone", IsRequired = true)]
    public Func<object> MemberwiseCloneFunc;

    [NonSerialized]
    private SerializationContext _serializationContext;
    #endregion        

    /// <summary>
    /// Clears any cached state when the aspect instance is initialized at runtime.
    /// </summary>
    public override void RuntimeInitializeInstance() {
      // Each target instance starts with no aspect or context. The ComplexAspect is created lazily
      // on first access.
      this._complexAspect = null;
      _serializationContext = null;
    }
    #region Property overrides

    // Intercepts invocations of the getter of any property
    [MulticastPointcut(Attributes = MulticastAttributes.Public | MulticastAttributes.Internal | MulticastAttributes.Instance | MulticastAttributes.NonAbstract, Targets = MulticastTargets.Property)]
    [OnLocationGetValueAdvice]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "ComplexAspectGet")]
    public void PropertyGetInterceptor(LocationInterceptionArgs args) {

      // Only properties known to the complex aspect's metadata are routed through it. Any other
      // property reads its own storage.
      EntityProperty p = this.GetEntityProperty(args);
      if (p != null)
        args.Value = p.GetValue(this.Instance);
      else
        args.ProceedGetValue();
    }


    // Intercepts attempts to change the value of any property
    [OnLocationSetValueAdvice(Master = "PropertyGetInterceptor")]
    public void PropertySetInterceptor(LocationInterceptionArgs args) {
      EntityProperty p = this.GetEntityProperty(args);
      if (p != null) {
        // The value goes through the metadata property, which reaches the field through
        // SetValueRawFunc.
        p.SetValue(this.Instance, args.Value);
      } else {
        args.ProceedSetValue();
      }
    }

    private EntityProperty GetEntityProperty(LocationInterceptionArgs args) {
      // A name with no entity property gives null here, and the caller then falls back to plain
      // field access.
      EntityProperty p = this.ComplexAspect.EntityMetadata.EntityProperties[args.LocationName];
      if (p != null && p.GetValueRawFunc == null) {
        // Locking on the property keeps concurrent first accesses from setting the getter and
        // setter funcs in an interleaved way.
        lock (p) {
          var binding = args.Binding;
          // The raw accessors capture the location binding so the metadata can read and write the
          // underlying field without going through these interceptors again.
          p.GetValueRawFunc = (so) => {
            var x = so.Instance;
            return binding.GetValue(ref x, null);
          };
          p.SetValueRawFunc = (so, value) => {
            var x = so.Instance;
            binding.SetValue(ref x, null, value);
          };
        }
        // While the metadata property is still initializing, null is returned so this first access
        // uses the backing field directly. Once the raw accessors are set, later calls take the
        // other branch and return p even during initialization.
        return (p.Initializing) ? null : p;
      } else {
        return p;
      }

    }
    #endregion

    /// <summary>
    /// Gets the complex object aspect for the current instance.
    /// </summary>
    [CopyCustomAttributes(typeof(DisplayAttribute), OverrideAction = CustomAttributeOverrideAction.Ignore)]
    [IntroduceMember(OverrideAction = MemberOverrideAction.Ignore)]
    [Display(AutoGenerateField = false)]
    public ComplexAspect ComplexAspect { get { if (_complexAspect==null) { _complexAspect = new ComplexAspect((IComplexObject) Instance); } return _complexAspect; } }


    /// <summary>
    /// This lets a host install an existing aspect in place of the lazily created one.
    /// </summary>
    void IComplexObjectSvcs.SetComplexAspect(ComplexAspect complexAspect){
      _complexAspect=complexAspect;
    }
    /// <summary>
    /// Intercepts the getter of the ComplexAspect property, creating the complex aspect on first use.
    /// </summary>
    [MulticastPointcut(MemberName = "ComplexAspect", Targets = MulticastTargets.Property)]
    [OnLocationGetValueAdvice]
    [ProvideAspectRole("ComplexAspectGet")]
    public void ComplexAspectGet(LocationInterceptionArgs args) {
      // This mirrors the lazy creation in the ComplexAspect property, so both access paths share
      // one instance.
      if (_complexAspect==null){ _complexAspect=new ComplexAspect((IComplexObject) Instance);}
      args.Value = _complexAspect; 
    }

    #region IComplexObjectSvcs Members

    /// <summary>
    /// The clone is shallow: reference-typed fields stay shared with the original.
    /// </summary>
    object IComplexObjectSvcs.ShallowClone(){
      return MemberwiseCloneFunc();
    }

    #endregion
    #region IDataErrorInfo, INotifyDataErrorInfo and INotifyVerifierResults Members

    /// <summary>
    /// All error and verifier members delegate to the ComplexAspect, creating it if needed.
    /// </summary>
    bool INotifyDataErrorInfo.HasErrors {
      get { return ((INotifyDataErrorInfo)this.ComplexAspect).HasErrors; }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add { ((INotifyDataErrorInfo)this.ComplexAspect).ErrorsChanged += value; }
      remove { ((INotifyDataErrorInfo)this.ComplexAspect).ErrorsChanged -= value; }
    }

    IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      return ((INotifyDataErrorInfo)this.ComplexAspect).GetErrors(propertyName);
    }

    string IDataErrorInfo.Error {
      get { return ((IDataErrorInfo)this.ComplexAspect).Error; }
    }

    string IDataErrorInfo.this[string columnName] {
      get { return ((IDataErrorInfo)this.ComplexAspect)[columnName]; }
    }

    void INotifyVerifierResults.HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode) {
      ((INotifyVerifierResults)this.ComplexAspect).HandleVerifierResults(results, executionMode);
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return ((INotifyVerifierResults)this.ComplexAspect).GetVerifiableChildren();
    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return ((INotifyVerifierResults)this.ComplexAspect).GetPropertyNames(verifierResult);
    }

    #endregion        

    #region Serialization Context Support

    [OnSerializing]
    [IntroduceMember(
            Visibility = Visibility.Public)]
    [CopyCustomAttributes(typeof(OnSerializingAttribute), OverrideAction=CustomAttributeOverrideAction.MergeReplaceProperty)]
    public void OnSerializing(StreamingContext context) {
      // The callbacks can run on an aspect that has no target instance, and then there is nothing
      // to update.
      if (this.Instance == null) return;

      // This skips the work during the build-time weaving run.
      if (PostSharpEnvironment.IsPostSharpRunning) return;

      SerializationContext serializationContextTL = SerializationContext.ThreadLocalValue;
      if (serializationContextTL != null) {
        // A copy is taken so this object's context is separate from the thread-local one.
        this.SerializationContext = new SerializationContext(serializationContextTL);
      } else {
        this.SerializationContext = null;
      }

      // With no context, or one in none of the states, the object is marked as serializing on its own.
      if (this.SerializationContext == null || this.SerializationContext.State == default(SerializationState)) {
        this.SerializationContext = SerializationContext.Serializing;
      }

      // The complex aspect must see the same context during serialization.
      this.ComplexAspect.SerializationContext = this.SerializationContext;
    }

    [OnSerialized]
      
    [IntroduceMember(
            Visibility = Visibility.Public)]
    [CopyCustomAttributes(typeof(OnSerializedAttribute), OverrideAction=CustomAttributeOverrideAction.MergeReplaceProperty)]
    public void OnSerialized(StreamingContext context) {
      if (this.Instance == null) return;
      if (PostSharpEnvironment.IsPostSharpRunning) return;

      // Both contexts are cleared afterwards so later work does not see a stale serializing state.
      this.SerializationContext = null;
      this.ComplexAspect.SerializationContext = null;
    }

    [OnDeserializing]
    [CopyCustomAttributes(typeof(OnDeserializingAttribute), OverrideAction=CustomAttributeOverrideAction.MergeReplaceProperty)]
 
    [IntroduceMember(
            Visibility = Visibility.Public)]
    public void OnDeserializingMethod(StreamingContext context) {
      if (this.Instance == null) return;
      if (PostSharpEnvironment.IsPostSharpRunning) return;

      // During deserialization only the local context is set. The complex aspect is first touched
      // afterwards, when OnDeserializedMethod clears its context.
      this.SerializationContext = SerializationContext.Deserializing;
    }

    [OnDeserialized]
    [CopyCustomAttributes(typeof(OnDeserializedAttribute), OverrideAction=CustomAttributeOverrideAction.MergeReplaceProperty)]
 
    [IntroduceMember(
            Visibility = Visibility.Public)]
    public void OnDeserializedMethod(StreamingContext context) {
      if (this.Instance == null) return;
      if (PostSharpEnvironment.IsPostSharpRunning) return;

      this.SerializationContext = null;
      this.ComplexAspect.SerializationContext = null;
    }

    [IntroduceMember(Visibility = Visibility.Private)]
    public SerializationContext SerializationContext {
      get {
        // The explicitly set context wins. Next comes the thread's current context, and otherwise
        // the result is null.
        if (_serializationContext != null) return _serializationContext;
        SerializationContext serializationContextTL = SerializationContext.ThreadLocalValue;
        if (serializationContextTL != null) return serializationContextTL;
        return null;
      }
      set { _serializationContext = value; }
    }
    #endregion
  }
}

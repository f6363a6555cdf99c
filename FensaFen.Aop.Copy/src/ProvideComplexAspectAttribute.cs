/*
 * Adds data-error, verification and complex-object services to target classes at build time. Every
 * added interface member forwards to a per-instance ComplexAspect, which is created on first
 * access and stored in _complexAspect. Property advice sends reads and writes of public or
 * internal instance properties through entity metadata when that metadata has the property.
 * Serialization callbacks set a SerializationContext on the aspect and on its ComplexAspect for
 * the duration of serialization, then clear it. Deserialization callbacks set the aspect's own
 * context to Deserializing and clear both afterward.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using FensaFen.EntityModel;
using FensaFen.Validation;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Aspects.Dependencies;
using PostSharp.Reflection;
using System.Collections;

namespace FensaFen.Aop {
  [IntroduceInterface(typeof (IComplexObject), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof (IComplexObjectSvcs), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof (INotifyDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof (IDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof (INotifyVerifierResults), OverrideAction = InterfaceOverrideAction.Ignore)]
  [MulticastAttributeUsage(MulticastTargets.Class, Inheritance = MulticastInheritance.Strict)]
  public sealed class ProvideComplexAspectAttribute :
    InstanceLevelAspect,
    IComplexObject, IComplexObjectSvcs, INotifyVerifierResults, INotifyDataErrorInfo, IDataErrorInfo {
    #region Aspect fields

    /// <summary>
    /// Starts null and is created lazily by the ComplexAspect getter or by ComplexAspectGet.
    /// SetComplexAspect can also replace it.
    /// </summary>
    private ComplexAspect _complexAspect;

    /// <summary>
    /// Bound to the target's own MemberwiseClone. IsRequired makes weaving depend on that member
    /// being found.
    /// </summary>
    [ImportMember("MemberwiseClone", IsRequired = true)]
    public Func<object> MemberwiseCloneFunc;

    /// <summary>
    /// A context set on this instance. The SerializationContext getter prefers it over the
    /// thread-local value.
    /// </summary>
    private SerializationContext _serializationContext;

    /// <summary>
    /// Resets both fields, so a new target instance starts without a ComplexAspect or a context.
    /// Its first access to ComplexAspect then builds a fresh one.
    /// </summary>
    public override void RuntimeInitializeInstance() {
      _complexAspect = null;
      _serializationContext = null;
    }

    #endregion

    #region Interceptors

    /// <summary>
    /// The Order dependency places this advice before the ComplexAspectGet role.
    /// </summary>
    [OnLocationGetValueAdvice, MulticastPointcut(Attributes =
                                                   MulticastAttributes.NonAbstract | MulticastAttributes.Instance |
                                                   MulticastAttributes.Public | MulticastAttributes.Internal,
                                                 Targets = MulticastTargets.Property)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "ComplexAspectGet")]
    public void PropertyGetInterceptor(LocationInterceptionArgs args) {
      // A non-null result means reads go through the metadata. Null falls back to the original
      // getter.
      var entityProperty = GetEntityProperty(args);
      if (entityProperty != null) {
        args.Value = entityProperty.GetValue(Instance);
      } else {
        args.ProceedGetValue();
      }
    }

    /// <summary>
    /// Master ties the setter advice to the getter's pointcut, so both cover the same properties.
    /// </summary>
    [OnLocationSetValueAdvice(Master = "PropertyGetInterceptor")]
    public void PropertySetInterceptor(LocationInterceptionArgs args) {
      var entityProperty = GetEntityProperty(args);
      if (entityProperty != null) {
        entityProperty.SetValue(Instance, args.Value);
      } else {
        args.ProceedSetValue();
      }
    }

    /// <summary>
    /// The first call for a property installs raw getter and setter delegates that capture
    /// args.Binding. The Initializing check runs only on that installing call, and it returns null
    /// so the caller proceeds with the original accessor.
    /// </summary>
    private EntityProperty GetEntityProperty(LocationInterceptionArgs args) {
      var entityProperty = ComplexAspect.EntityMetadata.EntityProperties[args.LocationName];
      // GetValueRawFunc is tested before the lock is taken, so several threads can reach the lock
      // at the same time.
      if (entityProperty != null && entityProperty.GetValueRawFunc == null) {
        lock (entityProperty) {
          // Setup the getter and setter for the metadata
          var binding = args.Binding;
          // Binding.GetValue takes its instance by ref, so so.Instance is first copied into a
          // local object.
          entityProperty.GetValueRawFunc = (so) => {
            var instance = (object)so.Instance;
            return binding.GetValue(ref instance, null);
          };
          entityProperty.SetValueRawFunc = (so, value) => {
            var instance = (object)so.Instance;
            binding.SetValue(ref instance, null, value);
          };
          if (entityProperty.Initializing) return null;
        }
      }
      return entityProperty;
    }

    #endregion

    #region Introduced members

    /// <summary>
    /// Ignore keeps any ComplexAspect that the target already declares. AutoGenerateField=false
    /// hides the property from generated fields.
    /// </summary>
    [IntroduceMember(OverrideAction = MemberOverrideAction.Ignore)]
    [CopyCustomAttributes(typeof (DisplayAttribute), OverrideAction = CustomAttributeOverrideAction.Ignore)]
    [Display(AutoGenerateField = false)]
    public ComplexAspect ComplexAspect {
      get {
        // Creates the aspect around Instance, which must implement IComplexObject. The interface
        // introduction supplies that.
        if (_complexAspect == null) {
          _complexAspect = new ComplexAspect((IComplexObject)Instance);
        }
        return _complexAspect;
      }
    }
    /// <summary>
    /// Replaces the instance's aspect with no checks. Passing null causes the next read to create a
    /// new aspect.
    /// </summary>
    void IComplexObjectSvcs.SetComplexAspect(ComplexAspect complexAspect) {
      _complexAspect = complexAspect;
    }

    /// <summary>
    /// Intercepts reads of any property named ComplexAspect, including one the target declares
    /// itself. A missing aspect is created, then the stored one is returned.
    /// </summary>
    [OnLocationGetValueAdvice, MulticastPointcut(Targets = MulticastTargets.Property, MemberName = "ComplexAspect")]
    [ProvideAspectRole("ComplexAspectGet")]
    public void ComplexAspectGet(LocationInterceptionArgs args) {
      if (_complexAspect == null) {
        _complexAspect = new ComplexAspect((IComplexObject)Instance);
      }
      args.Value = _complexAspect;
    }

    object IComplexObjectSvcs.ShallowClone() {
      // Copies the target object, not the aspect.
      var result = MemberwiseCloneFunc();
      return result;
    }

    #endregion

    #region INotifyDataErrorInfo

    bool INotifyDataErrorInfo.HasErrors {
      // Reading this creates the ComplexAspect if none exists yet. The same holds for every
      // forwarding member below.
      get { return ((INotifyDataErrorInfo)ComplexAspect).HasErrors; }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add { ((INotifyDataErrorInfo)ComplexAspect).ErrorsChanged += value; }
      remove { ((INotifyDataErrorInfo)ComplexAspect).ErrorsChanged -= value; }
    }

    IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      return ((INotifyDataErrorInfo)ComplexAspect).GetErrors(propertyName);
    }

    #endregion

    #region IDataErrorInfo

    string IDataErrorInfo.Error {
      get { return ((IDataErrorInfo)ComplexAspect).Error; }
    }

    string IDataErrorInfo.this[string columnName] {
      get { return ((IDataErrorInfo)ComplexAspect)[columnName]; }
    }

    #endregion

    #region INotifyVerifierResults

    void INotifyVerifierResults.HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode) {
      ((INotifyVerifierResults)ComplexAspect).HandleVerifierResults(results, executionMode);
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return ((INotifyVerifierResults)ComplexAspect).GetVerifiableChildren();
    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return ((INotifyVerifierResults)ComplexAspect).GetPropertyNames(verifierResult);
    }

    #endregion

    #region Serialization

    [CopyCustomAttributes(typeof (OnSerializingAttribute), OverrideAction = CustomAttributeOverrideAction.MergeKeepExisting)]
    [OnSerializing]
    [IntroduceMember(Visibility = Visibility.Family)]
    public void OnSerializing(StreamingContext context) {
      // Returns early when the aspect has no target instance.
      if (Instance == null) return;
      // A thread-local context is copied into a new context owned by this instance. With no
      // thread-local context the property is set to null, the getter then yields null, and the
      // next test chooses Serializing.
      var currentContext = SerializationContext.ThreadLocalValue;
      if (currentContext != null) {
        SerializationContext = new SerializationContext(currentContext);
      } else {
        SerializationContext = null;
      }
      // A context already marked SerializationComplete is also replaced by Serializing before it
      // is passed to ComplexAspect.
      if (SerializationContext == null ||
          SerializationContext.State == SerializationState.SerializationComplete) {
        SerializationContext = SerializationContext.Serializing;
      }
      ComplexAspect.SerializationContext = SerializationContext;
    }

    [CopyCustomAttributes(typeof (OnSerializedAttribute), OverrideAction = CustomAttributeOverrideAction.MergeKeepExisting)]
    [OnSerialized]
    [IntroduceMember(Visibility = Visibility.Family)]
    public void OnSerialized(StreamingContext context) {
      if (Instance == null) return;
      // Clearing the field makes the getter fall back to any thread-local context.
      SerializationContext = null;
      ComplexAspect.SerializationContext = null;
    }

    [CopyCustomAttributes(typeof (OnDeserializingAttribute), OverrideAction = CustomAttributeOverrideAction.MergeKeepExisting)]
    [OnDeserializing]
    [IntroduceMember(Visibility = Visibility.Family)]
    public void OnDeserializingMethod(StreamingContext context) {
      if (Instance == null) return;
      // Only the aspect's own context is set here. ComplexAspect is not accessed or updated.
      SerializationContext = SerializationContext.Deserializing;
    }

    [CopyCustomAttributes(typeof (OnDeserializedAttribute), OverrideAction = CustomAttributeOverrideAction.MergeKeepExisting)]
    [OnDeserialized]
    [IntroduceMember(Visibility = Visibility.Family)]
    public void OnDeserializedMethod(StreamingContext context) {
      if (Instance == null) return;
      // Clears both the aspect's context and the one held by ComplexAspect.
      SerializationContext = null;
      ComplexAspect.SerializationContext = null;
    }

    [IntroduceMember(Visibility = Visibility.Public)]
    public SerializationContext SerializationContext {
      get {
        // Checks three sources in order: the instance field, then
        // SerializationContext.ThreadLocalValue, then null.
        if (_serializationContext != null) return _serializationContext;
        var curContext = SerializationContext.ThreadLocalValue;
        if (curContext != null) return curContext;
        return null;
      }
      set { _serializationContext = value; }
    }
    #endregion
  }
}

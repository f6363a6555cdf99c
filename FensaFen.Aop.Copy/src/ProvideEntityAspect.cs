using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.EntityModel;
using FensaFen.Validation;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace FensaFen.Aop {

  /// <summary>
  /// This is a minimal implementation to support Entity Aop.
  /// It is for testing/demo purposes only.
  /// </summary>
  [PostSharp.Aspects.Advices.IntroduceInterface(typeof(IEditableObject), OverrideAction = InterfaceOverrideAction.Ignore)]
  [PostSharp.Aspects.Advices.IntroduceInterface(typeof(INotifyVerifierResults), OverrideAction = InterfaceOverrideAction.Ignore)]
  [PostSharp.Aspects.Advices.IntroduceInterface(typeof(IEntitySvcs), OverrideAction = InterfaceOverrideAction.Ignore)]
  [PostSharp.Aspects.Advices.IntroduceInterface(typeof(IEntity), OverrideAction = InterfaceOverrideAction.Ignore)]
  [PostSharp.Aspects.Advices.IntroduceInterface(typeof(INotifyDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [PostSharp.Aspects.Advices.IntroduceInterface(typeof(IDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [PostSharp.Aspects.Advices.IntroduceInterface(typeof(INotifyPropertyChanged), OverrideAction = InterfaceOverrideAction.Ignore)]
  [MulticastAttributeUsage(MulticastTargets.Class, Inheritance = MulticastInheritance.Multicast)]
  public class ProvideEntityAspect : InstanceLevelAspect , IEntity, IEntitySvcs{
    // These fields are non-serialized ivars

    private EntityAspect _entityAspect;
    private SerializationContext _serializationContext;

    #region Lifetime Management

    /// <summary>
    /// Remove serialization data when initializing instance.
    /// </summary>
    public override void RuntimeInitializeInstance() {
      // Clears both ivars so that state copied into this aspect instance is not shared with the
      // new object. The EntityAspect is recreated on next access.
      _entityAspect = null;
      _serializationContext = null;
    }

    #endregion

    #region "Entity Property" - Getter/Setter Interception

    /// <summary>
    /// Ordered after EntityAspectGet so the introduced EntityAspect property is served by its own
    /// advice rather than being looked up as an entity property.
    /// </summary>
    [PostSharp.Aspects.Dependencies.AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "EntityAspectGet")]
    // Intercept property Get - i.e. have Aop do something on the Getter just before returning any value.
    [PostSharp.Aspects.Advices.OnLocationGetValueAdvice, MulticastPointcut(Targets = MulticastTargets.Property, Attributes = MulticastAttributes.Public | MulticastAttributes.Internal | MulticastAttributes.Instance | MulticastAttributes.NonAbstract)]
    [PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimization( PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimizations.RequireGetterLocationName)]
    public void PropertyGetInterceptor( LocationInterceptionArgs args ) {
      // premature optimization?
      var entityProperty = GetEntityProperty(args);
      // Entity properties read through the EntityProperty so that the entity metadata sees every
      // read.
      if (entityProperty != null) {
        // If found then directly Get/Set the value packed in the EntityProperty.
        // This avoids reflection which is faster.
        args.Value = entityProperty.GetValue(Instance);
      } else {
        // This will get the correct value relevant to any AOP aspects that might exist farther up in the inheritance chain
        // for this property.
        args.ProceedGetValue();
      }
    }

    // Intercept property Set - i.e. have Aop do something on the Setter just before setting any value.
    [PostSharp.Aspects.Advices.OnLocationSetValueAdvice(Master="PropertyGetInterceptor")]
    [PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimization(PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimizations.RequireGetterLocationName)]
    public void PropertySetInterceptor( LocationInterceptionArgs args ) {
      // premature optimization?
      var entityProperty = GetEntityProperty(args);
      // Entity properties write through the EntityProperty so that the entity metadata sees every
      // write.
      if (entityProperty != null) {
        // If found then directly Get/Set the value packed in the EntityProperty.
        // This avoids reflection which is faster.
        entityProperty.SetValue(Instance, args.Value);
      } else {
        // This will set the correct value relevant to the most derived AOP aspect that might exist higher in the inheritance chain
        // for this property.
        args.ProceedSetValue();
      }
    }

    /// <summary>
    /// Returns null when the location is not an entity property, or while ep.Initializing is set,
    /// so both interceptors fall back to the woven accessor. On first use it installs the raw
    /// get/set delegates on the EntityProperty; later calls only look them up.
    /// </summary>
    private EntityProperty GetEntityProperty(LocationInterceptionArgs args) {


      // Always get the locationName from the MetaData cache
      // since the name could have been masked by Aop.
      var ep = EntityAspect.EntityMetadata.EntityProperties[args.LocationName];

      // Called before the null-delegate check so every subclass binding gets recorded on each
      // access, not only on the first one that installs the delegates.
      var hasSubclassBindings = HasSubclassBindings(ep, args);

      // We are problem only dealing with EntityProperties. Aop still works fine for other props.
      // set the delegate if not already set.
      // We lock just in case a particular structural object is being accessed by multiple threads - last crreated
      // delegate wins in that case.
      if (ep != null && ep.GetValueRawFunc == null) {
        // The check outside and the assignment inside are not atomic, so two threads can both
        // install delegates. They are built the same way, so whichever is written last is
        // equivalent.
        lock (ep) {
          // Since Aop comes between client code and our Entity dgate architecture every
          // acccess to an entityProperty's value goes thru Aop first.
          // The issue is that we can't rely on args.Binding because it depends
          // upon where the client invocation points - i.e. which class its receiving object is declared within
          // and we can't rely on that.  Instead we only rely on instanceType..
          // but even there there is problem because the RIA classes that get created for true Entities
          // are always the "wrappedType" - this is for serialization/queryability reasons - as a result
          // we cleverly move "up" a level.
          if ( hasSubclassBindings ) {
            // If the location name was overridden then it is probably because
            // one or more subclasses were defined.
            // in this situation the getValue and setValue delegates MUST locate the appropriate
            // subclass binding and use it to get/set the value. i.e. we can't delegate this to EP
            // because we don't know at this time WHICH binding to use.
            
            // returns the property value - just like calling 'property' get
            ep.GetValueRawFunc = so => {
              // The binding is resolved on every call from the runtime type of the instance,
              // because one EntityProperty is shared by the base type and its subclasses, each
              // with its own binding.
              var targ = so.Instance;
              var bind = GetBinding(ep, targ.GetType());
              return bind.GetValue(ref targ, null);
            };
            // sets the property value - just like calling the property set  
            ep.SetValueRawFunc = (so, value) => {
              var targ = so.Instance;
              var bind = GetBinding(ep, targ.GetType());
              bind.SetValue(ref targ, null, value);
            };
          } else {
            // returns the property value - just like calling 'property' get
            var binding = args.Binding;
            // Captures the binding from the first access. This is only reached when the declaring
            // type equals ep.EntityType, so there is a single binding to use.
            ep.GetValueRawFunc = so => {
              var targ = so.Instance;
              return binding.GetValue(ref targ, null);
            };
            // sets the property value - just like calling the property set  
            ep.SetValueRawFunc = (so, value) => {
              var targ = so.Instance;
              binding.SetValue(ref targ, null, value);
            };
          }

          // Returns null after installing the delegates while the property is still initializing,
          // so that first access goes through the woven accessor instead of the EntityProperty.
          if (ep.Initializing) return null;
        }
      }
      return ep;
    }

    /// <summary>
    /// Returns false, and records nothing, when the binding is declared on ep.EntityType itself.
    /// Any other declaring type gets recorded in ep.AopBindings, one entry per declaring type.
    /// </summary>
    private static bool HasSubclassBindings(EntityProperty ep, LocationInterceptionArgs locArgs) {
      var declaringType = locArgs.Binding.GetType().DeclaringType;
      // the first binding is always the innermost class, so we do nothing;
      if (ep == null || ep.EntityType == declaringType) return false;

      // The first time we get here after the delegate hookup the 1st time, which is always done
      // for the EntityType itself we need to set up the aop location bindings.
      var aopBindings = (List<Tuple<Type, ILocationBinding>>)ep.AopBindings;
      // The list is created lazily on the first subclass access. It is not locked, so concurrent
      // first accesses from different types can race here.
      if (aopBindings == null) {
        aopBindings = new List<Tuple<Type, ILocationBinding>>();
        aopBindings.Add(Tuple.Create(declaringType, locArgs.Binding));
        ep.AopBindings = aopBindings;
      } else {
        // Entries are unique per declaring type, so repeated accesses from the same subclass add
        // nothing.
        var tpl = aopBindings.FirstOrDefault(tpl1 => tpl1.Item1 == declaringType);
        if (tpl == null) {
          aopBindings.Add(Tuple.Create(declaringType, locArgs.Binding));
        }
      }
      return true;
    }

    /// <summary>
    /// Picks the first recorded type that instanceType derives from, so the order of insertion
    /// decides the match when several types fit. This throws when no entry fits, and it fails if
    /// AopBindings is still null.
    /// </summary>
    private static ILocationBinding GetBinding(EntityProperty ep, Type instanceType) {
      var aopBindings = (List<Tuple<Type, ILocationBinding>>)ep.AopBindings;
      // IsAssignableFrom accepts the exact type and any of its base types in the list.
      var tpl = aopBindings.FirstOrDefault(tpl1 => tpl1.Item1.IsAssignableFrom(instanceType));
      if (tpl == null) {
        throw new Exception("Unable to location binding for " + ep + " InstanceType: " + instanceType);
      }
      return tpl.Item2;
    }

    #endregion

    #region EntityAspect

    // work around for serialization bug because DataMember is not inherited by introduced member.
    // See the AAAA_EntityAspectForSerialization property

    /// <summary>
    /// Gets the <see cref="{P:FensaFen.EntityModel.EntityAspect}"/> associated with this client instance.
    /// </summary>
    [PostSharp.Aspects.Advices.CopyCustomAttributes(typeof(DisplayAttribute), OverrideAction = CustomAttributeOverrideAction.Ignore)]
    [DisplayAttribute(AutoGenerateField = false)]
    [PostSharp.Aspects.Advices.IntroduceMember(Visibility = Visibility.Public, OverrideAction = MemberOverrideAction.OverrideOrIgnore)]
    public EntityAspect EntityAspect { get { return AAAA_EntityAspectForSerialization; } }
    
    /// <summary>
    /// Writing through the serialized property also rebinds Entity and SerializationContext on the
    /// new aspect.
    /// </summary>
    void IEntitySvcs.SetEntityAspect(EntityAspect entityAspect) {
      AAAA_EntityAspectForSerialization = entityAspect;
    }

    /// <summary>
    /// IgnoreBindingCaching together with this role makes EntityAspect return the backing field
    /// directly.
    /// </summary>
    [PostSharp.Aspects.Dependencies.ProvideAspectRole("EntityAspectGet")]
    [PostSharp.Aspects.Advices.OnLocationGetValueAdvice, MulticastPointcut(Targets = MulticastTargets.Property, MemberName = "EntityAspect")]
    [PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimization(PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimizations.RequireGetterLocationName | 
      PostSharp.Aspects.Internals.LocationInterceptionAdviceOptimizations.IgnoreBindingCaching)]
    public void EntityAspectGet(LocationInterceptionArgs args) {
      // Bypasses the generic property interceptor, which itself needs EntityAspect to look up
      // metadata.
      args.Value = AAAA_EntityAspectForSerialization;
    }

    // work around for serialization bug because DataMember is not inherited by introduced member.
    // if it actually worked we could have just decorated EntityAspect directly by introducing it at the base level.
    [PostSharp.Aspects.Advices.CopyCustomAttributes(new Type[] { typeof(DataMemberAttribute), typeof(DisplayAttribute) }, OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    [DataMember]
    [DisplayAttribute(AutoGenerateField = false)]
    [PostSharp.Aspects.Advices.IntroduceMember(Visibility = Visibility.Public, OverrideAction = MemberOverrideAction.Ignore)]
    public EntityAspect AAAA_EntityAspectForSerialization {
      // Creates the EntityAspect lazily, so a fresh instance or one reset by
      // RuntimeInitializeInstance gets its own.
      get {
        if (_entityAspect == null) {
          _entityAspect = new EntityAspect(Instance);
        } return _entityAspect; }
      // Deserialization assigns through this setter, so the incoming aspect is rebound to this
      // instance and takes the current serialization context. A null value throws.
      set { value.SerializationContext = SerializationContext; value.Entity = Instance; _entityAspect = value; } 
    }

    #region INotifyPropertyChanged
    /// <summary>
    /// Handlers are stored on the EntityAspect, so subscribing forces it to be created.
    /// </summary>
    [PostSharp.Aspects.Advices.IntroduceMember(OverrideAction = MemberOverrideAction.Ignore)]
    public event PropertyChangedEventHandler PropertyChanged {
      add {
        EntityAspect.EntityPropertyChanged += value;
      }
      remove {
        EntityAspect.EntityPropertyChanged -= value;
      }
    }

    #endregion

    #region IEditableObject members
    void IEditableObject.BeginEdit() {
      ((IEditableObject)EntityAspect).BeginEdit();
    }

    void IEditableObject.CancelEdit() {
      ((IEditableObject)EntityAspect).CancelEdit();
    }

    void IEditableObject.EndEdit() {
      ((IEditableObject)EntityAspect).EndEdit();
    }

    #endregion

    #region INotifyDataErrorInfo Members
    bool INotifyDataErrorInfo.HasErrors {
      get {
        return ((INotifyDataErrorInfo)EntityAspect).
            HasErrors;
      }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add {
        ((INotifyDataErrorInfo)EntityAspect).
            ErrorsChanged += value;
      }
      remove {
        ((INotifyDataErrorInfo)EntityAspect).
            ErrorsChanged -= value;
      }
    }

    System.Collections.IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      return ((INotifyDataErrorInfo)EntityAspect).
          GetErrors(propertyName);
    }

    string IDataErrorInfo.Error {
      get {
        return ((IDataErrorInfo)EntityAspect).
            Error;
      }
    }

    string IDataErrorInfo.this[string columnName] {
      get {
        return ((IDataErrorInfo)EntityAspect)[columnName];
      }
    }

    #endregion

    #region INotifyVerifierResults Members
    void INotifyVerifierResults.
        HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode) {
      ((INotifyVerifierResults)EntityAspect).HandleVerifierResults(results, executionMode);
    }

    System.Collections.IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return ((INotifyVerifierResults)EntityAspect).GetVerifiableChildren();
    }

    IEnumerable<String> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return ((INotifyVerifierResults)EntityAspect).GetPropertyNames(verifierResult);
    }

    #endregion

    #region Serialization

    [PostSharp.Aspects.Advices.IntroduceMember(Visibility = Visibility.Assembly, OverrideAction = MemberOverrideAction.Ignore)]
    [OnSerializing]
    [PostSharp.Aspects.Advices.CopyCustomAttributes(typeof(OnSerializingAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    public void OnSerializing(StreamingContext context) {
      // Instance is null when the hook runs on the aspect rather than on an introduced target.
      if (Instance == null) return;
      // copy the threadlocal SerializationContext if it exists - else set to null
      var srlzCtx = SerializationContext.ThreadLocalValue;
      if (srlzCtx != null) {
        // Copies the thread-local context so this entity's state is not shared with it.
        SerializationContext = new SerializationContext(srlzCtx);
      } else {
        SerializationContext = null;
      }
      // if this is a new SerializationContext or ThreadLocal has been cleared (for Clone operations)
      // then get a new instance.
      if (SerializationContext == null || SerializationContext.State == SerializationState.SerializationComplete) {
        // Checked after the copy above, so a thread-local context that has already completed is
        // also replaced.
        SerializationContext = SerializationContext.Serializing;
      }
      // The aspect reads the context during serialization, so it must be set before the members
      // are written.
      EntityAspect.SerializationContext = SerializationContext;
    }

    [PostSharp.Aspects.Advices.IntroduceMember(Visibility = Visibility.Assembly, OverrideAction = MemberOverrideAction.Ignore)]
    [OnSerialized]
    [PostSharp.Aspects.Advices.CopyCustomAttributes(typeof(OnSerializedAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    public void OnSerialized(StreamingContext context) {
      if (Instance == null) return;
      // Clearing the ivar makes the getter fall back to the thread-local value again.
      SerializationContext = null;
      // and always reset the EntityAspect.SerializationContext to null;
      EntityAspect.SerializationContext = null;
    }

    // Note: The Intro.. attribute MUST come before the OnDeserializing attribute or the introduced method
    // method will not be recognized as a onDeserializaing method.
    [PostSharp.Aspects.Advices.IntroduceMember(Visibility = Visibility.Assembly, OverrideAction = MemberOverrideAction.Ignore)]
    [OnDeserializing]
    [PostSharp.Aspects.Advices.CopyCustomAttributes(typeof(OnDeserializingAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    public void OnDeserializingMethod(StreamingContext context) {
      if (Instance == null) return;
      // Sets the context before members are read, so the AAAA_ setter passes Deserializing to the
      // incoming aspect.
      SerializationContext = SerializationContext.Deserializing;
    }

    [PostSharp.Aspects.Advices.IntroduceMember(Visibility = Visibility.Assembly, OverrideAction = MemberOverrideAction.Ignore)]
    [OnDeserialized]
    [PostSharp.Aspects.Advices.CopyCustomAttributes(typeof(OnDeserializedAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    public void OnDeserializedMethod(StreamingContext context) {
      if (Instance == null) return;
      // Both are cleared because the aspect received its own reference when it was assigned.
      SerializationContext = null;
      EntityAspect.SerializationContext = null;
    }
    
    [PostSharp.Aspects.Advices.IntroduceMember(Visibility = Visibility.Family, OverrideAction = MemberOverrideAction.Ignore)]
    public SerializationContext SerializationContext {
      // The instance ivar takes precedence over the thread-local value; the getter returns null
      // when neither is set.
      get {
        // if the local ivar is set then return it
        // otherwise look for a threadlocal one;
        if (_serializationContext != null) return _serializationContext;
        var srlzCtx = SerializationContext.ThreadLocalValue;
        if (srlzCtx != null) return srlzCtx;
        return null;
      } set { _serializationContext = value; }
    }

    #endregion

    #endregion

  }

}

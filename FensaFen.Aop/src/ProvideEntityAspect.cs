/*
 * A PostSharp instance-level aspect that turns a marked class into an entity. At build time it
 * checks property naming and inheritance rules. At run time it introduces the entity interfaces
 * and an EntityAspect property, and it reroutes reads and writes of public and internal
 * properties. Each entity instance owns one lazily created EntityAspect, and the introduced
 * interface members, event and edit or validation calls are forwarded to it. The first
 * interception of a property installs raw get and set delegates on its EntityProperty; these are
 * built from PostSharp location bindings recorded per declaring type, so subclasses find the right
 * one. The serialization callbacks set and clear a SerializationContext that is pushed onto the
 * EntityAspect, and an aspect assigned through AAAA_EntityAspectForSerialization picks it up.
 */
namespace FensaFen.Aop
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.ComponentModel.DataAnnotations;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.Serialization;
  using PostSharp;
  using PostSharp.Aspects;
  using PostSharp.Aspects.Advices;
  using PostSharp.Aspects.Dependencies;
  using PostSharp.Aspects.Internals;
  using PostSharp.Extensibility;
  using PostSharp.Reflection;
  using FensaFen.Core;
  using FensaFen.Core.Reflection;
  using FensaFen.EntityModel;
  using FensaFen.Validation;

  /// <summary>
  /// An aspect that provides all of the infrastructure code required for an 
  /// <see cref="FensaFen.EntityModel.IEntity"/>.  
  /// </summary>
  /// <remarks>
  /// See the PostSharp documentation for the definition of aspects.
  /// </remarks>
  [PostSharp.Extensibility.MulticastAttributeUsage(MulticastTargets.Class, Inheritance = MulticastInheritance.Multicast)]
  [IntroduceInterface(typeof(IEntitySvcs), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(INotifyPropertyChanged), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(IDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(INotifyVerifierResults), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(IEditableObject), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(IEntity), OverrideAction = InterfaceOverrideAction.Ignore)]
  [IntroduceInterface(typeof(INotifyDataErrorInfo), OverrideAction = InterfaceOverrideAction.Ignore)]
  [Serializable]
  public class ProvideEntityAspect : InstanceLevelAspect, IEntity, IEntitySvcs, INotifyPropertyChanged, IEditableObject,
    INotifyDataErrorInfo, IDataErrorInfo, INotifyVerifierResults {
    /// <summary>
    /// The shared tail is appended to both the EA_IS_VIRT and EA_ISNT_VIRT errors, so each message
    /// also states the rule for the opposite case.
    /// </summary>
    private string EntityAspectVirtualRulesMsg = "As a rule, if an EntityAspect is declared and implemented on a class with a ProvideEntityAspect attribute then it " +
      "must not be virtual. Whereas if an EntityAspect is declared and implemented on a base class of a class with the ProvideEntityAspect attribute, then it " +
      "must be virtual.";

    /// <summary>
    /// Kept out of field serialization. The aspect is carried instead by the DataMember-marked
    /// AAAA_EntityAspectForSerialization property, and RuntimeInitializeInstance clears this field
    /// so the aspect is rebuilt lazily.
    /// </summary>
    [NonSerialized]
    private EntityAspect _entityAspect;
    /// <summary>
    /// A per-instance context written by the serialization callbacks; while it is null, the
    /// SerializationContext property falls back to the thread-local value.
    /// </summary>
    [NonSerialized]
    private SerializationContext _serializationContext;

    #region Compile Time Code

    /// <summary>
    /// Evaluates that 
    /// 1) properties have names that will sort in the order that we expect
    /// 2) the EntityAspect property definition used in a class is correct
    /// 3) there are no other inheritance violations
    /// </summary>
    public override bool CompileTimeValidate(Type type) {
            // Only read-write public instance properties declared on this type are checked. After
            // an ordinal sort the first name is the smallest, and it must not be below 'AAAA_'.
            // For example, 'AAA' is a prefix of 'AAAA_' and fails, while 'Age' passes because 'g'
            // (103) is above 'A' (65).
            var firstBad = SelectEntityProperties(type)
              .OrderBy(p => p.Name, StringComparer.Ordinal)
              .FirstOrDefault();
            // first sorted property will not sort correctly if - less than 'AAAA'
            if (firstBad != null && string.CompareOrdinal(firstBad.Name, "AAAA_") < 0) {
                Message.Write(MessageLocation.Of(type), SeverityType.Error, "EA_PROPNM",
                  "Error validating type '{0}': the ordinal sort order of property names must follow 'AAAA_'.", type.Name);
                return false;
            }
            // validate any other inheritance rules
            var attr = type.GetCustomAttributes(GetType(), false).FirstOrDefault();
            // The inheritance checks run only when the attribute sits directly on this type
            // (inherit is false); a class that receives the aspect by multicast from a marked base
            // skips them.
            if (attr != null) {
                if (!ValidateInheritanceRules(type)) return false;
            }

            return base.CompileTimeValidate(type);
    }

    /// <summary>
    /// Writes a build error for the first broken rule and returns false. No base class other than
    /// object may also carry this aspect. A public EntityAspect property must be non-virtual when
    /// this class declares it and virtual when it is inherited.
    /// </summary>
    private bool ValidateInheritanceRules(Type type) {
      // if this method has been called then we have already validated that the current
      // type has an EntityAspect attribute.

      var baseTypes = type.GetSelfAndBaseClasses().Skip(1)
        .Where(t => t != typeof(object)).ToList();
      var currentEntityAspectAttrs = from t in baseTypes
        let attr = t.GetCustomAttributes(GetType(), false).FirstOrDefault()
        where attr != null select new { t, attr };
      if (currentEntityAspectAttrs.Any()) {
        var msg = " The class '{0}' should not be marked with a ProvideEntityAspect attribute because at least one of its base classes is already marked.  " +
          " Only one class in a hierarchy can be marked with ProvideEntityAspect, i.e. a base class and a subclass cannot both be marked with the attribute. ";
        Message.Write(MessageLocation.Of(type), SeverityType.Error, "EA_INH", msg, type.ToString());
        return false;
      }

      var entityAspectPropInfo = type.GetProperty("EntityAspect");
      if (entityAspectPropInfo != null) {
        var mi = entityAspectPropInfo.GetGetMethod();
        // In the CLR, a sealed override and a non-virtual interface implementation report
        // IsVirtual true with IsFinal true, so both count as not virtual here.
        var isPropVirtual = mi.IsVirtual && !mi.IsFinal;
        // Example: a marked class declaring 'public virtual EntityAspect EntityAspect' fails with
        // EA_IS_VIRT. A marked class whose unmarked base declares a non-virtual EntityAspect fails
        // with EA_ISNT_VIRT.
        if (entityAspectPropInfo.DeclaringType == type) {   // prop is declared on the actual class
          if (isPropVirtual) {
            var msg = "The EntityAspect property on the the type '{0}' must not be virtual. " + EntityAspectVirtualRulesMsg;
            Message.Write(MessageLocation.Of(entityAspectPropInfo), SeverityType.Error, "EA_IS_VIRT", msg, entityAspectPropInfo.DeclaringType.ToString());
            return false;
          }
        } else {  // prop is declared in base class.
          if (!isPropVirtual) {
            var msg = "The EntityAspect property on the the type '{0}' must be virtual. " + EntityAspectVirtualRulesMsg;
            Message.Write(MessageLocation.Of(entityAspectPropInfo), SeverityType.Error, "EA_ISNT_VIRT", msg, entityAspectPropInfo.DeclaringType.ToString());
            return false;
          }
        }
      }
      return true;
    }

    private static IEnumerable<PropertyInfo> SelectEntityProperties(Type type) {      
        var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
        return from p in type.GetProperties(bindingFlags)
          where p.CanRead && p.CanWrite
          select p;
    }
    #endregion

    #region Instance Initialization

    /// <summary>
    /// Runs for each new target instance. Both caches start empty, so the EntityAspect is created
    /// on first access and the context falls back to the thread-local value.
    /// </summary>
    public override void RuntimeInitializeInstance()
    {
      _entityAspect = null;
      _serializationContext = null;
    }

    #endregion

    #region DataSource property overrides

    /// <summary>
    /// This property interceptor will get attached to all properties of every class tagged with
    /// one of the aspects - e.g. public string LastName { get; set; }
    /// </summary>
    [PostSharp.Aspects.Dependencies.AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "EntityAspectGet")]
    [OnLocationGetValueAdvice, MulticastPointcut(Targets = MulticastTargets.Property, Attributes = MulticastAttributes.Public | MulticastAttributes.Internal | MulticastAttributes.Instance | MulticastAttributes.NonAbstract)]
    [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.AssumeSameLocationForAllInstances | LocationInterceptionAdviceOptimizations.AssumeSimpleSetter)]
    public void PropertyGetInterceptor(LocationInterceptionArgs args) {
      // The role dependency orders this advice before EntityAspectGet. A non-null entity property
      // sends the read through EntityProperty.GetValue. A null result, including the first access
      // while the property is initializing, falls back to the original getter.
      var entityProperty = GetEntityProperty(args);
      if (entityProperty != null) {
        args.Value = entityProperty.GetValue(Instance);
        return;
      }
      args.ProceedGetValue();
    }

    [OnLocationSetValueAdvice(Master = "PropertyGetInterceptor")]
    [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.AssumeSameLocationForAllInstances | LocationInterceptionAdviceOptimizations.AssumeSimpleSetter)]
    public void PropertySetInterceptor(LocationInterceptionArgs args) {
      // Mirrors the getter: a property found in the entity metadata is written through
      // EntityProperty.SetValue, and anything else goes through the original setter.
      var entityProperty = GetEntityProperty(args);
      if (entityProperty != null) {
        entityProperty.SetValue(Instance, args.Value);
        return;
      }
      args.ProceedSetValue();
    }
    
    private EntityProperty GetEntityProperty(LocationInterceptionArgs args) {
      // the first time through we have to cache an expression to directly get setting this value for both base types and subtypes
      var entityProperty = EntityAspect.EntityMetadata.EntityProperties[args.LocationName];
      var hasSubclassBindings = HasSubclassBindings(entityProperty, args);  // this caches a list of bindings for every class this prop is present on
      // The delegates are built once per EntityProperty, on the first intercepted access from any
      // instance; later accesses skip the lock because GetValueRawFunc is already set. The
      // delegates read and write through the PostSharp location binding instead of through the
      // intercepted property.
      if (entityProperty != null && entityProperty.GetValueRawFunc == null) {
        lock (entityProperty) {
          // When a binding was recorded for a type other than the entity type, the binding is
          // looked up on every call from the instance's runtime type. Otherwise the binding from
          // these args is captured once.
          if (hasSubclassBindings) {
            entityProperty.GetValueRawFunc = so => {
              // because of the way inheritance works here (aspects on a class dont get inherited on a subclass)
              // we may have to reacquire the correct binding to use for a subclass.
              var inst = so.Instance;
              var binding = GetBinding(entityProperty, inst.GetType());
              object tempObj = inst;    // because of the way PostSharp handles ref parameters we can't pass by reference
                                        // directly to an expression - hence the temp var.
              return binding.GetValue(ref tempObj, null);
            };
            entityProperty.SetValueRawFunc = (so, value) => {
              var inst = so.Instance;
              var binding = GetBinding(entityProperty, inst.GetType());
              object tempObj = inst;
              binding.SetValue(ref tempObj, null, value);
            };

          } else {
            var binding = args.Binding;
            entityProperty.GetValueRawFunc = so => {
              object tempObj = so.Instance;
              return binding.GetValue(ref tempObj, null);
            };
            entityProperty.SetValueRawFunc = (so, value) => {
              object tempObj = so.Instance;
              binding.SetValue(ref tempObj, null, value);
            };
          }
          // Returning null makes the interceptor proceed with the original accessor for this first
          // access while the property is still initializing. Once the delegates exist, this check
          // is not reached again.
          if (entityProperty.Initializing) {
            return null;
          }
        }
      }
      return entityProperty;
    }

    /// <summary>
    /// Records this binding under the type that declares the binding class, at most once per type,
    /// and reports whether per-type bindings are in use. It returns false for a null property or
    /// when that type equals EntityType. For example, a binding declared by a base Person, for an
    /// entity typed Employee, is stored as (Person, binding) and true is returned.
    /// </summary>
    private static bool HasSubclassBindings(EntityProperty ep, LocationInterceptionArgs locArgs) {
      var instanceType = locArgs.Binding.GetType().DeclaringType;
      if (ep == null) return false;
      if (ep.EntityType == instanceType) return false;
      // The list is created on first use and afterwards appended to in place, so delegates
      // installed earlier still see types added later through GetBinding.
      List<Tuple<Type, ILocationBinding>> tuples = (List<Tuple<Type, ILocationBinding>>)ep.AopBindings;
      if (tuples == null) {
        // first time through
        tuples = new List<Tuple<Type, ILocationBinding>>();
        tuples.Add( Tuple.Create(instanceType, locArgs.Binding));
        ep.AopBindings = tuples;
      } else {
        var found = tuples.FirstOrDefault(tpl => tpl.Item1 == instanceType);
        if (found == null) {
          // another instanceType
          tuples.Add(Tuple.Create(instanceType, locArgs.Binding));
        }
      }
      return true;
    }

    /// <summary>
    /// Picks the first recorded type that the runtime type equals or derives from, in insertion
    /// order. If both a base and a subclass are recorded, whichever was stored first wins for
    /// subclass instances. Throws when no recorded type fits.
    /// </summary>
    private static ILocationBinding GetBinding(EntityProperty ep, Type instanceType) {
      var tuples = ((List<Tuple<Type, ILocationBinding>>)ep.AopBindings);
      var found = tuples.FirstOrDefault(tpl => tpl.Item1.IsAssignableFrom(instanceType));
      if (found == null) {
        throw new System.Exception("Unable to location binding for " + ep + " InstanceType: " + instanceType);
      }
      return found.Item2;
    }

    #endregion

    #region EntityAspect property

    /// <summary>
    /// EntityAspect Property - available on all entities.
    /// </summary>
    [IntroduceMember(Visibility = Visibility.Public, OverrideAction = MemberOverrideAction.OverrideOrIgnore)]
    [CopyCustomAttributes(typeof(DisplayAttribute), OverrideAction = CustomAttributeOverrideAction.Ignore)]
    [Display(AutoGenerateField = false)]
    public EntityAspect EntityAspect {
      // With OverrideOrIgnore, a class that declares its own EntityAspect keeps that declaration.
      // EntityAspectGet then redirects reads of that property to this same lazily created
      // instance.
      get { return AAAA_EntityAspectForSerialization; }
    }

    /// <summary>
    /// Provides the EntityAspectGet role that PropertyGetInterceptor is ordered against. It
    /// replaces any read of a property named EntityAspect without calling the original getter.
    /// </summary>
    [PostSharp.Aspects.Dependencies.ProvideAspectRole("EntityAspectGet")]
    [OnLocationGetValueAdvice, MulticastPointcut(Targets = MulticastTargets.Property, MemberName = "EntityAspect")]
    [LocationInterceptionAdviceOptimization(LocationInterceptionAdviceOptimizations.NoHit)]
    public void EntityAspectGet(LocationInterceptionArgs args) {
      args.Value = AAAA_EntityAspectForSerialization;
    }

    #endregion // EntityAspect property

    #region AAAA_EntityAspectForSerialization

    /// <summary>
    /// Used internally
    /// </summary>
    /// <remarks>
    /// This property has to start with 'AAAA_' so that it will be processed before the normal data properties.  
    /// In InstanceStateList that is the way it determines which properties correspond to data.
    /// </remarks>
    [IntroduceMember(Visibility = Visibility.Public, OverrideAction = MemberOverrideAction.Ignore)]
    [CopyCustomAttributes(typeof(DataMemberAttribute), typeof(DisplayAttribute),
        OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    [DataMember]
    [Display(AutoGenerateField = false)]
    public EntityAspect AAAA_EntityAspectForSerialization {
      // The aspect is created lazily and bound to the target instance, so the first use of
      // EntityAspect, PropertyChanged or any forwarded interface member creates it.
      get {
        if (_entityAspect == null) {
          _entityAspect = new EntityAspect(Instance);
        }
        return _entityAspect;
      }
      // An incoming aspect is re-pointed at this instance and given the current context, for
      // example Deserializing after OnDeserializingMethod has run. The value must not be null,
      // because the first line dereferences it.
      set {
        value.SerializationContext = SerializationContext;
        value.Entity = Instance;
        _entityAspect = value;
      }
    }

    /// <summary>
    /// Assigns through the setter so that the new aspect is bound to this entity and to the current
    /// serialization context.
    /// </summary>
    void IEntitySvcs.SetEntityAspect(EntityAspect entityAspect) {
      AAAA_EntityAspectForSerialization = entityAspect;
    }

    #endregion 

    #region Events

    [IntroduceMember(OverrideAction = MemberOverrideAction.Ignore)]
    public event PropertyChangedEventHandler PropertyChanged {
      // Handlers are stored on the aspect's EntityPropertyChanged event, so subscribing creates
      // the aspect if it does not exist yet.
      add { EntityAspect.EntityPropertyChanged += value; }
      remove { EntityAspect.EntityPropertyChanged -= value; }
    }

    #endregion

    #region IEditableObject implementation

    /// <summary>
    /// Each explicit interface member from here on casts EntityAspect to the same interface and
    /// forwards the call unchanged.
    /// </summary>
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
      get { return ((INotifyDataErrorInfo)EntityAspect).HasErrors; }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add { ((INotifyDataErrorInfo)EntityAspect).ErrorsChanged += value; }
      remove { ((INotifyDataErrorInfo)EntityAspect).ErrorsChanged -= value; }
    }

    IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      return ((INotifyDataErrorInfo)EntityAspect).GetErrors(propertyName);
    }

    #endregion

    #region IDataErrorInfo Members

    string IDataErrorInfo.Error {
      get { return ((IDataErrorInfo)EntityAspect).Error; }
    }

    string IDataErrorInfo.this[string columnName] {
      get { return ((IDataErrorInfo)EntityAspect)[columnName]; }
    }

    #endregion

    #region INotifyVerifierResults Members

    void INotifyVerifierResults.HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode) {
      ((INotifyVerifierResults)EntityAspect).HandleVerifierResults(results, executionMode);
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return ((INotifyVerifierResults)EntityAspect).GetVerifiableChildren();
    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return ((INotifyVerifierResults)EntityAspect).GetPropertyNames(verifierResult);
    }

    #endregion

    #region Serialization

    [IntroduceMember(Visibility = Visibility.Family, OverrideAction = MemberOverrideAction.Ignore)]
    [CopyCustomAttributes(typeof(OnSerializingAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    [OnSerializing]
    public void OnSerializing(StreamingContext context) {
      if (Instance == null) return; // workaround for postsharp weirdness
      // Does nothing while PostSharp itself is running.
      if (PostSharpEnvironment.IsPostSharpRunning) return;
      // A context found on the thread is copied into a new per-instance context. Without one the
      // field is cleared, and the getter's fallback then also yields null.
      var threadContext = SerializationContext.ThreadLocalValue;
      if (threadContext != null) {
        SerializationContext = new SerializationContext(threadContext);
      } else {
        SerializationContext = null;
      }
      // A missing context, or one whose State is the default value, is replaced by Serializing, so
      // the aspect always receives a context with a state while serializing.
      if (SerializationContext == null || SerializationContext.State== default(SerializationState)) {
        SerializationContext = SerializationContext.Serializing;
      }
      
      // Pushed onto the aspect so that both share one context; OnSerialized clears both
      // afterwards.
      EntityAspect.SerializationContext = SerializationContext;
    }

    [IntroduceMember(Visibility = Visibility.Family, OverrideAction = MemberOverrideAction.Ignore)]
    [CopyCustomAttributes(typeof(OnSerializedAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    [OnSerialized]
    public void OnSerialized(StreamingContext context) {
      if (Instance == null) return; // workaround for postsharp weirdness
      if (PostSharpEnvironment.IsPostSharpRunning) return;
      SerializationContext = null;
      EntityAspect.SerializationContext = null;
    }

    [IntroduceMember(Visibility = Visibility.Family, OverrideAction = MemberOverrideAction.Ignore)]
    [CopyCustomAttributes(typeof(OnDeserializingAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    [OnDeserializing]
    public void OnDeserializingMethod(StreamingContext context) {
      if (Instance == null) return; // workaround for postsharp weirdness
      if (PostSharpEnvironment.IsPostSharpRunning) return;
      // Only the field is set here. An aspect assigned through the AAAA_ setter while
      // deserializing receives this context from that setter.
      SerializationContext = SerializationContext.Deserializing;
    }

    [IntroduceMember(Visibility = Visibility.Family, OverrideAction = MemberOverrideAction.Ignore)]
    [CopyCustomAttributes(typeof(OnDeserializedAttribute), OverrideAction = CustomAttributeOverrideAction.MergeReplaceProperty)]
    [OnDeserialized]
    public void OnDeserializedMethod(StreamingContext context) {
      if (Instance == null) return; // workaround for postsharp weirdness
      if (PostSharpEnvironment.IsPostSharpRunning) return;
      // Clearing the field makes the getter fall back to the thread-local context again.
      SerializationContext = null;
      EntityAspect.SerializationContext = null;
    }

    [IntroduceMember(Visibility = Visibility.Private, OverrideAction = MemberOverrideAction.Ignore)]
    public SerializationContext SerializationContext {
      // Resolution order: this instance's field first, then the thread-local value, otherwise
      // null.
      get {
        if (_serializationContext != null) {
          return _serializationContext;
        } else {
          var threadValue = SerializationContext.ThreadLocalValue;
          if (threadValue != null) {
            return threadValue;
          } else {
            return null;
          }
        }
      }
      set {
        _serializationContext = value;
      }
    }

    #endregion
  }
}

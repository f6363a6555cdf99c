using System;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;

namespace FensaFen.Core
{
  /// <summary>
  /// Implements covariance on the 'TArgs' argument. It provides type safe conversion between
  /// PropertyInterceptorAction instances within a class hierarchy as long as there is a proper
  /// inheritance relationship between the target TArgs classes. Accordingly this action in a
  /// base class interceptor can be converted into an action in a derived class interceptor,
  /// as long as the derived class TArgs argument is derived from the TArgs in the base class.
  /// </summary>
  public abstract class PropertyInterceptorAction {
    /// <summary>
    /// Builds a typed action from an attributed method by selecting one of three signature shapes,
    /// compiling an expression lambda, and wrapping it with the attribute's target, mode, order and
    /// key.
    /// </summary>
    internal static PropertyInterceptorAction<TArgs> 
      BuildInterceptorAction<TArgs>(Type targetType, MethodInfo method, PropertyInterceptorAttribute attribute) where TArgs : class, IPropertyInterceptorArgs 
    {
      Exception ex = null;
      try {
        var lambda = BuildLambda<TArgs>(method, attribute.Mode);
        var action = ConvertLambdaToInterceptorAction<TArgs>(targetType, method, attribute, lambda);
        return action;
      } catch(PropertyInterceptorException ) {
        throw;
      } catch (Exception e) {
        ex = e;
      }

      // Reached only for non-interceptor exceptions. The original exception's message is kept, but
      // its type is not.
      throw BuildException(method, ex.Message);
    }

    /// <summary>
    /// Produces a lambda taking TArgs. Exactly one parameter is required, and args-style parameters
    /// require a void return.
    /// </summary>
    private static LambdaExpression BuildLambda<TArgs>(MethodInfo method, PropertyInterceptorMode mode) where TArgs : class, IPropertyInterceptorArgs {
      // Need to consider the following scenarios
      // method - one arg, which is (a) a TArgs arg 
      //     - (b) a subclass of TArgs  - so an args subclass.
      //     - (c) a TInstance class - in which case we need to cast the sender.
      //     - (d) a TValue class - in which case we want to just pass the value;
      //     - (e) an wrapped version of a and b,c, or d - in which we need to create an instance
      // method - multiple args - invalid
      // method - no args - invalid.
      // Also need to verify / coerce return value.

      // first step - validate the parameter types and the return type.
      var parms = method.GetParameters();
      if (parms.Length != 1) {
        throw BuildException(method, "Method must have a single parameter");
      }
      LambdaExpression lambdaExpr;
      Type parmType = parms[0].ParameterType;
      // Object is excluded here because every TArgs is assignable to object. A method taking
      // object would otherwise be treated as an args handler, when it is meant to receive the
      // Value (case d) and may return a replacement.
      if (parmType != typeof(object) && parmType.IsAssignableFrom(typeof(TArgs))) {
        // (a) or (b)
        AssertNoReturnType(method);
        lambdaExpr = BuildInheritedArgsGetOrSet<TArgs>(method);
      } else if (typeof(IPropertyInterceptorArgs).IsAssignableFrom(parmType)) {
        // (e)
        AssertNoReturnType(method);
        // This builds TArgs's generic definition closed over the parameter's generic arguments. If
        // TArgs is A<T1,T2> and the parameter is B<X,Y>, the result is A<X,Y>, which must itself
        // be assignable to B<X,Y>.
        Type methodParmType = GetWrappingType(method, typeof(TArgs), parmType);
        lambdaExpr = BuildWrappedArgsGetOrSet<TArgs>(method, methodParmType);
      } else {
        // (c) or (d)
        var instanceAndValueTypes = GetInstanceAndValueTypes(typeof(TArgs));
        var targetValueType = instanceAndValueTypes[1];
        if (!parmType.IsAssignableFrom(targetValueType)) {
          throw BuildException(method, "Method does not have the correct parameter type");
        }
        lambdaExpr = BuildSimpleValueGetOrSet<TArgs>(method);
      }
      return lambdaExpr;
    }

    private static Type GetWrappingType(MethodInfo method, Type fromType, Type toType) {
      // can't use problem and shortcut logic because of
      // overloaded 'IsAssignableFrom' method
      try {
        // Throws if TArgs is not generic.
        var genericType = fromType.GetGenericTypeDefinition();
        // Non-generic parameter types get an empty argument list and fail here. Both failures end
        // in the same coercion exception below.
        var genericArgs = toType.GetGenericArguments();
        var wrappingType = genericType.MakeGenericType(genericArgs);
        if (!toType.IsAssignableFrom(wrappingType)) {
          throw BuildException(method, fromType, toType);
        }
        return wrappingType;
      } catch {
        throw BuildException(method, fromType, toType);
      }
    }

    private static LambdaExpression BuildInheritedArgsGetOrSet<TArgs>(MethodInfo method) {
      var p1 = Expression.Parameter(typeof(TArgs), "p0");
      var methodExpr = BuildCallExpr<TArgs>(p1, method, p1);
      var lambdaExpr = Expression.Lambda(methodExpr, new ParameterExpression[] { p1 });
      return lambdaExpr;
    }

    private static LambdaExpression BuildWrappedArgsGetOrSet<TArgs>(MethodInfo method, Type methodParmType) {
      var p1 = Expression.Parameter(typeof(TArgs), "p0");

      // The wrapping type must expose a constructor taking IPropertyInterceptorArgs. The built
      // call passes the live TArgs instance, so the wrapper reads and writes through to it.
      var ctor = methodParmType.GetConstructor(new[] { typeof(IPropertyInterceptorArgs) });
      var ctorExpr = Expression.New(ctor, new Expression[] { p1 });
      var methodExpr = BuildCallExpr<TArgs>(p1, method, ctorExpr);
      var lambdaExpr = Expression.Lambda(methodExpr, new ParameterExpression[] { p1 });
      return lambdaExpr;
    }

    private static LambdaExpression BuildSimpleValueGetOrSet<TArgs>(MethodInfo method) where TArgs : class, IPropertyInterceptorArgs {
      var p1 = Expression.Parameter(typeof(TArgs), "p0");
      
      // TArgs must expose a Value property. Value-returning methods also need its setter.
      var valueProperty = (PropertyInfo) TypeFns.FindPropertyOrField(typeof(TArgs), "Value", true,false);
      Expression valueExprIn = Expression.Property(p1, valueProperty);
      var methodParmType = method.GetParameters()[0].ParameterType;
      var valueType = valueProperty.PropertyType;
      // argType may be more derived than the method parm, but we are not going to check
      // that identity because we don't want to throw an error here if they are not the same
      // b/c the method may overload the method.
      if (methodParmType != valueType) {
        // The Value is widened to the parameter type when the parameter is a base type, for
        // example string to object. Any other mismatch is rejected when the action is built, not
        // when it is invoked.
        if (methodParmType.IsAssignableFrom(valueType)) {
          valueExprIn = Expression.Convert(valueExprIn, methodParmType);
        } else {
          throw BuildException(method, "Unable to convert property type: " + valueType.ToString() + " to parameter type: " + methodParmType.ToString());
        }
      }

      Expression methodExpr = BuildCallExpr<TArgs>(p1, method, valueExprIn);

      // possibly modify value expr
      LambdaExpression lambdaExpr;
      var returnType = method.ReturnType;
      if (returnType == typeof(void)) {
        // void - so just pass methodExpr on to lambda
        lambdaExpr = Expression.Lambda(methodExpr, new ParameterExpression[] { p1 });
      } else {
        // A return type that is a base of the property type, such as object for a string property,
        // is narrowed back with a cast. That cast can fail at run time if the method returns an
        // unrelated object.
        if (returnType != valueType) {
          if (returnType.IsAssignableFrom(valueType)) {
            methodExpr = Expression.Convert(methodExpr, valueType);
          } else {
            throw BuildException(method, "Unable to convert method return type: " + returnType.ToString() + " to property type: " + valueType.ToString());
          }
        }
        // The method's return value replaces args.Value through the Value setter. This is how a
        // void-returning method leaves the value untouched while a returning one overwrites it.
        var setMethod = valueProperty.GetSetMethod();
        var setExpr = Expression.Call(p1, setMethod, methodExpr);
        lambdaExpr = Expression.Lambda(setExpr, new ParameterExpression[] { p1 });
      }
      return lambdaExpr;
    }

    private static PropertyInterceptorAction<TArgs>
      ConvertLambdaToInterceptorAction<TArgs>(Type targetType, MethodInfo method, PropertyInterceptorAttribute attr, LambdaExpression lambda) where TArgs : class, IPropertyInterceptorArgs
     {
      Exception ex = null;
      try {
        var lambdaDelegate = lambda.Compile();
        // The lambda's single parameter is TArgs and its body has no value, so the compiled
        // delegate is an Action<TArgs>. Any failure here is reported with the method name.
        var actionOfTArgs = (Action<TArgs>)lambdaDelegate;
        var interceptorAction = new PropertyInterceptorAction<TArgs>(targetType, actionOfTArgs, method, attr);
        return interceptorAction;
      } catch (Exception e) {
        ex = e;
      }

      throw BuildException(method, ex.Message);
    }

    /// <summary>
    /// Static methods are called without a target. Instance methods are invoked on args.Instance,
    /// cast as needed.
    /// </summary>
    private static MethodCallExpression BuildCallExpr<TArgs>(Expression tArgsExpr, MethodInfo method, Expression valueExpr) {
      MethodCallExpression methodExpr;
      if (method.IsStatic) {
        methodExpr = Expression.Call(method, valueExpr);
      } else {
        Expression instanceExpr = GetTypedInstanceExpr<TArgs>(tArgsExpr, method);
        methodExpr = Expression.Call(instanceExpr, method, new Expression[] { valueExpr });
      }
      return methodExpr;
    }

    private static Expression GetTypedInstanceExpr<TArgs>(Expression tArgsExpr, MethodInfo method) {
      var instancePropertyExpr = GetPropertyInstanceExpr<TArgs>(tArgsExpr);

      var instanceExprType = ((PropertyInfo)instancePropertyExpr.Member).PropertyType;
      // An instance method must be declared on a type related to the args Instance type, in either
      // direction.
      if (method.DeclaringType != instanceExprType) {
        if (!instanceExprType.IsAssignableFrom(method.DeclaringType) && ! method.DeclaringType.IsAssignableFrom(instanceExprType)) {
          // This message is raised only for instance methods; static methods skip the Instance
          // lookup entirely.
          string s = string.Format("This method must be be declared static (Shared in VB) - unless it is implemented on type: '{0}' or one of its subtypes", instanceExprType);
          throw BuildException(method, s);
        } else {
          // When the declaring type is a subtype of the Instance type, this is a downcast. An
          // instance that is not of that subtype fails with an invalid cast at invocation.
          return Expression.Convert(instancePropertyExpr, method.DeclaringType);
        }
      } else {
        return instancePropertyExpr;
      }
      
    }

    private static MemberExpression GetPropertyInstanceExpr<TArgs>(Expression tArgsExpr) {
      // TArgs must expose a readable Instance property. The cast to PropertyInfo assumes a
      // property, not a field, was found.
      var instanceProp = (PropertyInfo)TypeFns.FindPropertyOrField(typeof(TArgs), "Instance", true, false);
      var instanceExpr = Expression.Property(tArgsExpr, instanceProp);
      return instanceExpr;
    }

    /// <summary>
    /// This returns the two generic arguments [TInstance, TValue] of the first
    /// PropertyInterceptorArgs&lt;,&gt; found by walking up from argsType.
    /// </summary>
    internal static Type[] GetInstanceAndValueTypes(Type argsType) {
      while (true) {
        // BaseType is null for interfaces and above object, so the walk always terminates.
        // Reaching null yields object for both types.
        if (argsType == null) {
          // needed in case of inadvertant invocations with IPropertyInterceptorArgs args type
          return new Type[] { typeof(object), typeof(object) };
        } else {
          if (!argsType.IsGenericType) {
            argsType = argsType.BaseType;
          } else {
            if (argsType.GetGenericTypeDefinition() == typeof(PropertyInterceptorArgs<,>)) {
              break;
            } else {
              argsType = argsType.BaseType;
            }
          }
        }
      }
      // For PropertyInterceptorArgs<Employee, DateTime>, this yields { Employee, DateTime }.
      var instanceAndValueTypes = argsType.GetGenericArguments();
      return instanceAndValueTypes;
    }

    private static void AssertNoReturnType(MethodInfo method) {
      if (method.ReturnType != typeof(void)) {
        throw BuildException(method, "Interceptor methods that take an argument that implements IPropertyInterceptorArgs cannot have a return value; i.e. must have a 'void' return type.");
      }
    }

    private static Exception BuildException(MethodInfo method, Type fromType, Type toType) {
      var message = String.Format("Cannot coerce '{0}' into '{1}'", fromType.ToString(), toType.ToString());
      return BuildException(method, message);
    }

    private static Exception BuildException(MethodInfo method, String message) {
      // The method name and declaring type are always prepended to the specific reason.
      var msg = "Unable to construct a PropertyInterceptorAction for method: '{0}' in type '{1}'. ";
      msg = String.Format(msg, method.Name, method.DeclaringType) + message;
      return new PropertyInterceptorException(msg);
    }

    protected PropertyInterceptorAction() {
    }

    /// <summary>
    /// Implementations return an action over TArgs. Conversions are meant toward a more derived
    /// args type or an equivalent generic wrapper, as described on ConvertTo.
    /// </summary>
    public abstract PropertyInterceptorAction<TArgs> ConvertTo<TArgs>() where TArgs : class, IPropertyInterceptorArgs;

    public Type TargetType { get; protected set; }
    public String TargetName { get; protected set; }
    public PropertyInterceptorMode Mode { get; protected set; }
    public Type ArgsType { get; protected set; }
    public Type InstanceType { get; protected set; }
    public Type ValueType { get; protected set; }
    public String Key { get; protected set; }
    /// <summary>
    /// Order is settable after construction.
    /// </summary>
    public Double Order { get; set; }

  }

  [System.Diagnostics.DebuggerDisplay("{TargetType}, PropertyName={TargetName}, {Mode}, Order={Order}, Key={Key}")]
  public class PropertyInterceptorAction<TArgs> : PropertyInterceptorAction 
    where TArgs: class, IPropertyInterceptorArgs 
  {
    
    public PropertyInterceptorAction(Type targetType, String targetName, PropertyInterceptorMode mode, Action<TArgs> action)
      : this(targetType, targetName, mode, action, 0.0, string.Empty) {
    }
    
    public PropertyInterceptorAction(Type targetType, String targetName, PropertyInterceptorMode mode, Action<TArgs> action, 
      double order, string key) 
    {
      TargetType = targetType;
      TargetName = targetName;
      Action = action;
      Mode = mode;
      Order = order;
      // Without an explicit key, the Guid suffix makes each key distinct, for example
      // "Employee.Name.BeforeSet.<guid>". As a result, two unkeyed actions for the same target
      // never collide.
      Key = String.IsNullOrEmpty(key) ? MakeKey() : key;
      Initialize();
    }

    internal PropertyInterceptorAction(Type targetType, Action<TArgs> action, MethodInfo method, PropertyInterceptorAttribute attr) {
      // invoked from 'ConvertLambdaToInterceptorAction'
      TargetType = targetType;
      TargetName = attr.TargetName;
      Action = action;
      Mode = attr.Mode;
      Order = attr.Order;
      // Attribute-built actions default their key to the method name, so overloads or same-named
      // methods on different types share a key.
      Key = String.IsNullOrEmpty(attr.Key) ? method.Name : attr.Key;
      Initialize();
    }

    private String MakeKey() {
      // TargetName may be null here, in which case it contributes an empty segment.
      var key = TargetType.Name + "." + this.TargetName + "." + this.Mode.ToString()+ "." + Guid.NewGuid();
      return key;
    }

    /// <summary>
    /// Initialize must run after TargetType is assigned, because the compatibility check below
    /// reads it.
    /// </summary>
    private void Initialize() {
      ArgsType = typeof(TArgs);
      // For args types not derived from PropertyInterceptorArgs<,>, both types come back as
      // object, and any target type passes the check.
      var instanceAndValueTypes = PropertyInterceptorAction.GetInstanceAndValueTypes(ArgsType);
      InstanceType = instanceAndValueTypes[0];
      
      // The target type and the args Instance type only need to be related in either direction. An
      // unrelated pair is rejected once, when the action is constructed.
      if (! InstanceType.IsAssignableFrom(TargetType) && ! TargetType.IsAssignableFrom(InstanceType)) {
        string s = string.Format("Unable to construct a PropertyInterceptorAction where TargetType = '{0}' and ArgsIntanceType = '{1}'", TargetType, InstanceType);
        throw new Exception(s);
      }

      ValueType = instanceAndValueTypes[1];
    }

    /// <summary>
    /// Convert a <see cref="PropertyInterceptorAction{TArgs}"/> action into an action that takes
    /// a different args class as its argument.
    /// Each action can be converted into an action that has a more derived TArgs class - i.e. TArgs class of the 'new'
    /// action must be derived from the TArgs class of the 'old' action. Converting to an action that
    /// uses a more derived TArgs class is always 'safe', because any method that takes the 'more generic' TArgs
    /// class object as an arg can always take a more derived object.
    /// 
    /// Converting between actions either has no immediate effect, or in one case it causes the creation of a 'wrapper'.
    /// </summary>
    public override PropertyInterceptorAction<TNewArgs> ConvertTo<TNewArgs>() {
      // if already of correct type
      if (typeof(TArgs) == typeof(TNewArgs)) {
        // The cast is an identity when the type arguments match, so this never returns null.
        return this as PropertyInterceptorAction<TNewArgs>;
      }
      Action<TNewArgs> action2;
      // if target is derived one - just return new action with this action.
      if (this.ArgsType.IsAssignableFrom(typeof(TNewArgs))) {
        action2 = newArgs => this.Action.Invoke(newArgs as TArgs);
      } else {
        // else we need to return a new action with a wrapper that is created for each invocation
        // from our args
        var genericTypeDef = typeof(TNewArgs).GetGenericTypeDefinition();
        var genericArgs = typeof(TArgs).GetGenericArguments();
        var newTArgsType = genericTypeDef.MakeGenericType(genericArgs);
        // The constructor lambda is compiled once per conversion. Only the wrapper object itself
        // is allocated per invocation.
        var wrapperFunc = BuildFunc<TNewArgs, TArgs>(newTArgsType);
        action2 = newArgs => {
          var wrapper = wrapperFunc(newArgs);
          this.Action.Invoke(wrapper);
        };
      }
      // The converted action keeps the same Key and Order, so it stays identifiable as the same
      // interceptor. The explicit key also prevents a new Guid key from being generated.
      var action = new PropertyInterceptorAction<TNewArgs>(TargetType, TargetName, Mode, action2, Order, Key);
      return action;
    }
    
    /// <summary>
    /// This requires realNewArgsType to have a constructor taking IPropertyInterceptorArgs. The
    /// cast to TNewArgs fails at invocation if that type does not derive from TNewArgs.
    /// </summary>
    public Func<TOldArgs, TNewArgs> BuildFunc<TOldArgs, TNewArgs>(Type realNewArgsType) {  
      var p1 = Expression.Parameter(typeof(TOldArgs), "p0");
      var ctor = realNewArgsType.GetConstructor(new[] { typeof(IPropertyInterceptorArgs) });

      var ctorExpr = Expression.New(ctor, new Expression[] { p1 });
      var convertExpr = Expression.Convert(ctorExpr, typeof(TNewArgs));

      var lambda = Expression.Lambda(convertExpr, new[] { p1 });
      var f = lambda.Compile();
      var func = (Func<TOldArgs, TNewArgs>)f;
      return func;
    }
   
    public Action<TArgs> Action { get; protected set; }
  }


  /// <summary>
  /// An args object either owns its state or, when built from another args, forwards every member
  /// to that base. Wrappers therefore share Cancel, Tag, Value and ExceptionAction with the
  /// original, so changes made by a wrapped handler are seen by the caller.
  /// </summary>
  public class PropertyInterceptorArgs<TInstance, TValue> : IPropertyInterceptorArgs<TInstance, TValue>, IPropertyInterceptorArgs {

    /// <summary>
    /// Applicable to all 'Before' (Get/Set) interceptor args - can be used to cancel the 
    /// the underlying 'after' operation. (i.e. the actual Get or Set operation).
    /// </summary>
    public bool Cancel {
      // Delegating to the base args means a Cancel set inside a wrapper cancels the real
      // operation.
      get {
        if (_baseArgs == null) {
          return _cancel;
        } else {
          return _baseArgs.Cancel;
        }
      }
      set {
        if (_baseArgs == null) {
          _cancel = value;
        } else {
          _baseArgs.Cancel = value;
        }
      }
    }

    public Action<Exception> ExceptionAction {
      get {
        if (_baseArgs == null) {
          return _exceptionAction;
        } else {
          return _baseArgs.ExceptionAction;
        }
      }
      set {
        if (_baseArgs == null) {
          _exceptionAction = value;
        } else {
          _baseArgs.ExceptionAction = value;
        }
      }
    }

    /// <summary>
    /// Applicable to both 'Before' and 'After' (Get/Set) interceptor args - this can be used
    /// to set a value that will be passed to the corresponding 'after' interceptor
    /// action delegate.
    /// </summary>
    public object Tag {
      get {
        if (_baseArgs == null) {
          return _tag;
        }
        else {
          return _baseArgs.Tag;
        }
      }
      set {
        if(_baseArgs == null) {
          _tag = value;
        } else {
          _baseArgs.Tag = value;
        }
      }
    }

    public object Context {
      get {
        if (_baseArgs == null) {
          return _context;
        }
        else {
          return _baseArgs.Context;
        }
      }
      // The setter is only used by the owning constructor and writes the local field, which a
      // wrapper never reads.
      private set {
        _context = value;
      }
    }
    /// <summary>
    /// Applicable to both 'Before' and 'After' (Get/Set) interceptor args - the value to which the underlying property or
    /// field has been set or is to be set.
    /// </summary>
    public TValue Value {
      get {
        if (_baseArgs == null) {
          return _value;
        }
        else {
          // The base stores Value as object. The cast fails if the base holds an incompatible
          // value, and it fails on null when TValue is a non-nullable value type.
          return (TValue)_baseArgs.Value;
        }
      }
      set {
        if (_baseArgs == null) {
          _value = value;
        }
        else {
          _baseArgs.Value = value;
        }
      }
    }

    /// <summary>
    /// (Read Only) Applicable to both 'Before' /'After"  and (Get/Set) interceptor args - the instance whose property is being accessed.
    /// </summary>
    public TInstance Instance {
      get {
        if (_baseArgs == null) {
          return _instance;
        } else {
          // The same cast rule as Value applies: the base's instance must be a TInstance.
          return (TInstance)_baseArgs.Instance;
        }
      }
      private set {
        _instance = value;
      }
    }

    private IPropertyInterceptorArgs BaseArgs {
      get {
        // This resolves to the innermost owner of the state, or to itself when not wrapping.
        return _baseArgs ?? this;

      }
    }

    /// <summary>
    /// This constructor is for an owning args object: Cancel starts false, and Tag, Value and
    /// ExceptionAction start at their defaults.
    /// </summary>
    public PropertyInterceptorArgs(TInstance instance, object context) {
      this.Instance = instance;
      this.Context = context;
    }

    /// <summary>
    /// Wrapping args ignore their own fields. Instance and Context come only from args.
    /// </summary>
    public PropertyInterceptorArgs(IPropertyInterceptorArgs args) {
      _baseArgs = args;
    }

    object IPropertyInterceptorArgs.Instance {
      get { return this.Instance; }
    }

    object IPropertyInterceptorArgs.Value {
      get { return this.Value; }
      // Writing a null through the untyped interface fails the unboxing cast when TValue is a
      // non-nullable value type.
      set { this.Value = (TValue)value; }
    }

    /// <summary>
    /// This is null for owning args, and the wrapped args otherwise.
    /// </summary>
    protected IPropertyInterceptorArgs OriginalInterceptorArgs {
      get { return _baseArgs; }
    }

    private IPropertyInterceptorArgs _baseArgs;
    private TInstance _instance;
    private TValue _value;
    private bool _cancel;
    private Action<Exception> _exceptionAction;
    private Object _tag;
    private object _context;

  }

  /// <summary>
  /// The base class for all property interceptor attributes.
  /// </summary>
  /// <remarks>
  /// Intended to declare a method suitable for interception of get's and set's on a property within an instance of type <c>Instance</c>. 
  /// The '<c>Instance</c>' is a value that can be passed in via 'InterceptorArgs.Instance'.  If a method is decorated with this attribute 
  /// but does not contain a suitable signature it will fail at runtime. A suitable signature is any method that takes an Instance of type <c>Instance</c>  
  /// and returns either void, or an Instance of type <c>Value</c>. The '<c>Value</c>' is a value that can be passed into the interceptor method via 'InterceptorArgs.Value'. 
  /// </remarks>
  public abstract class PropertyInterceptorAttribute : System.Attribute {
    protected PropertyInterceptorAttribute(PropertyInterceptorMode mode) {
      Mode = mode;
    }
    protected PropertyInterceptorAttribute(String targetName, PropertyInterceptorMode mode) {
      TargetName = targetName;
      Mode = mode;
    }

    public Type TargetType { get; set; }
    public String TargetName { get; private set; }
    public String Key { get; set; }
    public Double Order { get; set; }
    public PropertyInterceptorMode Mode { get; protected set; }
  }

  /// <summary>
  /// Intended to declare a static method suitable for interception of 'get's on a 'property'. A suitable static method signature is any method 
  /// that takes a single argument, where the type of the single argument is compatible with the type of the property, and returns either void or 
  /// a return value whose type is also compatible with the type of the property. In addition, the methods 'declaring type' must be compatible with 
  /// the type of the Instance of this property, at runtime.<br/>
  /// A method signature is compatible with a property if each arg type can be assigned by an instance of the property type; ie. assigning a property
  /// to the method return or parameter type, works.
  /// </summary>
  /// <example>
  /// This method would receive an interception update for a string property called 'PostalCode' in a class called Address. In addition, this method
  /// would be applicable to the Addresses 'State' and 'Country' properties - as their type is also 'string'.
  /// <code>
  /// [BeforeGet()]
  /// public static object SomeStringProperty_BeforeGet(object sender) {...}
  /// </code>
  /// This method would receive an interception update for a datetime property called 'EmploymentDate' whose value is being required for an instance of
  /// the Employee class.
  /// <code>
  /// [BeforeGet()]
  /// public static void EmploymentDate_BeforeGet(DateTime employmentDate) {...}
  /// </code>
  /// </example>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class BeforeGetAttribute : PropertyInterceptorAttribute {
    /// <summary>
    /// A null target name is passed through.
    /// </summary>
    public BeforeGetAttribute() : this(null) { }

    public BeforeGetAttribute(String targetName)
      : base(targetName, PropertyInterceptorMode.BeforeGet) {
    }
  }

  /// <summary>
  /// Intended to declare a static method suitable for interception of 'get's on a 'property'. A suitable static method signature is any method 
  /// that takes a single argument, where the type of the single argument is compatible with the type of the property, and returns either void or 
  /// a return value whose type is also compatible with the type of the property. In addition, the methods 'declaring type' must be compatible with 
  /// the type of the Instance of this property, at runtime.<br/>
  /// A method signature is compatible with a property if each arg type can be assigned by an instance of the property type; ie. assigning a property
  /// to the method return or parameter type, works.
  /// </summary>
  /// <example>
  /// This method would receive an interception update for a string property called 'PostalCode' in a class called Address. In addition, this method
  /// would be applicable to the Addresses 'State' and 'Country' properties - as their type is also 'string'.
  /// <code>
  /// [AfterGet()]
  /// public static object SomeStringProperty_AfterGet(object sender) {...}
  /// </code>
  /// This method would receive an interception update for a datetime property called 'EmploymentDate' whose value is being required for an instance of
  /// the Employee class.
  /// <code>
  /// [AfterGet()]
  /// public static void EmploymentDate_AfterGet(DateTime employmentDate) {...}
  /// </code>
  /// </example>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class AfterGetAttribute : PropertyInterceptorAttribute {
    /// <summary>
    /// A null target name is passed through.
    /// </summary>
    public AfterGetAttribute() : this(null) { }

    public AfterGetAttribute(String targetName)
      : base(targetName, PropertyInterceptorMode.AfterGet) {
    }
  }

  /// <summary>
  /// Intended to declare a static method suitable for interception of 'set's on a 'property' whose type is obtained from the 'InterceptorArgs.Value' property. 
  /// A suitable static method signature is any method that takes a single argument, where the type of the single argument is compatible with the type of the 
  /// property, and returns either void or a return value whose type is also compatible with the type of the property. In addition, the methods 'declaring type' 
  /// must be either identical to, or a subtype of the type of the Instance of this property, at runtime. <br/> A method signature is compatible with a property if 
  /// each arg type can be assigned by an instance of the property type; ie. assigning a property to the method return or parameter type, works.
  /// </summary>
  /// <example>
  /// This method would receive an interception update for a string property called 'PostalCode' in a class called Address. In addition, this method 
  /// would be applicable to the Addresses 'State' and 'Country' properties - as their type is also 'string'.
  /// <code>
  /// [BeforeSet()]
  /// public static object SomeStringProperty_BeforeSet(object sender) {...}
  /// </code>
  /// This method would receive an interception update for a datetime property called 'EmploymentDate' whose value is being set for an instance of the 
  /// Employee class. In addition this method could optionally provide a return value which will then be written back into the properties backing store.
  /// <code>
  /// [BeforeSet()]
  /// public static DateTime? EmploymentDate_BeforeSet(DateTime employmentDate) {...}
  /// </code>
  /// </example>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class BeforeSetAttribute : PropertyInterceptorAttribute {
    /// <summary>
    /// A null target name is passed through.
    /// </summary>
    public BeforeSetAttribute() : this(null) { }
    public BeforeSetAttribute(String targetName) : base (targetName, PropertyInterceptorMode.BeforeSet ) { 
    }
  }

  /// <summary>
  /// Intended to declare a static method suitable for interception of 'set's on a 'property' whose type is obtained from the 'InterceptorArgs.Value' property. 
  /// A suitable static method signature is any method that takes a single argument, where the type of the single argument is compatible with the type of the 
  /// property, and returns either void or a return value whose type is also compatible with the type of the property. In addition, the methods 'declaring type' 
  /// must be either identical to, or a subtype of the type of the Instance of this property, at runtime. <br/> A method signature is compatible with a property if 
  /// each arg type can be assigned by an instance of the property type; ie. assigning a property to the method return or parameter type, works.
  /// </summary>
  /// <example>
  /// This method would receive an interception update for a string property called 'PostalCode' in a class called Address. In addition, this method 
  /// would be applicable to the Addresses 'State' and 'Country' properties - as their type is also 'string'.
  /// <code>
  /// [AfterSet()]
  /// public static object SomeStringProperty_AfterSet(object sender) {...}
  /// </code>
  /// This method would receive an interception update for a datetime property called 'EmploymentDate' whose value is being set for an instance of the 
  /// Employee class. In addition this method could optionally provide a return value which will then be written back into the properties backing store.
  /// <code>
  /// [AfterSet()]
  /// public static DateTime? EmploymentDate_AfterSet(DateTime employmentDate) {...}
  /// </code>
  /// </example>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class AfterSetAttribute : PropertyInterceptorAttribute {
    /// <summary>
    /// A null target name is passed through.
    /// </summary>
    public AfterSetAttribute() : this(null) { }
    public AfterSetAttribute(String targetName) : base(targetName, PropertyInterceptorMode.AfterSet) {
    }
  }



}

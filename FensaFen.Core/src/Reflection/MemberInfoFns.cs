namespace FensaFen.Core {
  using System;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;

  /// <summary>
  /// Static methods for working with <see cref="System.Reflection.MemberInfo"/>.
  /// </summary>
  /// <remarks>
  /// A variety of inventive member building techniques - built originally for use in conjunction
  /// with <see cref="ReflectionCloner" />, but very handy from a general purpose perspective. 
  /// </remarks>
  public static class MemberInfoFns {
    /// <summary>
    /// Returns true both for a null property and for one with no setter of any visibility, since
    /// GetSetMethod(true) also finds private setters.
    /// </summary>
    internal static Boolean IsPropertyReadOnly(PropertyInfo pi) {
      if (pi == null) return true;
      var setMethod = pi.GetSetMethod(true);
      return setMethod == null;
    }

    /// <summary>
    /// Creates a method to create a new instance of a specific type.
    /// </summary>
    /// <param name="t">The type to be created.</param>
    /// <returns>A method that creates a new instance of the given type. The method
    /// can be invoked with the instance method Invoke which will return a new instance
    /// of the type.</returns>
    /// <remarks>
    /// NOTE: The underlying generic delegate does not know what type it produces, so 
    /// the return type of the Invoke will always be 'System.Object'.
    /// </remarks>
    /// <example>
    /// <code>
    /// var ctor = MemberInfoFns.BuildCreateInstance(typeof(Customer));
    /// var cust = ctor.Invoke(); // returns a new instance of type Customer.
    /// </code>
    /// </example>
    public static Func<Object> BuildCreateInstance(Type t) {
      // Expression.New(Type) needs a public parameterless constructor, or a value type; otherwise
      // this throws when the expression is built, not when the delegate runs.
      var body = Expression.New(t);
      // The convert boxes value types, so a struct comes back as a boxed Object.
      var newObjectExpr = Expression.Convert(body, typeof(Object));
      var lambdaExpr = Expression.Lambda(newObjectExpr, null);

      var func = (Func<Object>)lambdaExpr.Compile();
      return func;
    }

    /// <summary>
    /// Return a method that when invoke creates instance of a specific type given a single parameter.
    /// </summary>
    /// <typeparam name="TIn">The type of the parameter to be given as an argument during construction.</typeparam>
    /// <typeparam name="TOut">The type to be created.</typeparam>
    /// <returns>A method that creates a new instance of the given type. The method
    /// can be invoked with the instance method Invoke which will return a new instance
    /// of the type. The method must still be cast into the correct signature however.
    /// </returns>
    /// <example>
    /// <code>
    /// class Demo {
    ///   public Demo(int num) { ... }
    /// }
    /// var ctor = MemberInfoFns.BuildCreateInstance&lt;int, Demo&gt;();
    /// var demo = ctor.Invoke(0); // returns a new instance of type Demo.
    /// </code>
    /// </example>
    public static Func<TIn, TOut> BuildCreateInstance<TIn, TOut>() {
      var p0 = Expression.Parameter(typeof(TIn), "p0");
      // GetConstructor with a type array finds only public constructors, and returns null when no
      // public one takes exactly TIn; Expression.New then throws on the null.
      var ctor = typeof(TOut).GetConstructor(new Type[] { typeof(TIn) });
      var newExpr = Expression.New(ctor, new Expression[] { p0 });
      var lambdaExpr = Expression.Lambda(newExpr, new ParameterExpression[] { p0 });

      var func = (Func<TIn, TOut>)lambdaExpr.Compile();
      return func;
    }

    public static Func<Object, TOut> BuildCreateInstance<TOut>(Type inputArgType) {
      var p0 = Expression.Parameter(typeof(Object), "p0");
      // The Object argument is cast to inputArgType inside the delegate, so a wrong runtime type
      // throws InvalidCastException on each call, not at build time.
      Expression converted = Expression.Convert(p0, inputArgType);
      var ctor = typeof(TOut).GetConstructor(new Type[] { inputArgType });
      var newExpr = Expression.New(ctor, new Expression[] { converted });
      var lambdaExpr = Expression.Lambda(newExpr, new ParameterExpression[] { p0 });

      var func = (Func<Object, TOut>)lambdaExpr.Compile();
      return func;
    }


    /// <summary>
    /// Arguments are read from the array by position, so the array must hold at least as many items
    /// as the method has parameters, each convertible to its parameter type, or the call throws.
    /// </summary>
    internal static Func<Object, Object[], Object> BuildMethodCall(MethodInfo method) {
      if (method.IsStatic) {
        throw new ArgumentException("method only works with instance methods");
      }

      // lambda (object p0, object p1) => ((method.DeclaringType)o[0]).method.
      // p0 refers to the instance that is called.
      var p0 = Expression.Parameter(typeof(Object), "p0");
      // The instance is cast to the declaring type, so it may be any subtype; virtual methods
      // still dispatch to the override.
      Expression callExpr = Expression.Convert(p0, method.DeclaringType);


      // p1 is an argument array providing for all the arguments.
      var argExpr = Expression.Parameter(typeof(Object[]), "p1");

      // loop through arguments for the method call adding them to the 
      // method call argument list.
      var callArgsExpr = method.GetParameters()
                         .Select((pi, i) => Expression.Convert(
                           Expression.ArrayIndex(argExpr, Expression.Constant(i)),
                           pi.ParameterType));

      // add array accessors for each value.
      callExpr = Expression.Call(callExpr, method, callArgsExpr.ToArray());
      // The result is boxed to Object; a void method fails here, because a void expression cannot
      // be converted, so void methods need BuildVoidMethodCall.
      callExpr = Expression.Convert(callExpr, typeof(Object));

      var lambdaExpr = Expression.Lambda(callExpr, p0, argExpr);

      var func = (Func<Object, Object[], Object>)lambdaExpr.Compile();
      return func;
    }

    /// <summary>
    /// Same shape as BuildMethodCall, but without the Object conversion, so it accepts void
    /// methods; a non-void result is discarded.
    /// </summary>
    internal static Action<Object, Object[]> BuildVoidMethodCall(MethodInfo method) {
      if (method.IsStatic) {
        throw new ArgumentException("method only works with instance methods");
      }

      // lambda (object p0, object p1) => ((method.DeclaringType)o[0]).method.
      // p0 refers to the instance that is called.
      var p0 = Expression.Parameter(typeof(Object), "p0");
      Expression callExpr = Expression.Convert(p0, method.DeclaringType);


      // p1 is an argument array providing for all the arguments.
      var argExpr = Expression.Parameter(typeof(Object[]), "p1");

      // loop through arguments for the method call adding them to the 
      // method call argument list.
      var callArgsExpr = method.GetParameters()
                         .Select((pi, i) => Expression.Convert(Expression.ArrayIndex(argExpr, Expression.Constant(i)), pi.ParameterType));

      // add array accessors for each value.
      callExpr = Expression.Call(callExpr, method, callArgsExpr.ToArray());

      // The lambda is typed as Action<Object, Object[]>, so a non-void result is discarded.
      var lambdaExpr = Expression.Lambda<Action<Object, Object[]>>(callExpr, p0, argExpr);

      var func = (Action<Object, Object[]>)lambdaExpr.Compile();
      return func;
    }

    /// <summary>
    /// Only static methods are accepted; an instance method would need the object that
    /// BuildMethodCall takes as its first argument.
    /// </summary>
    internal static Func<Object[], Object> BuildStaticMethodCall(MethodInfo method) {
      if (!method.IsStatic) {
        throw new ArgumentException("method only works with static methods");
      }

      // p1 is an argument array providing for all the arguments.
      var argExpr = Expression.Parameter(typeof(Object[]), "p1");

      // loop through arguments for the method call adding them to the 
      // method call argument list.
      var callArgsExpr = method.GetParameters()
                         .Select((pi, i) => Expression.Convert(Expression.ArrayIndex(argExpr, Expression.Constant(i)), pi.ParameterType));

      // add array accessors for each value.
      Expression callExpr = Expression.Call(method, callArgsExpr.ToArray());
      // As in BuildMethodCall, a void static method cannot be converted and needs
      // BuildStaticVoidMethodCall.
      callExpr = Expression.Convert(callExpr, typeof(Object));

      var lambdaExpr = Expression.Lambda(callExpr, argExpr);

      var func = (Func<Object[], Object>)lambdaExpr.Compile();
      return func;
    }

    internal static Action<Object[]> BuildStaticVoidMethodCall(MethodInfo method) {
      if (!method.IsStatic) {
        throw new ArgumentException("method only works with static methods");
      }

      // p1 is an argument array providing for all the arguments.
      var argExpr = Expression.Parameter(typeof(Object[]), "p1");

      // loop through arguments for the method call adding them to the 
      // method call argument list.
      var callArgsExpr = method.GetParameters()
                         .Select((pi, i) => Expression.Convert(Expression.ArrayIndex(argExpr, Expression.Constant(i)), pi.ParameterType));

      // add array accessors for each value.
      Expression callExpr = Expression.Call(method, callArgsExpr.ToArray());

      var lambdaExpr = Expression.Lambda<Action<Object[]>>(callExpr, argExpr);

      var func = (Action<Object[]>)lambdaExpr.Compile();
      return func;
    }

    /// <summary>
    /// The delegate checks or unboxes to toType and reboxes, so a wrong runtime type throws
    /// InvalidCastException when the delegate is invoked.
    /// </summary>
    internal static Func<Object, Object> BuildStaticCast(Type toType) {
      // (object p0) => (toType)p0
      var p0 = Expression.Parameter(typeof(Object), "p0");
      Expression callExpr = Expression.Convert(Expression.Convert(p0, toType), typeof(Object));
      var lambdaExpr = Expression.Lambda(callExpr, new ParameterExpression[] { p0 });
      var func = (Func<Object, Object>)lambdaExpr.Compile();
      return func;
    }


    /// <summary>
    /// Provides a fast way to retrieve the property value for a given type and property.
    /// </summary>
    /// <param name="property">The property member to return the value for.</param>
    /// <returns>A untyped delegate that returns the value for the property when invoked. 
    /// NOTE: the delegate must be cast to the correct signature.</returns>
    /// <example>
    /// <code>
    /// var getter = _typeInfo.BuildPropertyGet(typeof(T).GetProperty(propName));
    /// var getValue = getter(itemA) == getter(itemB);
    /// </code>
    /// </example>
    internal static Func<Object, Object> BuildPropertyGet(PropertyInfo property) {
      // GetGetMethod(true) returns null for a write-only property, so the IsStatic check throws
      // NullReferenceException for one.
      if (property.GetGetMethod(true).IsStatic) {
        throw new ArgumentException("method only works with instance properties");
      }

      var p0 = Expression.Parameter(typeof(Object), "p0");
      Expression execExpr = Expression.Convert(p0, property.DeclaringType);
      execExpr = Expression.Property(execExpr, property);
      // Boxing to Object lets one delegate type serve every property type.
      execExpr = Expression.Convert(execExpr, typeof(Object));
      var lambdaExpr = Expression.Lambda(execExpr, new ParameterExpression[] { p0 });

      // execute the lamba expression and return the delegate
      var func = (Func<Object, Object>)lambdaExpr.Compile();
      return func;
    }

    /// <summary>
    /// A property without a setter gets a shared no-op delegate, so callers may set any property
    /// and a read-only one is ignored.
    /// </summary>
    internal static Action<Object, Object> BuildPropertySet(PropertyInfo property) {
      var method = property.GetSetMethod(true);
      if (method == null) return NullAction;
      if (method.IsStatic) {
        throw new ArgumentException("method only works with instance properties");
      }

      var p0 = Expression.Parameter(typeof(Object), "p0");
      var p1 = Expression.Parameter(typeof(Object), "p1");
      Expression instExpr = Expression.Convert(p0, property.DeclaringType);
      // The value is unboxed or cast to the property type; null for a non-nullable value type
      // throws on invocation.
      Expression valueExpr = Expression.Convert(p1, property.PropertyType);
      Expression execExpr = Expression.Call(instExpr, method, valueExpr);
      var lambdaExpr = Expression.Lambda(execExpr, new ParameterExpression[] { p0, p1 });
      var func = (Action<Object, Object>)lambdaExpr.Compile();
      return func;
    }


    /// <summary>
    /// Provides a fast way to retrieve the property value for a given type and property.
    /// </summary>
    /// <typeparam name="T">The return type of the property getter method.</typeparam>
    /// <param name="property">The property member to return the value for.</param>
    /// <returns>A strongly typed method that returns the value of the property when invoked.</returns>
    /// <remarks>
    /// The method returned is strongly-typed and will cause a compile error when cast to the wrong signature.
    /// </remarks>
    /// <example>
    /// <code>
    /// var getter = _typeInfo.BuildPropertyGet&lt;String&gt;(typeof(T).GetProperty(propName));
    /// var value = getter(item);
    /// </code>
    /// </example>
    public static Func<Object, T> BuildPropertyGet<T>(PropertyInfo property) {
      if (property.GetGetMethod(true).IsStatic) {
        throw new ArgumentException("method only works with instance properties");
      }

      // The check uses IsCompatibleWith from the property type to T.
      if (!property.PropertyType.IsCompatibleWith(typeof(T))) {
        throw new ArgumentException("property type is not compatible with generic type " + typeof(T).ToString());
      }

      // lambda (p0) => ((type))(((property.DeclaringType)p0).property;
      var p0 = Expression.Parameter(typeof(Object), "p0");
      Expression execExpr = Expression.Convert(p0, property.DeclaringType);
      execExpr = Expression.Property(execExpr, property);
      // Converted to T (boxing or widening to a nullable where needed), so the lambda matches the
      // delegate type below.
      execExpr = Expression.Convert(execExpr, typeof(T));
      var lambdaExpr = Expression.Lambda(execExpr, new ParameterExpression[] { p0 });

      var func = (Func<Object, T>)lambdaExpr.Compile();
      return func;
    }

    /// <summary>
    /// Builds a method that when invoke with an instance and argument value, returns the
    /// result of the method invocation.  Only works with methods that have the following
    /// signature: "R func(A)"
    /// </summary>
    /// <typeparam name="A1">The type of the first argument to the method.</typeparam>
    /// <typeparam name="R">The return type of the method call.</typeparam>
    /// <param name="method">The method to extract the value from.</param>
    /// <returns>The delegate to the method expecting the instance and argument value.</returns>
    public static Func<Object, A1, R> BuildGenericMethodCallFunc<A1, R>(MethodInfo method) {
      // Only the first parameter is used; a method with no parameters throws
      // IndexOutOfRangeException here, and one with more than one fails when the call is built.
      var methodArgs = method.GetParameters();

      // lambda (p0, p1) => ((declaringType)p0).method(((a1))p1);
      var p0 = Expression.Parameter(typeof(Object), "p0");
      var p1 = Expression.Parameter(typeof(A1), "p1");
      Expression instExpr = Expression.Convert(p0, method.DeclaringType);
      Expression valueExpr = Expression.Convert(p1, methodArgs[0].ParameterType);
      Expression execExpr = Expression.Call(instExpr, method, new Expression[] { valueExpr });
      // The result is converted to R, so a method returning a subtype or a boxable value still
      // fits the delegate.
      execExpr = Expression.Convert(execExpr, typeof(R));
      var lambdaExpr = Expression.Lambda(execExpr, new ParameterExpression[] { p0, p1 });

      var func = (Func<Object, A1, R>)lambdaExpr.Compile();
      return func;
    }

    /// <summary>
    /// Convenience method which will create an instance of a type quickly.
    /// </summary>
    /// <param name="t">The type to be created.</param>
    /// <returns>A newly created instance of the type.</returns>
    /// <remarks>
    /// If one is wanting to repeatedly create instances of the type, the best
    /// performance can be gotten by storing the delegate created by <see cref="BuildCreateInstance"/>.
    /// </remarks>
    public static Object FastCreateInstance(Type t) {
      // The compiled delegate is cached per type, so only the first call for a type pays the
      // compile cost.
      var func = BuildCreateInstanceMemoized(t);
      return func();
    }

    /// <summary>
    /// Convenience method which will quickly return the property value from an instance.
    /// </summary>
    /// <param name="instance">The instance to extract the property value from.</param>
    /// <param name="property">The property to extract the value from.</param>
    /// <returns>The value of the property when called on the instance.</returns>
    /// <remarks>
    /// If the properties need to be accessed many many times, it is much better performance
    /// wise to store the delegate returned by <see cref="BuildPropertyGet(PropertyInfo)"/>
    /// and pass instances to it directly.
    /// </remarks>
    public static Object FastPropertyGet(Object instance, PropertyInfo property) {
      var func = BuildPropertyGetMemoized(property);
      return func(instance);
    }

    /// <summary>
    /// Convenience method which will quickly return the property value from an instance.
    /// </summary>
    /// <param name="instance">The instance to extract the property value from.</param>
    /// <param name="propertyName">The name of the property to extract the value from.</param>
    /// <returns>The value of the property when called on the instance.</returns>
    public static Object FastPropertyGet(Object instance, String propertyName) {
      // FindPropertyCached may return null; BuildPropertyGet then throws when the memoized builder
      // is called with it.
      var pi = instance.GetType().FindPropertyCached(propertyName, true, false);
      var func = BuildPropertyGetMemoized(pi);
      return func(instance);
    }

    /// <summary>
    /// Convenience method which will quickly invoked the given method on a particular instance,
    /// and return the results if applicable.
    /// </summary>
    /// <param name="instance">The instance to invoke the method on.</param>
    /// <param name="method">The method to invoke.</param>
    /// <param name="args">The method arguments if any.</param>
    /// <returns>The value returned from the method if any.</returns>
    public static Object FastMethodInvoke(Object instance, MethodInfo method, params Object[] args) {
      var func = BuildMethodCallMemoized(method);
      return func(instance, args);
    }

    /// <summary>
    /// Convenience method which will quickly invoked the given method on a particular instance,
    /// and return the results if applicable.  The result from the method invocation is ignored.
    /// </summary>
    /// <param name="instance">The instance to invoke the method on.</param>
    /// <param name="method">The method to invoke.</param>
    /// <param name="args">The method arguments if any.</param>
    public static void FastVoidMethodInvoke(Object instance, MethodInfo method, params Object[] args) {
      var func = BuildVoidMethodCallMemoized(method);
      func(instance, args);
    }

    /// <summary>
    /// Convenience method which will quickly invoked the given method on a particular instance,
    /// and return the results if applicable.
    /// </summary>
    /// <param name="method">The method to invoke.</param>
    /// <param name="args">The method arguments if any.</param>
    /// <returns>The value returned from the method if any.</returns>
    public static Object FastStaticMethodInvoke(MethodInfo method, params Object[] args) {
      var func = BuildStaticMethodCallMemoized(method);
      return func(args);
    }


    /// <summary>
    /// Each memoized builder compiles at most once per member for a given key and then reuses the
    /// delegate.
    /// </summary>
    internal static readonly Func<MethodInfo, Func<Object, Object[], Object>> BuildMethodCallMemoized = MemoFns.Memoize<MethodInfo, Func<Object, Object[], Object>>(mi => BuildMethodCall(mi));

    internal static readonly Func<MethodInfo, Action<Object, Object[]>> BuildVoidMethodCallMemoized = MemoFns.Memoize<MethodInfo, Action<Object, Object[]>>(mi => BuildVoidMethodCall(mi));

    internal static readonly Func<MethodInfo, Func<Object[], Object>> BuildStaticMethodCallMemoized = MemoFns.Memoize<MethodInfo, Func<Object[], Object>>(mi => BuildStaticMethodCall(mi));

    /// <summary>
    /// A memoized factory method for creating delegates that represent the getting of a property value involving a particular instance.
    /// </summary>
    public static readonly Func<PropertyInfo, Func<Object, Object>> BuildPropertyGetMemoized = MemoFns.Memoize<PropertyInfo, Func<Object, Object>>(pi => BuildPropertyGet(pi));

    internal static readonly Func<PropertyInfo, Action<Object, Object>> BuildPropertySetMemoized = MemoFns.Memoize<PropertyInfo, Action<Object, Object>>(pi => BuildPropertySet(pi));

    internal static readonly Func<Type, Func<Object>> BuildCreateInstanceMemoized = MemoFns.Memoize<Type, Func<Object>>(t => BuildCreateInstance(t));

    /// <summary>
    /// Shared no-op setter returned for properties with no set method.
    /// </summary>
    private static Action<Object, Object> NullAction = (o, v) => { };


  }

  /// <summary>
  /// Wraps a property with memoized getter and setter delegates, so instances for the same property
  /// share compiled code.
  /// </summary>
  class FastPropertyInfo {

    public FastPropertyInfo(PropertyInfo property) {
      Property = property;
      _getter = MemberInfoFns.BuildPropertyGetMemoized(property);
      // Never null; a read-only property gets the no-op setter, so SetValue on it does nothing.
      _setter = MemberInfoFns.BuildPropertySetMemoized(property);
    }

    public PropertyInfo Property {
      get;
      private set;
    }

    public Type PropertyType {
      get {
        return Property.PropertyType;
      }
    }

    public Object GetValue(Object item) {
      return _getter(item);
    }

    public void SetValue(Object item, Object value) {
      _setter(item, value);
    }

    Func<Object, Object> _getter;
    Action<Object, Object> _setter;
  }
}

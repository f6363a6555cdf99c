using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Linq.Expressions;

namespace FensaFen.Core {
  /// <summary>
  /// Low level services used to dynamically interact with 'System.Reflection' objects.
  /// </summary>
  public static class MemberInfoFns {

    /// <summary>
    /// The empty body still forces the static delegate caches above to be created before first use
    /// from outside this assembly.
    /// </summary>
    public static void Init() {
      // needed to assure that this class has completed initializing when accessed from FensaFen.Core.SL.
    }
    #region Dynamic code generation and invocation

    /// <summary>
    /// Each builder is memoized by its MethodInfo, PropertyInfo or Type, so the expression is
    /// compiled once per member and later calls reuse the cached delegate.
    /// </summary>
    internal static readonly Func<MethodInfo, Func<Object, Object[], Object>> BuildMethodCallMemoized = MemoFns.Memoize<MethodInfo, Func<Object, Object[], Object>>(mi => BuildMethodCall(mi));

    internal static readonly Func<MethodInfo, Action<Object, Object[]>> BuildVoidMethodCallMemoized = MemoFns.Memoize<MethodInfo, Action<Object, Object[]>>(mi => BuildVoidMethodCall(mi));

    internal static readonly Func<MethodInfo, Func<Object[], Object>> BuildStaticMethodCallMemoized = MemoFns.Memoize<MethodInfo, Func<Object[], Object>>(mi => BuildStaticMethodCall(mi));

    public static readonly Func<PropertyInfo, Func<Object, Object>> BuildPropertyGetMemoized = MemoFns.Memoize<PropertyInfo, Func<Object, Object>>(pi => BuildPropertyGet(pi));

    internal static readonly Func<PropertyInfo, Action<Object, Object>> BuildPropertySetMemoized = MemoFns.Memoize<PropertyInfo, Action<Object, Object>>(pi => BuildPropertySet(pi));

    internal static readonly Func<Type, Func<Object>> BuildCreateInstanceMemoized = MemoFns.Memoize<Type, Func<Object>>(t => BuildCreateInstance(t));

    /// <summary>
    /// Creates a new function instance for a specific type that takes no parameters and returns an instance of that type.  
    /// For example - calling BuildCreateInstance(typeof(Customer) returns a function that when called will produce instances 
    /// of classes of Type Customer.
    /// </summary>
    static public Func<Object> BuildCreateInstance(Type t) {
      // Expression.New needs a parameterless constructor; value types are boxed by the conversion
      // that follows.
      var expr1 = Expression.New(t);
      var expr2 = Expression.Convert(expr1, typeof(Object));
      var lambdaExpr = Expression.Lambda(expr2);
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object>)compiledFn;
    }

    /// <summary>
    /// Creates a new function instance for a specific type that takes a single parameter and returns an instance of that type.  
    /// For example - calling <BuildCreateInstance<int, Customer>() will product a function that must contain or inherit from an int 
    /// as its only parameter and returns a Customer
    /// </summary>
    static public Func<TIn, TOut> BuildCreateInstance<TIn, TOut>() {
      // (TIn p0) => new TOut(p0)
      ParameterExpression p0 = Expression.Parameter(typeof(TIn), "p0");
      // GetConstructor returns null when TOut has no public constructor taking exactly TIn, and
      // Expression.New then throws an ArgumentNullException.
      ConstructorInfo ci = typeof(TOut).GetConstructor(new Type[] { typeof(TIn) });
      NewExpression expr1 = Expression.New(ci, (Expression)p0);  
      LambdaExpression lambdaExpr = Expression.Lambda(expr1, new ParameterExpression[] { p0 });
      var compiledFn = lambdaExpr.Compile();
      return (Func<TIn, TOut>)compiledFn;
    }

    /// <summary>
    /// Creates a new function instance for a specific type that takes a single parameter and returns an instance of that type.  
    /// This version allows the return type to be built by a constructor that accepts a base type, or even interface type, for the input parameter.  
    /// For example - calling BuildCreateInstance<int, Customer>() will product a function that must contain or inherit from an int 
    /// as its only parameter and returns a Customer
    /// </summary>
    static public Func<Object, TOut> BuildCreateInstance<TOut>(Type inputArgType) {
      // var fn = (Func<Object, TOut>) (p1) => new TOut((int)p1);
      var p0 = Expression.Parameter(typeof(Object), "p0");
      // Incoming objects are cast to inputArgType before the constructor is called, so the
      // constructor may declare a base or interface type for its parameter.
      UnaryExpression expr0 = Expression.Convert(p0, inputArgType);
      ConstructorInfo ci = typeof(TOut).GetConstructor(new Type[] { inputArgType });
      NewExpression expr1 = Expression.New(ci, (Expression)expr0);
      var lambdaExpr = Expression.Lambda(expr1, new ParameterExpression[] { p0 });
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object, TOut>)compiledFn;
    }

    internal static Func<Object, Object[], Object> BuildMethodCall(MethodInfo method) {
      if (method.IsStatic) {
        throw new ArgumentException("method only works with instance methods");
      }

      var p0 = Expression.Parameter(typeof(Object), "p0");
      // The target is cast to the declaring type, so passing an instance of an unrelated type
      // throws InvalidCastException when the delegate runs, not when it is built.
      UnaryExpression expr0 = Expression.Convert(p0, method.DeclaringType);

      ParameterExpression argsExpr = System.Linq.Expressions.Expression.Parameter(typeof(Object[]), "p1");

      var parameters = method.GetParameters();
      // Arguments are read by position and unboxed or cast to each declared parameter type, so the
      // caller's array must hold at least as many entries as the method has parameters, in order.
      // A shorter array throws IndexOutOfRangeException when called, and a wrongly typed entry
      // throws InvalidCastException.
      var argsConverted = parameters.Select((pi, i) => Expression.Convert(Expression.ArrayIndex(argsExpr, Expression.Constant(i)), pi.ParameterType));

      MethodCallExpression expr1 = System.Linq.Expressions.Expression.Call(expr0, method, argsConverted.ToArray());
      // Boxes value-type results so every method fits the same Func<Object, Object[], Object>
      // shape. A method returning void cannot be converted and must go through BuildVoidMethodCall
      // instead.
      UnaryExpression expr2 = Expression.Convert(expr1, typeof(Object));

      LambdaExpression lambdaExpr = System.Linq.Expressions.Expression.Lambda(expr2, new ParameterExpression[] { p0, argsExpr });
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object, Object[], Object>)compiledFn;
    }

    internal static Action<Object, Object[]> BuildVoidMethodCall(MethodInfo method) {
      if (method.IsStatic) {
        throw new ArgumentException("method only works with instance methods");
      }

      var p0 = Expression.Parameter(typeof(Object), "p0");
      UnaryExpression expr0 = Expression.Convert(p0, method.DeclaringType);

      ParameterExpression argsExpr = System.Linq.Expressions.Expression.Parameter(typeof(Object[]), "p1");

      var parameters = method.GetParameters();
      var argsConverted = parameters.Select((pi, i) => Expression.Convert(Expression.ArrayIndex(argsExpr, Expression.Constant(i)), pi.ParameterType));

      MethodCallExpression expr1 = System.Linq.Expressions.Expression.Call(expr0, method, argsConverted.ToArray());

      LambdaExpression lambdaExpr = System.Linq.Expressions.Expression.Lambda<Action<Object, Object[]>>(expr1, new ParameterExpression[] { p0, argsExpr });
      var compiledFn = lambdaExpr.Compile();
      return (Action<Object, Object[]>)compiledFn;
    }


    internal static Func<Object[], Object> BuildStaticMethodCall(MethodInfo method) {
      if (!method.IsStatic) {
        throw new ArgumentException("method only works with static methods");
      }

      ParameterExpression argsExpr = System.Linq.Expressions.Expression.Parameter(typeof(Object[]), "p1");

      var parameters = method.GetParameters();
      var argsConverted = parameters.Select((pi, i) => Expression.Convert(Expression.ArrayIndex(argsExpr, Expression.Constant(i)), pi.ParameterType));

      MethodCallExpression expr1 = System.Linq.Expressions.Expression.Call(method, argsConverted.ToArray());
      UnaryExpression expr2 = Expression.Convert(expr1, typeof(Object));

      LambdaExpression lambdaExpr = System.Linq.Expressions.Expression.Lambda(expr2, new[] { argsExpr });
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object[], Object>)compiledFn;
    }

    internal static Func<Object, Object> BuildStaticCast(Type toType) {
      var p0 = Expression.Parameter(typeof(Object), "p0");
      UnaryExpression expr0 = Expression.Convert(p0, toType);

      LambdaExpression lambdaExpr = System.Linq.Expressions.Expression.Lambda(Expression.Convert(expr0, typeof(Object)), new[] { p0 });
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object, Object>)compiledFn;
    }

    // Core op
    internal static Func<Object, Object> BuildPropertyGet(PropertyInfo property) {
      
      // GetGetMethod(true) also returns non-public getters. A write-only property has no getter
      // and this call throws NullReferenceException.
      if (property.GetGetMethod(true).IsStatic) {
        throw new ArgumentException("method only works with instance properties");
      }
      
      var p0 = Expression.Parameter(typeof(Object), "p0");
      UnaryExpression expr0 = Expression.Convert(p0, property.DeclaringType);
      MemberExpression memberExpr = Expression.Property(expr0, property);
      UnaryExpression expr2 = Expression.Convert(memberExpr, typeof(Object));
      LambdaExpression lambdaExpr = Expression.Lambda(expr2, new ParameterExpression[] { p0 });
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object, Object>)compiledFn;
    }

    internal static Action<Object, Object> BuildPropertySet(PropertyInfo property) {
      var setMethod = property.GetSetMethod(true);
      // some anonymous types only have a getter.
      if (setMethod == null) {
        // Read-only properties get a shared delegate that ignores the value, so setting them does
        // nothing and throws nothing.
        return NullAction;
      }

      if (setMethod.IsStatic) {
        throw new ArgumentException("method only works with instance properties");
      }

      var p0 = Expression.Parameter(typeof(Object), "p0");
      var p1 = Expression.Parameter(typeof(Object), "p1");
      UnaryExpression expr0 = Expression.Convert(p0, property.DeclaringType);
      // A null value for a value-type property throws NullReferenceException on unboxing when the
      // setter runs.
      UnaryExpression expr1 = Expression.Convert(p1, property.PropertyType);
      MethodCallExpression expr2 = Expression.Call(expr0, setMethod, expr1);
      LambdaExpression lambdaExpr = Expression.Lambda(expr2, new ParameterExpression[] { p0, p1 });
      var compiledFn = lambdaExpr.Compile();
      return (Action<Object, Object>)compiledFn;
    }

    /// <summary>
    /// Creates a new strongly typed function instance (Func<Object, T>) that when invoked with a specific instance, returns
    /// the value of the specified property.  
    /// For example - calling BuildPropertyGet<string>(empTypeInfo.GetProperty("FirstName", ..) returns a function that when invoked
    /// with a specific Employee, returns that Employee's FirstName value.  
    /// </summary>
    public static Func<Object, T> BuildPropertyGet<T>(PropertyInfo property) {
      // (Object target) => ((Employee)target).FirstName;
      if (property.GetGetMethod(true).IsStatic) {
        throw new ArgumentException("method only works with instance properties");
      }
      // Checked up front because the property value is converted to T below.
      if (!TypeFns.IsCompatibleWith(property.PropertyType, typeof(T))) {
        throw new ArgumentException("property type is not compatible with generic type " + typeof(T).ToString());
      }


      var p0 = Expression.Parameter(typeof(Object), "p0");
      UnaryExpression expr0 = Expression.Convert(p0, property.DeclaringType);
      MemberExpression memberExpr = Expression.Property(expr0, property);
      UnaryExpression expr2 = Expression.Convert(memberExpr, typeof(T));
      LambdaExpression lambdaExpr = Expression.Lambda(expr2, new ParameterExpression[] { p0 });
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object, T>)compiledFn;
    }

    /// <summary>
    /// Creates a new strongly typed function instance (Func<Object, A1, R>) that when invoked with a specified instance 
    /// invokes the specified method and returns the result of that call.  
    /// For example - assuming a class 'Car' with a method int GetMiles(int) - calling BuildMethodCallFunc<int, int>(miMethod) returns
    /// a function that when invoked with a specific instance of Car returns an int and accepts an int,  This returned function
    /// can then be used to call the GetMiles method of the specific Car.  
    /// </summary>
    public static Func<Object, A1, R> BuildGenericMethodCallFunc<A1, R>(MethodInfo method) {
      //  (object target, int p1) => ((Car) target).GetMiles(p1);

      var paramInfos = method.GetParameters();
      var p0 = Expression.Parameter(typeof(Object), "p0");
      var p1 = Expression.Parameter(typeof(A1), "p1");
      UnaryExpression expr0 = Expression.Convert(p0, method.DeclaringType);
      UnaryExpression expr1 = Expression.Convert(p1, paramInfos[0].ParameterType);

      MethodCallExpression expr2 = Expression.Call(expr0, method, expr1);
      UnaryExpression expr3 = Expression.Convert(expr2, typeof(R));

      LambdaExpression lambdaExpr = Expression.Lambda(expr3, new ParameterExpression[] { p0, p1 });
      var compiledFn = lambdaExpr.Compile();
      return (Func<Object, A1, R>)compiledFn;
    }

    #endregion

    /// <summary>
    /// Creates a new instance of a Type.  
    /// This method is slightly more expensive than directly calling the constructor, but
    /// is MUCH faster than the standard Reflection API.   It will work
    /// with Types that define either public or internal constructors.
    /// </summary>
    static public object FastCreateInstance(Type t) {
      var fn = BuildCreateInstanceMemoized(t);
      return fn();
    }

    static public object FastPropertyGet(object instance, PropertyInfo property) {
      var fn = BuildPropertyGetMemoized(property);
      return fn(instance);
    }

    static public object FastPropertyGet(object instance, String propertyName) {
      // The property is looked up on the runtime type of the instance, so a null instance throws
      // before any lookup.
      var pi = TypeFns.FindPropertyCached(instance.GetType(), propertyName, true, false);
      var fn = BuildPropertyGetMemoized(pi);
      return fn(instance);
    }

    static public object FastMethodInvoke(object instance, MethodInfo method, params object[] args) {
      var fn = BuildMethodCallMemoized(method);
      return fn(instance, args);
    }

    static public void FastVoidMethodInvoke(object instance, MethodInfo method, params object[] args) {
      var fn = BuildVoidMethodCallMemoized(method);
      fn(instance, args);
    }

    static public object FastStaticMethodInvoke(MethodInfo method, params object[] args) {
      var fn = BuildStaticMethodCallMemoized(method);
      return fn(args);
    }

    #region Internal members
    static Action<Object, Object> NullAction = (o, v) => { };

    internal static bool IsPropertyReadOnly(PropertyInfo pi) {
      // A missing property counts as read-only, and so does one whose setter is absent even among
      // non-public methods.
      if (pi == null) return true;
      var mi = pi.GetSetMethod(true);
      if (mi == null) return true;
      return false;
    }
    

    #endregion
  }
}

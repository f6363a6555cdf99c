using System;
using System.Linq;
using System.Collections;
using System.Threading;
using System.Reflection;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace FensaFen.Core {
  /// <summary>
  /// Static class that encapsulates fast constructor and deconstructor functions for anonymous types;
  /// </summary>
  /// <example>
  /// Generally, all the function in this class would be used in conjunction with anonymous types
  /// created either from LINQ queries or 'select new' statements.
  /// <code>
  /// // Construct an anonymous type and then destructure it.
  /// var anonInstance = AnonymousFns.Construct(anonType, 5, "sue");
  /// var values = AnonymousFns.Deconstruct(anonInstance, false);  // returns {5, "sue"};
  /// </code>
  /// </example>
  public static class AnonymousFns {

    private static MethodInfo __customConverterMethodInfo;

    /// <summary>
    /// Returns whether a type is anonymous, optionally including a check for
    /// dynamic type generation as well.
    /// </summary>
    /// <remarks>
    /// Note that this function is not as strict as the 'IsAnonymousType' function
    /// and any anonymous type created by the 'Construct' functions below
    /// may have the 'includeDynamicCheck' value set to true.
    /// </remarks>
    /// <param name="includeDynamicCheck">Whether to also check if the type is genereated dynamically</param>
    public static bool IsAnonymousType(Type type, bool includeDynamicCheck) {
      if (includeDynamicCheck) {
        return IsAnonymousType(type) || DynamicTypeInfo.IsDynamicType(type);
      } else {
        return IsAnonymousType(type);
      }
    }

    /// <summary>
    /// Runs a more stringent check for an anonymous type than the 'IsAnonymousType' route
    /// as the 'IsAnonymousType' can sometimes be triggered for other generated types.
    /// <remarks>
    /// This function will return true for any anonymous type instance created by the 'Construct'
    /// functions defined within this class.
    /// </remarks>
    /// </summary>
    /// <returns>Whether the type is an anonymous type</returns>
    public static bool IsAnonymousType(Type type) {
      // Name test only: compiler-generated anonymous types are generic and named like
      // "<>f__AnonymousType0`2" in C# or start with "VB$" in VB. Types built by DynamicTypeInfo
      // fail this test, so callers that must accept them use the overload with
      // includeDynamicCheck.
      return type.IsGenericType &&
        type.Name.Contains("AnonymousType") &&
        (type.Name.StartsWith("<>") || type.Name.StartsWith("VB$"));
    }

    /// <summary>
    /// Constructs anonymous type instance.
    /// </summary>
    /// <param name="anonType">Type of the anonymous instance to create</param>
    /// <param name="values">Values to be placed in the anonymous instance - must match the number, types, and order for the supplied values.</param>
    public static object Construct(Type anonType, params object[] values) {
      // A new expression tree is built and compiled on every call, so prefer ConstructMany or a
      // reused delegate in loops.
      var fn = BuildConstructorDelegate(anonType, false);

      var method = (Func<object[], object>)fn;
      // values must hold one element per generic argument of anonType, in constructor order. A
      // shorter array throws IndexOutOfRangeException inside the compiled delegate. An element
      // that cannot be cast to its property type throws InvalidCastException.
      return method(values);
    }

    /// <summary>
    /// Returns an IEnumerable of anonymous instances, one for each supplied object[];
    /// </summary>
    /// <remarks>
    /// This can be useful to construct an array of anonymous instances from a generic multi-dimensional object array.
    /// </remarks>
    /// <param name="anonType">Anonymous type to construct</param>
    /// <param name="valueArrays">Values used to construct the enumerable anonymous type.</param>
    public static IEnumerable<Object> ConstructMany(Type anonType, IEnumerable<Object[]> valueArrays) {
      // The delegate is compiled once, before enumeration. Because this is an iterator,
      // compilation and any type errors are deferred until the first MoveNext.
      var fn = BuildConstructorDelegate(anonType, false);
      var method = (Func<Object[], Object>)fn;
      foreach (var values in valueArrays) {
        yield return method(values);
      }
    }

    /// <summary>
    /// Constructs an anonymous type instance based upon the supplied 'Prototype' instance
    /// </summary>
    /// <param name="protoType">An instance of the schema of the anonymous type to create - this instance can have default values.</param>
    /// <param name="values">Values to be placed in the anonymous instance - must match the number, types, and order for the supplied values.</param>
    public static AnonymousType ConstructFromPrototype<AnonymousType>(AnonymousType protoType, params object[] values) {
      // The runtime type of protoType is used, not AnonymousType, so a null prototype throws
      // NullReferenceException here. The prototype's property values are ignored; only its schema
      // matters.
      var fn = BuildConstructorDelegate(protoType.GetType(), false);

      var method = (Func<Object[], Object>)fn;
      return (AnonymousType)method(values);
    }

    /// <summary>
    /// Constructs a typed anonymous type instance based upon the supplied 'Prototype' instance
    /// </summary>
    /// <param name="protoType">An instance of the schema of the anonymous type to create - this instance can have default values.</param>
    /// <param name="value1">First parameter to be placed in the anonymous instance - must match the type defined by 'protoType'</param>
    /// <param name="value2">Second paramete rto be placed in the anonymous instance - must matc hthe type defined by 'protoType'</param>
    public static AnonymousType ConstructFromPrototype<AnonymousType, T1, T2>(AnonymousType protoType, T1 value1, T2 value2) {
      // Parameter types of the compiled delegate come from the generic arguments of the anonymous
      // type. If T1 or T2 differ from them, the cast to Func<T1, T2, AnonymousType> fails with
      // InvalidCastException. protoType is only used to infer AnonymousType.
      var fn = BuildConstructorDelegate(typeof(AnonymousType), true);
      var method = (Func<T1, T2, AnonymousType>)fn;
      return method(value1, value2);
    }

    /// <summary>
    /// Constructs a typed anonymous type instance based upon the supplied 'Prototype' instance
    /// </summary>
    /// <param name="protoType">An instance of the schema of the anonymous type to create - this instance can have default values.</param>
    /// <param name="value1">First parameter to be placed in the anonymous instance - must match the type defined by 'protoType'</param>
    /// <param name="value2">Second paramter to be placed in the anonymous instance - must match the type defined by 'protoType'</param>
    /// <param name="value3">Third parameter to be placed in the anonymous instance - must match the type defined by 'protoType'</param>
    public static AnonymousType ConstructFromPrototype<AnonymousType, T1, T2, T3>(AnonymousType protoType, T1 value1, T2 value2, T3 value3) {
      var fn = BuildConstructorDelegate(typeof(AnonymousType), true);

      var method = (Func<T1, T2, T3,  AnonymousType>)fn;
      return method(value1, value2, value3);
    }

    /// <summary>
    /// Builds either a typed Func&lt;T1..Tn, anonType&gt; (isStronglyTyped) or a Func&lt;object[],
    /// object&gt; that indexes the array by position. Argument order always follows the generic
    /// arguments of anonType, which match property declaration order.
    /// </summary>
    private static Delegate BuildConstructorDelegate(Type anonType, bool isStronglyTyped) {

      var ctorTypes = anonType.GetGenericArguments();
      IList<Expression> argExprs;
      ParameterExpression[] parameters;
      if (isStronglyTyped) {
        parameters = ctorTypes.Select((t, index) => Expression.Parameter(t, "v" + index)).ToArray();
        argExprs = parameters.Cast<Expression>().ToList();
      } else {
        parameters = new ParameterExpression[] { Expression.Parameter(typeof(Object[]), "vObjects") };
        // Each element is read as object. BuildArgumentExpressions adds the cast or custom
        // conversion to the property type.
        argExprs = ctorTypes.Select((dummy, index) => Expression.ArrayIndex(parameters[0], Expression.Constant(index))).Cast<Expression>().ToList();
      }
      var newExpr = BuildNewExpression(anonType, argExprs);
      LambdaExpression lambdaExpr;
      if (isStronglyTyped) {
        lambdaExpr = Expression.Lambda(newExpr, parameters);
      } else {
        // Boxes value-type results so that the lambda matches Func<object[], object>.
        var convertExpr = Expression.Convert(newExpr, typeof(object));
        lambdaExpr = Expression.Lambda(convertExpr, parameters);
      }
      var fn = lambdaExpr.Compile();
      return fn;

    }

    /// <summary>
    /// Deconstructs an anonymous type instance into its individual values in the order they were defined during instance creation.
    /// </summary>
    /// <remarks>
    /// Nested anonymous types are further de-structured only when 'shouldRecurse' is true.
    /// </remarks>
    /// <param name="item">Anonymous instance to de-structure</param>
    /// <param name="shouldRecurse">Whether to continue to destructure past the first level of anonymous nested types</param>
    /// <returns>Array of anonymous type values</returns>
    public static Object[] Deconstruct(object item, bool shouldRecurse) {
      // Like Construct, each call compiles a new delegate. A null item throws here, before the
      // delegate exists.
      var fn = BuildDeconstructorFunc(item.GetType(), shouldRecurse);
      return fn(item);
    }

    /// <summary>
    ///  Deconstructs an anonymous type instance into its individual values in the order they were defined during instance creation.
    /// </summary>
    /// <remarks>
    /// Nested anonymous types are further de-structured only when 'shouldRecurse' is true.
    /// </remarks>
    /// <param name="item">Anonymous instance to de-structure</param>
    /// <param name="shouldRecurse">Whether to continue to destructure past the first level of anonymous nested types</param>
    /// <returns>Array of anonymous type values</returns>
    public static Object[] Deconstruct<T>(T item, bool shouldRecurse) {
      var fn = BuildDeconstructorFunc<T>( shouldRecurse);
      return fn(item);
    }

    /// <summary>
    /// Deconstructs an anonymous type instance into its individual values in the order they were defined during instance creation.
    /// </summary>
    /// <remarks>
    /// Nested anonymous types are further de-structured only when 'shouldRecurse' is true.
    /// </remarks>
    /// <param name="anonItems">IEnumerable containing anonymous type instances to deconstruct</param>
    /// <param name="shouldRecurse">Whether to continue to destructure past the first level of anonymous nested types</param>
    /// <param name="anonymousItemType">Type of the anonymous instances</param>
    /// <returns>Enumerable collection of of anonymous type values</returns>
    public static IEnumerable<Object[]> DeconstructMany(IEnumerable anonItems, bool shouldRecurse, Type anonymousItemType) {
      var fn = BuildDeconstructorFunc(anonymousItemType, shouldRecurse);
      foreach (var item in anonItems) {
        var aValue = fn(item);
        yield return aValue;

      }
    }
    /// <summary>
    /// Deconstructs an anonymous type instance into its individual values in the order they were defined during instance creation.
    /// </summary>
    /// <remarks>
    /// Nested anonymous types are further de-structured only when 'shouldRecurse' is true.
    /// </remarks>
    /// <param name="anonItems">IEnumerable collection of anonymous instance to de-structure</param>
    /// <param name="shouldRecurse">Whether to continue to destructure past the first level of anonymous nested types</param>
    /// <returns>Enumerable collection of of anonymous type values</returns>
    public static IEnumerable<Object[]> DeconstructMany<T>(IEnumerable<T> anonItems, bool shouldRecurse) {
      var fn = BuildDeconstructorFunc(typeof(T), shouldRecurse);
      foreach (var item in anonItems) {
        var aValue = fn(item);
        yield return aValue;
      }
    }

    /// <summary>
    /// Build a lambda Func to destructure an anonymous type object based upon its schema
    /// </summary>
    /// <remarks>
    /// This Func is reusable so can create a function like this and then run it across some number of objects that are all the same anonymous type.  This
    /// is useful for things like large object arrays and OData services.
    /// </remarks>
    /// <param name="anonType">Schema of anonymous type object to destructure</param>
    /// <param name="shouldRecurse">Whether to continue to destructure past the first level of anonymous nested types</param>
    /// <returns>Func that takes an anonymous instance and returns an object array.</returns>
    public static Func<object,object[]> BuildDeconstructorFunc(Type anonType, bool shouldRecurse) {
      var fn = BuildDeconstructorDelegate(anonType, shouldRecurse, false);
      // The double cast through object lets a Delegate that is really Func<object, object[]> be
      // cast to the generic delegate type without a compile-time error. It fails at run time if
      // the shapes differ.
      return (Func<object,object[]>)(object) fn;
    }

    /// <summary>
    /// Build a lambda Func to destructure an anonymous type object based upon its schema
    /// </summary>
    /// <remarks>
    /// This Func is reusable so can create a function like this and then run it across some number of objects that are all the same anonymous type.  This
    /// is useful for things like large object arrays and OData services.
    /// </remarks>
    /// <typeparam name="T">Type of the anonymous type</typeparam>
    /// <param name="shouldRecurse">Whether to continue to destructure past the first level of anonymous nested types</param>
    /// <returns>Func that takes an anonymous instance and returns an object array.</returns>
    public static Func<T,object[]> BuildDeconstructorFunc<T>(bool shouldRecurse) {
      var fn = BuildDeconstructorDelegate(typeof(T), shouldRecurse, true);
      return (Func<T, object[]>)(object)fn;
    }

    private static NewExpression BuildNewExpression(Type anonType, IEnumerable<Expression> sourceExpressions) {
      // Assumes a single constructor whose parameter types equal the generic arguments in order.
      // This holds for compiler-generated anonymous types. If no such constructor is found, ctor
      // is null and Expression.New throws.
      var ctor = anonType.GetConstructor(anonType.GetGenericArguments());

      var argExprs = BuildArgumentExpressions(anonType, sourceExpressions);
      var newExpr = Expression.New(ctor, argExprs);
      return newExpr;
    }

    /// <summary>
    /// Pairs each source expression with the property at the same index. There must be no more
    /// source expressions than properties, or properties[i] throws.
    /// </summary>
    private static IEnumerable<Expression> BuildArgumentExpressions(Type anonType, IEnumerable<Expression> sourceExpressions) {
      var properties = GetProperties(anonType);
      int i = 0;
      foreach (var sourceExpr in sourceExpressions) {
        var prop = properties[i];
        // A nested anonymous value arrives as an object[] of its own values, as Deconstruct
        // produces with shouldRecurse true. It is rebuilt recursively rather than cast.
        if (IsAnonymousType(prop.PropertyType, true)) {
          var arrayExprs = BuildArrayIndexExpressions(prop.PropertyType, sourceExpr).ToArray();
          
          var newExpr = BuildNewExpression(prop.PropertyType, arrayExprs);
          yield return newExpr; 
        } else {
          Expression valueExpr = sourceExpr;
          // Conversion is added only when the static types differ. For the object[] path this is
          // almost every property, so a value whose runtime type does not match throws
          // InvalidCastException.
          if (sourceExpr.Type != prop.PropertyType) {
            var conversionExpr = sourceExpr;
            if (typeof(INeedsCustomConversion).IsAssignableFrom(prop.PropertyType)) {
              // Types implementing INeedsCustomConversion are first passed through CustomConvert
              // with the target type as a constant. The plain Convert then only casts the result.
              conversionExpr = Expression.Call(CustomConvertMethodInfo, sourceExpr, Expression.Constant(prop.PropertyType, typeof(Type)));
            }
            valueExpr = Expression.Convert(conversionExpr, prop.PropertyType);
          }
          yield return valueExpr;
        }

        i++;
      }
    }
    private static MethodInfo CustomConvertMethodInfo {
      get {
        if (__customConverterMethodInfo == null) {
          // Looked up by name, so renaming CustomConvert breaks this silently: GetMethod returns
          // null and Expression.Call throws. Unsynchronized lazy init; a race only repeats the
          // same lookup.
          __customConverterMethodInfo = typeof(AnonymousFns).GetMethod("CustomConvert");
        }
        return __customConverterMethodInfo;
      }
    }

    private static IEnumerable<Expression> BuildArrayIndexExpressions(Type anonType, Expression sourceExpr) {
      var properties = GetProperties(anonType);
      // convert first to object to prevent boxing
      // then convert the result to an object[]
      var convertExpr = Expression.Convert(Expression.Convert(sourceExpr, typeof(object)), typeof(object[]));
      int i = 0;
      // One index per property of the nested type. Extra array elements are ignored; too few throw
      // IndexOutOfRangeException.
      while (i < properties.Length) {
        var expr = Expression.ArrayIndex(convertExpr, Expression.Constant(i));
        yield return expr;
        i++;
      }
    }

    // Delegate takes the anonymous instance (typed or as 'object') and returns an object[] holding its property values
    private static Delegate BuildDeconstructorDelegate(Type anonType, bool shouldRecurse, bool hasTypedInput) {    
      // Func<object, object[]> does not seem to compile in Silverlight wih Anonymous type parameter - so use 'object' as input and cast to Anonymous type.
      ParameterExpression parameter;
      Expression sourceExpr;
      if (hasTypedInput) {
        parameter = Expression.Parameter(anonType, "p0");
        sourceExpr =  parameter;
      } else {
        parameter = Expression.Parameter(typeof(object), "p0");
        // With untyped input, a value of a different type throws InvalidCastException, and null
        // passes the cast but fails on the first property read.
        sourceExpr = Expression.Convert(parameter, anonType);
      }
      var arrayExpr = BuildObjectArrayExpr(anonType, sourceExpr, shouldRecurse);

      var lambdaExpr = Expression.Lambda(arrayExpr, parameter);

      var fn = lambdaExpr.Compile();
      return fn;

    }

    private static NewArrayExpression BuildObjectArrayExpr(Type anonType, Expression sourceExpr, bool shouldRecurse) {
      var pis = GetProperties(anonType);

      var propExprs = BuildPropertyExpressions(sourceExpr, pis, shouldRecurse);
      // Every property is boxed to object so that all properties fit one object[] initializer,
      // including value types and nested arrays.
      var convertedExprs = propExprs.Select((expr) => Expression.Convert(expr, typeof(Object)));

      var arrayExpr = Expression.NewArrayInit(typeof(object), convertedExprs.ToArray());
      return arrayExpr;
    }

    private static IEnumerable<Expression> BuildPropertyExpressions(Expression sourceExpr, IEnumerable<PropertyInfo> properties, bool shouldRecurse) {
      foreach (var prop in properties) {
        var propExpr = Expression.Property(sourceExpr, prop);
        // Without recursion, nested anonymous instances are returned as is, not as object[].
        // Construct's object[] path expects nested values as object[], so only recursive output
        // can be fed back into Construct.
        if (shouldRecurse && IsAnonymousType(prop.PropertyType, true)) {
          var expr = BuildObjectArrayExpr(prop.PropertyType, propExpr, shouldRecurse);
          yield return expr;
        } else {
          yield return propExpr;
        }
      }
    }

    /// <summary>
    /// Static properties are dropped so that positions line up with instance constructor
    /// parameters. Order is whatever reflection or DynamicTypeInfo returns, and it must match
    /// constructor order.
    /// </summary>
    private static PropertyInfo[] GetProperties(Type type) {
      if (DynamicTypeInfo.IsDynamicType(type)) {
        var syms = DynamicTypeInfo.GetTypeInfo(type);
        return syms.Properties.Where(p =>  !IsPropertyStatic(p)).ToArray();
      } else {
        return type.GetProperties().Where(p => !IsPropertyStatic(p)).ToArray();
      }
    }

    private static  bool IsPropertyStatic(PropertyInfo propInfo) {
      // A property is treated as static if either accessor is static. Write-only and read-only
      // properties are each checked through the accessor they have.
      return ( propInfo.CanRead && propInfo.GetGetMethod().IsStatic ) ||
             (propInfo.CanWrite && propInfo.GetSetMethod().IsStatic);
    }

    /// <summary>
    /// Converts the input value to the specified type, building anonymous instances for enumerable inputs where needed.
    /// </summary>
    public static Object CustomConvert(Object input, Type toType) {
      // Null converts to null for any target, including value types; a later cast to a value type
      // then throws.
      if (input == null) return null;
      if (toType.IsAssignableFrom(input.GetType())) {
        return input;
      }
      var ic = (input as IConvertible);
      if (ic != null) {
        // Any IConvertible input goes through Convert.ChangeType with the current thread culture.
        // Checks below this are never reached for such inputs, and an unsupported pair throws from
        // ChangeType.
        return Convert.ChangeType(input, toType, Thread.CurrentThread.CurrentCulture);
      }

      if (typeof(INeedsCustomConversion).IsAssignableFrom(toType)) {
        // call the target type's static 'CustomConvert(IEnumerable)' method
        var bindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
        var mi = TypeFns.FindMethod(toType, "CustomConvert", bindingFlags, typeof(IEnumerable));
        // Assumes the target type exposes a public static CustomConvert(IEnumerable) reachable
        // through the hierarchy. If it does not, mi is null and Invoke throws
        // NullReferenceException.
        var result = mi.Invoke(null, new Object[] { input });
        return result;
      } 
      
      var ienum = (input as IEnumerable);
      if (ienum != null) {
        // A null element type means toType is not treated as a collection. The code then falls
        // through to the final exception.
        var elementType = TypeFns.GetElementType(toType);
        if (elementType != null) {
          // input must be some type of array 
          var newArray = TypeFns.MakeGenericList(elementType);
          var isAnon = IsAnonymousType(elementType);
          foreach (var el in ienum) {
            if (isAnon) {
              // Each element must be an object[] of constructor values. A non-array element
              // becomes null via 'as' and then fails inside Construct.
              var newEl = Construct(elementType, el as Object[]);
              newArray.Add(newEl);
            } else {
              newArray.Add(el);
            }
          }
          return newArray;
        }

      }
      // Reached for any non-null, non-IConvertible input for which no rule above applied.
      throw new Exception("Unable to convert object of type " + input.GetType() + " to type " + toType);
    }

  }
}

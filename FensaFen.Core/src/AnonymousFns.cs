namespace FensaFen.Core {
  using FensaFen.Core;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Threading;
  using System.Linq;

  /// <summary>
  /// Static methods supporting the deconstruction and reconstruction of anonymous types.
  /// </summary>
  public static class AnonymousFns {

    #region IsAnonymousType
    /// <summary>
    /// Determine whether or not a Type represents an anonymous type.
    /// </summary>
    /// <param name="type">The type to check.</param>
    /// <param name="includeDynamicCheck">Whether dynamic types also count as anonymous types.</param>
    public static Boolean IsAnonymousType(Type type, Boolean includeDynamicCheck) {
      if (includeDynamicCheck)
        return IsAnonymousType(type) || DynamicTypeInfo.IsDynamicType(type);
      return IsAnonymousType(type);
    }

    /// <summary>
    /// Determine whether or not a Type represents an anonymous type.
    /// </summary>
    /// <param name="type">The type to check.</param>
    public static Boolean IsAnonymousType(Type type) {
      // Matches by compiler naming: C# anonymous types start with "<>" and VB ones with "VB$", and
      // both are generic over their property types. A non-generic type or one renamed by other
      // tooling is not recognized.
      return type.IsGenericType
        && type.Name.Contains("AnonymousType")
        && (type.Name.StartsWith("<>") || type.Name.StartsWith("VB$"));
    }
    #endregion

    #region Construct methods
    /// <summary>
    /// Returns a new instance of an anonymous type.
    /// </summary>
    /// <param name="anonType">The anonymous type.</param>
    /// <param name="values">The array of construction arguments. These must be in the same order in which the original construction arguments were when this anonymous type instance
    /// was created.</param>
    /// <returns>The new anonymous type instance.</returns>
    public static Object Construct(Type anonType, params Object[] values) {
      // A new delegate is compiled on every call, with nothing cached, so for many rows
      // ConstructMany is cheaper because it compiles once per sequence.
      var @delegate = BuildConstructorDelegate(anonType, false);
      var func = (Func<Object[], Object>)@delegate;
      return func(values);
    }

    /// <summary>
    /// Returns a sequence containing newly constructed anonymous type instances
    /// given a sequence of arrays of constructor arguments.
    /// </summary>
    /// <param name="anonType">The anonymous type.</param>
    /// <param name="valueArrays">The list of arrays of construction arguments. This is a sequence of arrays, each array element of which then corresponds to
    /// constructor arguments in the same order in which the original construction arguments were when this type of anonymous instance was created.</param>
    /// <returns>A sequence of new anonymous type instances.</returns>
    public static IEnumerable<Object> ConstructMany(Type anonType, IEnumerable<Object[]> valueArrays) {
      // Compiled once and reused for every array. Being an iterator, nothing runs, not even the
      // type check, until the sequence is enumerated.
      var @delegate = BuildConstructorDelegate(anonType, false);
      var func = (Func<Object[], Object>)@delegate;
      foreach (Object[] values in valueArrays)
        yield return func.Invoke(values);
    }

    /// <summary>
    /// Returns a new instance of an anonymous type.
    /// </summary>
    /// <typeparam name="AnonymousType">The anonymous type.</typeparam>
    /// <param name="protoType">The anonymous type whose type is to be used to create the 'twin' type.</param>
    /// <param name="values">The array of construction arguments. These must be in the same order in which the original construction arguments were when this anonymous type instance
    /// was created.</param>
    /// <returns>The new anonymous type instance.</returns>
    public static AnonymousType ConstructFromPrototype<AnonymousType>(AnonymousType protoType, params Object[] values) {
      var @delegate = BuildConstructorDelegate(protoType.GetType(), false);
      var func = (Func<Object[], Object>)@delegate;
      return (AnonymousType)func(values);
    }

    /// <summary>
    /// Returns a new instance of an anonymous type.
    /// </summary>
    /// <param name="protoType">The anonymous type whose type is to be used to create the 'twin' type.</param>
    /// <param name="value1">The first argument.</param>
    /// <param name="value2">The second argument.</param>
    /// <returns>The new anonymous type instance.</returns>
    public static AnonymousType ConstructFromPrototype<AnonymousType, T1, T2>(AnonymousType protoType, T1 value1, T2 value2) {
      // Typed overloads assume the anonymous type has exactly as many generic arguments as the
      // Func has inputs. With any other count the cast on the next line fails at run time.
      var @delegate = BuildConstructorDelegate(typeof(AnonymousType), true);
      var func = (Func<T1, T2, AnonymousType>)@delegate;
      return func(value1, value2);
    }

    /// <summary>
    /// Returns a new instance of an anonymous type.
    /// </summary>
    /// <param name="protoType">The anonymous type whose type is to be used to create the 'twin' type.</param>
    /// <param name="value1">The first argument.</param>
    /// <param name="value2">The second argument.</param>
    /// <param name="value3">The third argument.</param>
    /// <returns>The new anonymous type instance.</returns>
    public static AnonymousType ConstructFromPrototype<AnonymousType, T1, T2, T3>(AnonymousType protoType, T1 value1, T2 value2, T3 value3) {
      var @delegate = BuildConstructorDelegate(typeof(AnonymousType), true);
      var func = (Func<T1, T2, T3, AnonymousType>)@delegate;
      return func(value1, value2, value3);
    }

    /// <summary>
    /// The constructor arguments follow the order of the generic arguments, which is also the order
    /// of the properties. Untyped form: vObjects =&gt; (object)new Anon((T0)vObjects[0],
    /// (T1)vObjects[1]). A shorter array throws IndexOutOfRangeException when invoked.
    /// </summary>
    private static Delegate BuildConstructorDelegate(Type anonType, Boolean isStronglyTyped) {
      var genericArgTypes = anonType.GetGenericArguments();

      // we create a lamda expr per ctor argument. 
      ParameterExpression[] parameters = null;
      List<Expression> argumentExpressions = null;
      if (isStronglyTyped) {
        parameters = genericArgTypes.Select((t, index) => Expression.Parameter(t, "v" + index))
            .ToArray();
        argumentExpressions = parameters.Cast<Expression>().ToList();
      } else {
        parameters = new ParameterExpression[] { Expression.Parameter(typeof(Object[]), "vObjects") };
        argumentExpressions = genericArgTypes.Select((dummy, index) =>
            Expression.ArrayIndex((Expression)parameters[0], Expression.Constant(index))
          ).Cast<Expression>().ToList();
      }

      var newExpr = BuildNewExpression(anonType, argumentExpressions);

      LambdaExpression lambda = null;
      if (isStronglyTyped) {
        lambda = Expression.Lambda(newExpr, parameters);
      } else {
        // The untyped delegate must return Object to be castable to Func<Object[], Object>, and
        // this also boxes value-type results.
        var asObject = Expression.Convert(newExpr, typeof(Object));
        lambda = Expression.Lambda(asObject, parameters);
      }

      return lambda.Compile();
    }
    #endregion

    #region Deconstruct methods
    /// <summary>
    /// Deconstructs an anonymous type into an object array containing the constructor arguments to that type.
    /// </summary>
    /// <param name="item">The anonymous type instance.</param>
    /// <param name="shouldRecurse">Whether nested anonymous types are deconstructed as well.</param>
    public static Object[] Deconstruct(Object item, Boolean shouldRecurse) {
      var targetType = item.GetType();
      var func = BuildDeconstructorFunc(targetType, shouldRecurse);
      return func(item);
    }

    /// <summary>
    /// Deconstructs an anonymous type into an object array containing the constructor arguments to that type.
    /// </summary>
    /// <typeparam name="T">The anonymous type.</typeparam>
    /// <param name="item">The anonymous type instance.</param>
    /// <param name="shouldRecurse">Whether nested anonymous types are deconstructed as well.</param>
    public static Object[] Deconstruct<T>(T item, Boolean shouldRecurse) {
      var func = BuildDeconstructorFunc<T>(shouldRecurse);
      return func(item);
    }

    /// <summary>
    /// Deconstructs a sequence of anonymous types into a sequence of object arrays - each of which
    /// contains the constructor arguments to that type.
    /// </summary>
    /// <param name="anonItems">The anonymous type instances.</param>
    /// <param name="shouldRecurse">Whether nested anonymous types are deconstructed as well.</param>
    /// <param name="anonymousItemType">The anonymous type of the items.</param>
    public static IEnumerable<Object[]> DeconstructMany(IEnumerable anonItems, Boolean shouldRecurse, Type anonymousItemType) {
      var fn = BuildDeconstructorFunc(anonymousItemType, shouldRecurse);
      foreach (var item in anonItems) {
        var aValue = fn(item);
        yield return aValue;
      }
    }

    /// <summary>
    /// Deconstructs a sequence of anonymous types into a sequence of object arrays - each of which
    /// contains the constructor arguments to that type.
    /// </summary>
    /// <typeparam name="T">The anonymous type of the items.</typeparam>
    /// <param name="anonItems">The anonymous type instances.</param>
    /// <param name="shouldRecurse">Whether nested anonymous types are deconstructed as well.</param>
    public static IEnumerable<Object[]> DeconstructMany<T>(IEnumerable<T> anonItems, Boolean shouldRecurse) {
      var fn = BuildDeconstructorFunc(typeof(T), shouldRecurse);
      foreach (var item in anonItems) {
        var aValue = fn(item);
        yield return aValue;
      }
    }

    /// <summary>
    /// Creates a function which can be used to deconstruct an anonymous type into an object array.
    /// </summary>
    /// <remarks>
    /// The function created will take an Object input argument and return an Object array.
    /// Nested anonymous types are only deconstructed into nested Object arrays when <paramref name="shouldRecurse"/> is true; otherwise,
    /// if you call Deconstruct(new {a=1, b=new {c=2}}, false), you will end up with an Object array containing 1 and a reference to the nested type.
    /// </remarks>
    /// <param name="anonType">The anonymous type whose 'deconstructor' is to be built. This will accept Objects as input.</param>
    /// <param name="shouldRecurse">Whether nested anonymous types are deconstructed as well.</param>
    /// <returns>A Func&lt;Object, Object[]&gt;.</returns>
    public static Func<Object, Object[]> BuildDeconstructorFunc(Type anonType, Boolean shouldRecurse) {
      var @delegate = BuildDeconstructorDelegate(anonType, shouldRecurse, false);
      return (Func<Object, Object[]>)@delegate;
    }

    /// <summary>
    /// Creates a function which can be used to deconstruct a specific anonymous type into an object array.
    /// </summary>
    /// <typeparam name="T">The anonymous type whose 'deconstructor' is to be built.</typeparam>
    /// <param name="shouldRecurse">Whether nested anonymous types are deconstructed as well.</param>
    /// <returns>A Func&lt;T, Object[]&gt;.</returns>
    public static Func<T, Object[]> BuildDeconstructorFunc<T>(Boolean shouldRecurse) {
      var @delegate = BuildDeconstructorDelegate(typeof(T), shouldRecurse, true);
      return (Func<T, Object[]>)@delegate;
    }

    private static NewExpression BuildNewExpression(Type anonType, IEnumerable<Expression> sourceExpressions) {
      // Anonymous types have a single constructor whose parameter types equal the generic
      // arguments, so looking it up by those types finds it.
      var ctor = anonType.GetConstructor(anonType.GetGenericArguments());
      var relevantExprs = BuildArgumentExpressions(anonType, sourceExpressions);
      var newExpr = Expression.New(ctor, relevantExprs);
      return newExpr;
    }

    /// <summary>
    /// Pairs each source expression with the property at the same index. More sources than
    /// properties throws; fewer leaves the constructor call short and Expression.New rejects it.
    /// </summary>
    private static IEnumerable<Expression> BuildArgumentExpressions(Type anonType, IEnumerable<Expression> sourceExpressions) {
      var properties = GetProperties(anonType);
      var srcExprEnum = sourceExpressions.GetEnumerator();
      for (var i = 0; srcExprEnum.MoveNext(); i++) {
        var sourceExpr = srcExprEnum.Current;
        var prop = properties[i];
        // A nested anonymous value arrives as an Object[] of its own constructor arguments, so it
        // is rebuilt recursively instead of cast.
        if (IsAnonymousType(prop.PropertyType, true)) {
          var bexprs = BuildArrayIndexExpressions(prop.PropertyType, sourceExpr).ToArray();
          var newExpr = BuildNewExpression(prop.PropertyType, bexprs);
          yield return newExpr;
        } else {
          var valueExpr = (Expression)sourceExpr;
          // Casting is only needed when the source type differs. In the untyped path every source
          // is Object, so every non-anonymous property gets a Convert, which unboxes or downcasts
          // and throws on a mismatch.
          if (sourceExpr.Type != prop.PropertyType) {
            var e = sourceExpr;
            var elementType = TypeFns.GetElementType(prop.PropertyType);
            // Types marking themselves INeedsCustomConversion, directly or through their element
            // type, are routed through CustomConvert before the final cast.
            if (typeof(INeedsCustomConversion).IsAssignableFrom(prop.PropertyType) ||
              (elementType != null && typeof(INeedsCustomConversion).IsAssignableFrom(elementType))) {
              e = Expression.Call(CustomConvertMethodInfo, sourceExpr, Expression.Constant(prop.PropertyType, typeof(Type)));
            }
            valueExpr = Expression.Convert(e, prop.PropertyType);
          }
          yield return valueExpr;
        }

      }

    }

    /// <summary>
    /// Lazily cached without locking. Concurrent first calls may each do the lookup, but they store
    /// the same MethodInfo.
    /// </summary>
    private static MethodInfo CustomConvertMethodInfo {
      get {
        if (__customConverterMethodInfo == null)
          __customConverterMethodInfo = typeof(AnonymousFns).GetMethod("CustomConvert");
        return __customConverterMethodInfo;
      }
    }

    private static MethodInfo __customConverterMethodInfo;

    private static IEnumerable<Expression> BuildArrayIndexExpressions(Type anonType, Expression sourceExpr) {
      var properties = GetProperties(anonType);
      // Converting to Object first lets the cast to Object[] compile whatever the static type of
      // the source is.
      var convertExpr = Expression.Convert(
        Expression.Convert(sourceExpr, typeof(Object)),
        typeof(Object[]));
      for (var i = 0; i < properties.Length; i++) {
        var nthExpr = Expression.ArrayIndex(
          convertExpr,
          Expression.Constant(i));
        yield return nthExpr;
      }
    }

    /// <summary>
    /// Typed form: p0 =&gt; new object[] { p0.A, p0.B }. Untyped form casts p0 to the anonymous
    /// type first, which throws InvalidCastException for any other type.
    /// </summary>
    private static Delegate BuildDeconstructorDelegate(Type anonType, bool shouldRecurse, bool hasTypedInput) {
      // p0 => new object[] {p0.{anyonProperty1}, p0.{anyonProperty2}};
      ParameterExpression p0;
      Expression sourceExpr;
      if (hasTypedInput) {
        p0 = Expression.Parameter(anonType, "p0");
        sourceExpr = p0;
      } else {
        p0 = Expression.Parameter(typeof(object), "p0");
        sourceExpr = Expression.Convert(p0, anonType);
      }
      var newArrayExpr = BuildObjectArrayExpr(anonType, sourceExpr, shouldRecurse);

      var expr = Expression.Lambda(newArrayExpr, p0);
      var @delegate = expr.Compile();
      return @delegate;

    }

    private static NewArrayExpression BuildObjectArrayExpr(Type anonType, Expression sourceExpr, Boolean shouldRecurse) {
      var properties = GetProperties(anonType);
      var propExprs = BuildPropertyExpressions(sourceExpr, properties, shouldRecurse);
      // Every element is boxed to Object so that value-type properties fit the Object[].
      var objExprs = propExprs.Select(expr => Expression.Convert(expr, typeof(Object)));

      var newArrayExpr = Expression.NewArrayInit(typeof(Object), objExprs.ToArray());
      return newArrayExpr;
    }

    private static IEnumerable<Expression> BuildPropertyExpressions(Expression sourceExpr, IEnumerable<PropertyInfo> properties, Boolean shouldRecurse) {
      foreach (var prop in properties) {
        var propExpr = Expression.Property(sourceExpr, prop);
        // Without recursion a nested anonymous instance is stored by reference, so Construct would
        // then need shouldRecurse to have been true to rebuild it from arrays.
        if (shouldRecurse && IsAnonymousType(prop.PropertyType, true)) {
          var expr = BuildObjectArrayExpr(prop.PropertyType, propExpr, shouldRecurse);
          yield return expr;
        } else {
          yield return propExpr;
        }

      }
    }

    #endregion

    #region Internal methods
    /// <summary>
    /// Property order must match constructor order for both construct and deconstruct.
    /// Type.GetProperties does not formally guarantee declaration order, although it is relied on
    /// here.
    /// </summary>
    private static PropertyInfo[] GetProperties(Type type) {
      if (DynamicTypeInfo.IsDynamicType(type)) {
        var dynamicTypeInfo = DynamicTypeInfo.FindOrCreate(type);
        return dynamicTypeInfo.Properties.Where(p => !IsPropertyStatic(p)).ToArray();
      }

      return type.GetProperties().Where(p => !IsPropertyStatic(p)).ToArray();
    }

    private static Boolean IsPropertyStatic(PropertyInfo propInfo) {
      // Static properties are excluded because they are not constructor arguments.
      return (propInfo.CanRead && propInfo.GetGetMethod().IsStatic) ||
         (propInfo.CanWrite && propInfo.GetSetMethod().IsStatic);
    }
    #endregion

    #region CustomConvert methods
    /// <summary>
    /// A 'helper' function used internally when building anonymous type constructors, allowing
    /// for custom converters to be created for types like 'XElement's while allowing for LINQ to SQL types to be
    /// left an untouched. Values that implement IConvertible are converted using the base Convert class.
    /// Could more easily be used as a general purpose method supporting custom converters.
    /// </summary>
    /// <param name="input">The value to convert.</param>
    /// <param name="toType">The type to convert to.</param>
    /// <returns>The converted value.</returns>
    public static Object CustomConvert(Object input, Type toType) {
      // Convert simple values via the normal 'Convert' routine.
      if (input == null) {
        return null;
      }

      // Returns the input unchanged when it already fits. Null also returns null, even for a
      // value-type target, where the caller's unboxing will then fail.
      if (toType.IsAssignableFrom(input.GetType())) {
        return input;
      }

      var iconvertible = (input as IConvertible);
      if (iconvertible != null) {
        // Conversion uses the current thread culture, so parsing strings into numbers or dates
        // depends on that culture.
        return Convert.ChangeType(input, toType, Thread.CurrentThread.CurrentCulture);
      }

      var customConvertMethodInfo = GetCustomConvertMethod(toType);
      Object result;
      if (customConvertMethodInfo != null) {
        result = customConvertMethodInfo.Invoke(null, new Object[] { input });
        // The custom converter's result is returned as is.
        return result;
      }

      // else input is an array ( IEnumerable) and toType is an IEnumerable.
      var inputEnum = input as IEnumerable;
      if (inputEnum != null) {
        // Element-wise rebuild: anonymous elements are expected as Object[] argument arrays, and
        // anything else is added as is or through the element type's converter.
        var inputElementType = TypeFns.GetElementType(toType);
        if (inputElementType != null) {
          var usedList = TypeFns.MakeGenericList(inputElementType);
          var isAnonymousElement = IsAnonymousType(inputElementType);
          customConvertMethodInfo = GetCustomConvertMethod(inputElementType);
          Object newElement;
          foreach (var element in inputEnum) {
            if (isAnonymousElement) {
              newElement = Construct(inputElementType, element as Object[]);
              usedList.Add(newElement);
            } else {
              if (customConvertMethodInfo != null) {
                newElement = customConvertMethodInfo.Invoke(null, new Object[] { element });
                usedList.Add(newElement);
              } else {
                usedList.Add(element);
              }

            }
          }
          return usedList;
        }
      }

      // Reached when nothing applies, including an enumerable target with no element type.
      throw new Exception("Unable to convert object of type " + input.GetType() + " to type " + toType);
    }

    private static MethodInfo GetCustomConvertMethod(Type type) {
      if (!typeof(INeedsCustomConversion).IsAssignableFrom(type)) {
        return null;
      }
      // The converter must be a static CustomConvert(IEnumerable) declared on the target type.
      return TypeFns.FindMethod(type, "CustomConvert", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, new Type[] { typeof(IEnumerable) });

    }
    #endregion
  }

}

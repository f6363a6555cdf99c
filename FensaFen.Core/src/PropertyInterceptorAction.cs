namespace FensaFen.Core
{
    using FensaFen.Core.Reflection;
    using System;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using System.Reflection;

    /// <summary>
    /// Provides strongly typed <see cref="Action" /> methods that will be invoked prior to or after having invoked a get or set
    /// on a designated property.
    /// <remarks>You can usually let the system constuct these for you via the use of the <see cref="BeforeGetAttribute" />, <see cref="AfterGetAttribute" />, <see cref="BeforeSetAttribute" />, or <see cref="AfterSetAttribute" />.
    /// Instances of this class are not created directly by the user.</remarks>
    /// </summary>
    /// <typeparam name="T"><see cref="PropertyInterceptorArgs" /> or a subtype of this type.</typeparam>
    [DebuggerDisplay("{TargetType}, PropertyName={TargetName}, {Mode}, Order={Order}, Key={Key}")]
    public class PropertyInterceptorAction<TArgs> : PropertyInterceptorAction where TArgs : PropertyInterceptorArgs
    {
        /// <summary>
        /// Constructor - you should never need to use this, you should define your own <see cref="BeforeGetAttribute" />, etc. methods and
        /// of of this will get created automatically by virtue of its static constructor.
        /// </summary>
        /// <param name="targetType">Entity type that this interceptor will apply to</param>
        /// <param name="targetName">Property name (on entity type) that this interceptor will apply to, may be null</param>
        /// <param name="mode">Since there are two types of gets and two types of sets, this indicates which is to be used for this interceptor</param>
        /// <param name="action">The actual method to be invoked</param>
        public PropertyInterceptorAction(Type targetType, string targetName, PropertyInterceptorMode mode, Action<TArgs> action)
            : this(targetType, targetName, mode, action, 0.0, string.Empty)
        {
        }

        /// <summary>
        /// Constructor - you should never need to use this, you should define your own <see cref="BeforeGetAttribute" />, etc. methods and 
        /// on of this will get created automatically by virtue of its static constructor.
        /// </summary>
        /// <param name="targetType">Entity type that this interceptor will apply to</param>
        /// <param name="targetName">Property name (on entity type) that this interceptor will apply to, may be null</param>
        /// <param name="mode">Since there are two types of gets and two types of sets, this indicates which is to be used for this interceptor</param>
        /// <param name="action">The actual method to be invoked</param>
        /// <param name="order">A sorting number that allows users to control the sequencing of actions defined for the same property and mode</param>
        /// <param name="key">A key that can be specified if you want it to remain constant (which allows other interceptors to replace it); otherwise a key will be generated automatically</param>
        public PropertyInterceptorAction(Type targetType, string targetName, PropertyInterceptorMode mode, Action<TArgs> action, double order, string key)
        {
            TargetType = targetType;
            TargetName = targetName;
            Action = action;
            Mode = mode;
            Order = order;
            // With no key supplied, the generated key contains a new Guid, so it never matches
            // another action's key. For example, "Customer.Name.BeforeGet.<guid>", or
            // "Customer..BeforeGet.<guid>" when TargetName is null or empty.
            Key = String.IsNullOrEmpty(key) ? MakeKey() : key;
            this.Initialize();
        }

        internal PropertyInterceptorAction(Type targetType, Action<TArgs> action, MethodInfo method, PropertyInterceptorAttribute attr)
        {
            TargetType = targetType;
            TargetName = attr.TargetName;
            Action = action;
            Mode = attr.Mode;
            Order = attr.Order;
            // Attribute-built actions fall back to the method name rather than a Guid, so the same
            // method yields the same key each time it is built.
            Key = String.IsNullOrEmpty(attr.Key) ? method.Name : attr.Key;
            this.Initialize();
        }

        private string MakeKey()
        {
            // TargetType.Name + TargetName + mode.ToString + Guid
            return TargetType.Name + "." + (String.IsNullOrEmpty(TargetName) ? String.Empty : TargetName) + "." + Mode.ToString() + "." + Guid.NewGuid().ToString();
        }

        private void Initialize()
        {
            ArgsType = typeof(TArgs);
            Type[] instanceValueTypes = GetInstanceAndValueTypes(ArgsType);
            InstanceType = instanceValueTypes[0];
            // Either direction is accepted: the args instance type may be a base type or a subtype
            // of the target type. Unrelated types throw.
            if (! InstanceType.IsAssignableFrom(TargetType) && ! TargetType.IsAssignableFrom(InstanceType))
            {
                string message = string.Format("Unable to construct a PropertyInterceptorAction where TargetType = '{0}' and ArgsIntanceType = '{1}'", TargetType.ToString(), InstanceType.ToString());
                throw new ArgumentException(message);
            }
            ValueType = instanceValueTypes[1];
        }

        /// <summary>
        /// Converts an interceptor action of this type into one which has a different <see cref="PropertyInterceptorArgs" />.
        /// <remarks>For example converts a PropertyInterceptorAction<MyPropInterceptorArgs> to one of type PropertyInterceptorAction<MyPropInterceptorArgs<MyEntity>></remarks>
        /// </summary>
        /// <typeparam name="TNewArgs">A new type that is either a subtype of the current type or a generic type definition where the type parameters on the generic type are the same as the ones on the current type."/>.</typeparam>
        /// <returns>A new <see cref="PropertyInterceptorAction" /></returns>
        public override PropertyInterceptorAction<TNewArgs> ConvertTo<TNewArgs>()
        {
            // Identical types return this same instance rather than a copy.
            if (typeof(TArgs) == typeof(TNewArgs)) return this as PropertyInterceptorAction<TNewArgs>;
            Action<TNewArgs> newAction;
            // swap out the new PropertyInterceptorArgs with the old one
            if (ArgsType.IsAssignableFrom(typeof(TNewArgs)))
            {
                // TNewArgs derives from TArgs, so this cast never yields null for a non-null
                // argument.
                newAction = newArgs => Action(newArgs as TArgs);
            }
            else
            {
                // TNewArgs is not derived from TArgs here, so it must be generic;
                // GetGenericTypeDefinition throws for a non-generic type. Its definition is closed
                // over TArgs's type arguments. For example, TNewArgs = X<A, B> and TArgs = Y<C, D>
                // give X<C, D>, which is then converted to TArgs on each call.
                Type genericDefinition = typeof(TNewArgs).GetGenericTypeDefinition();
                Type[] typeArgs = ReflectionFns.GetTypeInfo(typeof(TArgs)).GenericTypeArguments;
                Type wrapper = genericDefinition.MakeGenericType(typeArgs);
                // The wrapper factory is compiled once here, at conversion time, and reused on
                // every invocation.
                Func<TNewArgs, TArgs> wrapperFunc = BuildFunc<TNewArgs,TArgs>(wrapper);
                newAction = newArgs =>
                {
                    TArgs pArgs = wrapperFunc(newArgs);
                    Action(pArgs);
                };
            }

            // Key and Order are carried over so the converted action sorts and replaces like the
            // one it came from.
            PropertyInterceptorAction<TNewArgs> action = new PropertyInterceptorAction<TNewArgs>(TargetType, TargetName, Mode, newAction, Order, Key);
            return action;
        }

        /// <summary>
        /// Method used to construct a wrapping function by swapping out a context specific <see cref="PropertyInterceptorArgs" /> by a general one.
        /// </summary>
        public Func<TOldArgs,TNewArgs> BuildFunc<TOldArgs,TNewArgs>(Type realNewArgsType)
        {
            ParameterExpression parmExpr = Expression.Parameter(typeof(TOldArgs), "p0");
            // Without a public constructor taking exactly PropertyInterceptorArgs, ci is null and
            // Expression.New throws. The result must also be convertible to TNewArgs, or
            // Expression.Convert throws.
            ConstructorInfo ci = realNewArgsType.GetConstructor(new Type[] { typeof(PropertyInterceptorArgs) });
            NewExpression newExpr = Expression.New(ci, parmExpr);
            UnaryExpression convertExpr = Expression.Convert(newExpr, typeof(TNewArgs));
            LambdaExpression lambdaExpr = Expression.Lambda(convertExpr, parmExpr);
            Delegate del = lambdaExpr.Compile();
            Func<TOldArgs, TNewArgs> func = (Func<TOldArgs, TNewArgs>)del;
            return func;
        }

        /// <summary>
        /// The <see cref="Action" /> that will be invoked when this interceptor is invoked.
        /// </summary>
        public Action<TArgs> Action { get; protected set; }
    }

    /// <summary>
    /// Provides an abstract class from which all <see cref="PropertyInterceptorAction">PropertyInterceptorActions</see> will subtype.  
    /// <see cref="PropertyInterceptorAttribute">PropertyInterceptorAttributes</see> are used to create instances of subtypes of this type and interception methods are marked with these attributes.
    /// </summary>
    public abstract class PropertyInterceptorAction
    {
        /// <summary>
        /// Converts an interceptor action of this type into one which has a different <see cref="PropertyInterceptorArgs" />.
        /// <remarks>For example converts a PropertyInterceptorAction<MyPropInterceptorArgs> to one of type PropertyInterceptorAction<MyPropInterceptorArgs<MyEntity>></remarks>
        /// </summary>
        /// <typeparam name="TNewArgs">A new type that is either a subtype of the current type or a generic type definition where the type parameters on the generic type are the same as the ones on the current type."/>.</typeparam>
        /// <returns>A new <see cref="PropertyInterceptorAction" /></returns>
        public abstract PropertyInterceptorAction<TArgs> ConvertTo<TArgs>() where TArgs : PropertyInterceptorArgs;

        /// <summary>
        /// Entity type that this interceptor will apply to
        /// </summary>
        public Type TargetType { get; protected set; }

        /// <summary>
        /// Property name (on entity type) that this interceptor will apply to, may be null (or enpty)
        /// </summary>
        public string TargetName { get; protected set; }

        /// <summary>
        /// Since there are two types of gets and two types of sets, this indicates which is to be used for this interceptor
        /// </summary>
        public PropertyInterceptorMode Mode { get; protected set; }

        /// <summary>
        /// The <see cref="PropertyInterceptorArgs" /> type that is used to call this interceptor.
        /// </summary>
        public Type ArgsType { get; protected set; }

        /// <summary>
        /// The object instance type that the interceptor is invoked from
        /// </summary>
        public Type InstanceType { get; protected set; }

        /// <summary>
        /// The type of the 'value' that is used in the property get or set.
        /// </summary>
        public Type ValueType { get; protected set; }

        /// <summary>
        /// Key for this interceptor
        /// </summary>
        public string Key { get; protected set; }

        /// <summary>
        /// A number that positions a particular interceptor in the order of all applicable interceptors
        /// </summary>
        public double Order { get; set; }

        internal static PropertyInterceptorAction<TArgs> BuildInterceptorAction<TArgs>(Type targetType, MethodInfo method, PropertyInterceptorAttribute attribute) where TArgs : PropertyInterceptorArgs
        {
            try
            {
              LambdaExpression lambda = BuildLambda<TArgs>(method, attribute.Mode);
              PropertyInterceptorAction<TArgs> action = ConvertLambdaToInterceptorAction<TArgs>(targetType, method, attribute, lambda);
              return action;
            }
            catch (PropertyInterceptorException) {
              // Exceptions that already carry the method and type prefix are rethrown unchanged so
              // they are not wrapped twice. Any other failure from reflection or expression
              // building is wrapped once.
              throw;
            }
            catch (Exception e)
            {
              throw BuildException(method, e.Message);
            }

        }

        private static LambdaExpression BuildLambda<TArgs>(MethodInfo method, PropertyInterceptorMode mode) where TArgs : PropertyInterceptorArgs
        {
            ParameterInfo[] methodParameters = method.GetParameters();
            // Exactly one parameter is required; zero or several throw.
            if (methodParameters.Length != 1) throw BuildException(method, "Method must have a single parameter");
            LambdaExpression lambda;
            Type methodParmType = methodParameters[0].ParameterType;
            // There are three accepted parameter shapes, tested in this order: a base type of
            // TArgs (called with the args as they are), another IPropertyInterceptorArgs type
            // (called with a wrapper built around the args), or anything else (called with
            // args.Value). An object parameter is excluded from the first branch, so it receives
            // the value rather than the args.
            if (methodParmType != typeof(object) && methodParmType.IsAssignableFrom(typeof(TArgs)))
            {
                // if it takes a parameter (or base type of 'object'), then it is an assignable from TArgs.
                AssertNoReturnType(method);
                lambda = BuildInheritedArgsGetOrSet<TArgs>(method);
            }
            else if (typeof(IPropertyInterceptorArgs).IsAssignableFrom(methodParmType))
            {
                AssertNoReturnType(method);
                // otherwise it must be taking a specialized interceptor arg which must be assignable from TPropInterceptorArgs (which will need to be wrapped)
                Type wrapperType = GetWrappingType(method, typeof(TArgs), methodParmType);
                lambda = BuildWrappedArgsGetOrSet<TArgs>(method, wrapperType);
            }
            else {
                // if it does not take a PropIntererceptorArg subtype then it means that the parameter type must match Value. i.e. it must be a value that is assignable from property type,
                // and the return value must be either assignable from the property type, or it must be void (i.e. in case this is a 'setter))
                Type[] typeInfo = GetInstanceAndValueTypes(typeof(TArgs));
                Type valueType = typeInfo[1];
                // For example, with an int value, a parameter of int or object is accepted and a
                // parameter of string throws.
                if (!methodParmType.IsAssignableFrom(valueType)) {
                    throw BuildException(method, "Method does not have the correct parameter type");
                }

                lambda = BuildSimpleValueGetOrSet<TArgs>(method);
            }
            return lambda;
        }

        private static Type GetWrappingType(MethodInfo method, Type fromType, Type toType)
        {
            try
            {
                // The definition of TArgs is closed over the method parameter's type arguments.
                // For example, TArgs = A<E, V> with a parameter of B<E2, V2> gives A<E2, V2>,
                // which must be assignable to the parameter type. Any failure, such as a
                // non-generic type or an argument count mismatch, is reported as "Cannot coerce".
                Type genericFromType = fromType.GetGenericTypeDefinition();
                Type[] typeArgs = ReflectionFns.GetTypeInfo(toType).GenericTypeArguments;
                Type wrapperType = genericFromType.MakeGenericType(typeArgs);
                if (!toType.IsAssignableFrom(wrapperType))
                {
                    throw BuildException(method, fromType, toType);
                }
                return wrapperType;
            }
            catch
            {
                throw BuildException(method, fromType, toType);
            }
        }

        private static LambdaExpression BuildInheritedArgsGetOrSet<TArgs>(MethodInfo method) where TArgs : PropertyInterceptorArgs
        {
            ParameterExpression argsParmExpr = Expression.Parameter(typeof(TArgs), "p0");
            MethodCallExpression callExpr = BuildCallExpr<TArgs>(argsParmExpr, method, argsParmExpr);
            var callLambda = Expression.Lambda(callExpr, argsParmExpr);
            return callLambda;
        }

        private static LambdaExpression BuildWrappedArgsGetOrSet<TArgs>(MethodInfo method, Type methodParmType) where TArgs : PropertyInterceptorArgs
        {

            ParameterExpression argsParmExpr = Expression.Parameter(typeof(TArgs), "p0");
            // The wrapper needs a public constructor taking exactly PropertyInterceptorArgs. A new
            // wrapper is created around the same args on every invocation.
            ConstructorInfo cinfo = methodParmType.GetConstructor(new Type[] {typeof(PropertyInterceptorArgs)});
            NewExpression newExpr = Expression.New(cinfo, argsParmExpr);
            MethodCallExpression callExpr = BuildCallExpr<TArgs>(argsParmExpr, method, newExpr);
            var callLambda = Expression.Lambda(callExpr, argsParmExpr);
            return callLambda;
        }

        private static LambdaExpression BuildSimpleValueGetOrSet<TArgs>(MethodInfo method) where TArgs : PropertyInterceptorArgs
        {
          var argsParmExpr = Expression.Parameter(typeof (TArgs), "p0");
          // TArgs must expose a member named "Value", and it must be a property, since the cast
          // rejects a field.
          var valueInfo = (PropertyInfo) argsParmExpr.Type.FindPropertyOrField("Value", true);
          Expression valueExpr = Expression.Property(argsParmExpr, valueInfo);
          var methodParmType = method.GetParameters()[0].ParameterType;
          var argsParmType = valueInfo.PropertyType;
          // if needed convert the args value type to the method's parameter type.
          if (methodParmType != argsParmType)
          {
            if (methodParmType.IsAssignableFrom(argsParmType))
            {
              // A widening convert, for example an int Value boxed to an object parameter.
              valueExpr = Expression.Convert(valueExpr, methodParmType);
            }
            else
            {
              throw BuildException(method,
                "Unable to convert property type: " + argsParmType +
                " to parameter type: " + methodParmType);
            }
          }

          Expression callExpr = BuildCallExpr<TArgs>(argsParmExpr, method, valueExpr);
          LambdaExpression callLambda;
          var methodReturnType = method.ReturnType;
          // A void method only observes the value. A method with a return value has its result
          // written back into args.Value, which lets it replace the value being read or written.
          if (methodReturnType == typeof (void))
          {
            callLambda = Expression.Lambda(callExpr, argsParmExpr);
          }
          else
          {
            if (methodReturnType != argsParmType)
            {
              // The return type must be a base of the property type. The convert back is then a
              // downcast that is checked when it runs. For example, a method returning object for
              // an int property unboxes, and it throws InvalidCastException if the returned object
              // is not an int.
              if (methodReturnType.IsAssignableFrom(argsParmType))
              {
                callExpr = Expression.Convert(callExpr, argsParmType);
              }
              else
              {
                throw BuildException(method,
                  "Unable to convert method return type: " + methodReturnType +
                  " to property type: " + argsParmType);
              }
            }
            // GetSetMethod returns only a public setter. If Value has none, Expression.Call fails,
            // and that failure surfaces wrapped as a PropertyInterceptorException.
            var setMethodInfo = valueInfo.GetSetMethod();

            MethodCallExpression setCallExpr = Expression.Call(argsParmExpr, setMethodInfo, callExpr);
            callLambda = Expression.Lambda(setCallExpr, argsParmExpr);
          }
          return callLambda;
        }

        private static PropertyInterceptorAction<TArgs> ConvertLambdaToInterceptorAction<TArgs>(Type targetType, MethodInfo method, PropertyInterceptorAttribute attr, LambdaExpression lambda) where TArgs : PropertyInterceptorArgs
        {
            try
            {
                Delegate d = lambda.Compile();
                // Every lambda built here has one TArgs parameter and a void body: either a void
                // method call or a call to the Value setter. So Expression.Lambda infers
                // Action<TArgs> and this cast holds. A method that returns a value in the args
                // branches would produce a Func and fail here, which is why those branches require
                // a void return.
                Action<TArgs> action = (Action<TArgs>)d;
                PropertyInterceptorAction<TArgs> newAction = new PropertyInterceptorAction<TArgs>(targetType, action, method, attr);
                return newAction;
            }
            catch (Exception e)
            {
                throw BuildException(method, e.Message);
            }
        }

        private static MethodCallExpression BuildCallExpr<TArgs>(Expression tArgsExpr, MethodInfo method, Expression valueExpr)
        {
            MethodCallExpression methodCallExpr;
            // A static method receives only the argument. An instance method is invoked on
            // args.Instance.
            if (method.IsStatic)
            {
                methodCallExpr = Expression.Call(method, valueExpr);
            }
            else
            {
                Expression methodOwnerExpr = GetTypedInstanceExpr<TArgs>(tArgsExpr, method);
                // This is just a bit confusing because here we have a MethodInfo which:
                // is that var that we are actually calling, and  argsExpr is the expr that points
                // to a PropertyInterceptorArgs which actually has that method
                methodCallExpr = Expression.Call(methodOwnerExpr, method, valueExpr);
            }
            return methodCallExpr;
        }

        private static Expression GetTypedInstanceExpr<TArgs>(Expression tArgsExpr, MethodInfo method)
        {
            MemberExpression instanceExpr = GetPropertyInstanceExpr<TArgs>(tArgsExpr);
            Type instanceType = ((PropertyInfo)instanceExpr.Member).PropertyType;
            // The method may be declared on a base type or a subtype of the Instance property
            // type. Convert to a subtype is checked when the call runs. Unrelated declaring types
            // can only be used through static methods.
            if (method.DeclaringType != instanceType)
            {
                if (!instanceType.IsAssignableFrom(method.DeclaringType) && ! method.DeclaringType.IsAssignableFrom(instanceType))
                {
                    string message = string.Format("This method must be be declared static (Shared in VB) - unless it is implemented on type: '{0}' or one of its subtypes", instanceType);
                    throw BuildException(method, message);
                }
                return Expression.Convert(instanceExpr, method.DeclaringType);
            }
            else
            {
                return instanceExpr;
            }
        }

        private static MemberExpression GetPropertyInstanceExpr<TArgs>(Expression tArgsExpr)
        {
            // TArgs must expose a member named "Instance", and it must be a property.
            var instanceInfo = (PropertyInfo)typeof(TArgs).FindPropertyOrField("Instance", true);
            MemberExpression instanceExpr = Expression.Property(tArgsExpr, instanceInfo);
            return instanceExpr;
        }

        internal static Type[] GetInstanceAndValueTypes(Type argsType)
        {
            // Walks up the base types until it reaches a closed PropertyInterceptorArgs<,>, then
            // returns its two type arguments as [instance type, value type]. For example, MyArgs :
            // PropertyInterceptorArgs<Customer, string> gives [Customer, string]. If the chain
            // runs out, it returns [object, object].
            while ( true ) {
                if (argsType == null)
                {
                    // probably not possible since this is it would not be a PropertyInterceptorArgs unless it had the type parameters set
                    // but keep this code just in case.
                    return new Type[] { typeof(object), typeof(object) };
                }
                if (!ReflectionFns.GetTypeInfo(argsType).IsGenericType)
                {
                    // unlikely since PropertyInterceptorArgs decscends from PropertyInterceptorArgs<TEntity, TValue> - but never know.
                    argsType = ReflectionFns.GetTypeInfo(argsType).BaseType;
                    continue;
                }
                else if (argsType.GetGenericTypeDefinition() != typeof(PropertyInterceptorArgs<,>))
                {
                    argsType = ReflectionFns.GetTypeInfo(argsType).BaseType;
                    continue;
                }
                break;
            }
            Type[] types = ReflectionFns.GetTypeInfo(argsType).GenericTypeArguments;
            return types;
        }

        private static void AssertNoReturnType(MethodInfo method)
        {
            if (method.ReturnType != typeof(void)) {
                throw BuildException(method, "Interceptor methods that take an argument that implements PropertyInterceptorArgs cannot have a return value; i.e. must have a 'void' return type.");
            }
        }

        private static Exception BuildException(MethodInfo method, Type fromType, Type toType)
        {
            string message = string.Format("Cannot coerce '{0}' into '{1}'", fromType.ToString(), toType.ToString());
            return BuildException(method, message);
        }

        private static Exception BuildException(MethodInfo method, string message)
        {
            string theMessage = "Unable to construct a PropertyInterceptorAction for method: '{0}' in type '{1}'. ";
            // The message reads as "Unable to construct ... for method: 'M' in type 'T'. "
            // followed by the specific reason.
            theMessage = String.Format(theMessage, method.Name, method.DeclaringType) + message;
            return new PropertyInterceptorException(theMessage);
        }
    }

    /// <summary>
    /// Provides an abstract base class from which all <see cref="PropertyInterceptorAttribute" />s are subTypes.
    /// </summary>
    public abstract class PropertyInterceptorAttribute : Attribute
    {
        /// <summary>
        /// Protected constructor.  The <see cref="TargetName" /> will be set to null so apply to all <see cref="PropertyInterceptorArgs.PropertyName" />s that use this mode."/>.
        /// </summary>
        /// <param name="mode"></param>
        protected PropertyInterceptorAttribute(PropertyInterceptorMode mode)
        {
            // TargetName stays null, which matches every property for this mode.
            Mode = mode;
        }

        /// <summary>
        /// You can specify a <see cref="TargetName" /> to only apply to <see cref="PropertyInterceptorArgs.PropertyName" /> property values that match a specific name.  This overload will apply
        /// for the mode specified.
        /// </summary>
        /// <param name="targetName">Will only be applied when the <see cref="PropertyInterceptorArgs.PropertyName" /> equals this name (when using the specified <see cref="Mode" />)."/></param>
        /// <param name="mode">The mode to be used when applying this interceptor.</param>
        protected PropertyInterceptorAttribute(string targetName, PropertyInterceptorMode mode)
        {
            TargetName = targetName;
            Mode = mode;
        }

        /// <summary>
        /// Type of the instance that will be associated with a particular interceptor method through this attribute 
        /// instance. <PropertyInterceptorArgs.Instance.GetType()>"/>.
        /// </summary>
        public Type TargetType { get; set; }

        /// <summary>
        /// If supplied, this will restrict this interceptor to those that have a <see cref="PropertyInterceptorArgs.PropertyName" /> 
        /// that mtaches this name.
        /// </summary>
        public string TargetName { get; private set; }

        /// <summary>
        /// You can supply your own key when creating an interceptor attribute - this is usually only done
        /// so that you can replace an interceptor by virtue of using this method to register a new <see cref="PropertyInterceptorAction" />.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Used to change the relative order of an <see cref="PropertyInterceptorAction" />.
        /// </summary>
        public double Order { get; set; }

        /// <summary>
        /// Specifies when this interceptor should be invoked.
        /// </summary>
        public PropertyInterceptorMode Mode { get; protected set; }
    }

    /// <summary>
    /// Indicates that the attributed method should be invoked BEFORE a property is retrieved.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class BeforeGetAttribute : PropertyInterceptorAttribute
    {
        /// <summary>
        /// Constructor that does not specify a specific property name; i.e. this interceptor will apply when any property
        /// on an instance of the specified <see cref="TargetType" />  is retrieved.
        /// </summary>
        public BeforeGetAttribute() : this(null)
        {

        }

        /// <summary>
        /// Constructor that specifies a specific property name when this interceptor should apply; i.e. this interceptor will only apply when 
        /// a specific property on an instance of the specified <see cref="TargetType" />  is retrieved.
        /// </summary>
        /// <param name="targetName">The property name to which this interceptor will apply.</param>
        public BeforeGetAttribute(string targetName) : base(targetName, PropertyInterceptorMode.BeforeGet)
        {

        }
    }

    /// <summary>
    /// Indicates that the attributed method should be invoked AFTER a property is retrieved.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class AfterGetAttribute : PropertyInterceptorAttribute
    {
        /// <summary>
        /// Constructor that does not specify a specific property name; i.e. this interceptor will apply when any property
        /// on an instance of the specified <see cref="TargetType" />  is retrieved.
        /// </summary>
        public AfterGetAttribute() : this(null)
        {

        }

        /// <summary>
        /// Constructor that specifies a specific property name when this interceptor should apply; i.e. this interceptor will only apply when 
        /// a specific property on an instance of the specified <see cref="TargetType" />  is retrieved.
        /// </summary>
        /// <param name="targetName">The property name to which this interceptor will apply.</param>
        public AfterGetAttribute(string targetName) : base(targetName, PropertyInterceptorMode.AfterGet)
        {

        }
    }

    /// <summary>
    /// Indicates that the attributed method should be invoked BEFORE a property is set - but AFTER the 'IsBeforeSettable' is set to 'true'. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class BeforeSetAttribute : PropertyInterceptorAttribute
    {
        /// <summary>
        /// Constructor that does not specify a specific property name; i.e. this interceptor will apply when any property
        /// on an instance of the specified <see cref="TargetType" />  is retrieved.
        /// </summary>
        public BeforeSetAttribute() : this(null) {

        }

        /// <summary>
        /// Constructor that specifies a specific property name when this interceptor should apply; i.e. this interceptor will only apply when 
        /// a specific property on an instance of the specified <see cref="TargetType" />  is retrieved.
        /// </summary>
        /// <param name="targetName">The property name to which this interceptor will apply.</param>
        public BeforeSetAttribute(string targetName) : base(targetName, PropertyInterceptorMode.BeforeSet)
        {

        }
    }

    /// <summary>
    /// Indicates that the attributed method should be invoked AFTER a property is set - but BEFORE the 'IsAfterSettable' is set to 'true'. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class AfterSetAttribute : PropertyInterceptorAttribute
    {
        /// <summary>
        /// Constructor that does not specify a specific property name; i.e. this interceptor will apply when any property
        /// on an instance of the specified <see cref="TargetType" />  is retrieved.
        /// </summary>
        public AfterSetAttribute() : this(null)
        {

        }

        /// <summary>
        /// Constructor that specifies a specific property name when this interceptor should apply; i.e. this interceptor will only apply when 
        /// a specific property on an instance of the specified <see cref="TargetType" />  is set.
        /// </summary>
        /// <param name="targetName">The property name to which this interceptor will apply.</param>
        public AfterSetAttribute(string targetName) : base(targetName, PropertyInterceptorMode.AfterSet)
        {

        }
    }
}

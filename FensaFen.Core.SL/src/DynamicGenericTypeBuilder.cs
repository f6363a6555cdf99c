/*
 * Generates, at run time, a public generic class with one type parameter per property name and
 * then closes it over the supplied property types. CreateType runs the builders in a fixed order:
 * assembly, module, type, generic parameters T0…Tn-1, private fields typed by those parameters, a
 * parameterless constructor, a constructor taking every value in order, and get/set properties.
 * The field list is created once and shared by index with the constructor and property builders,
 * so field i, constructor argument i+1 and property i all refer to the same name and type
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace FensaFen.Core
{
    internal static class DynamicGenericTypeBuilder
    {
        public static Type CreateType(DynamicTypeInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Each call defines a new assembly in the current domain, so two calls with equal info
            // give two distinct, unrelated types.
            var asmBuilder = BuildAssembly(info);
            var modBuilder = BuildModule(info, asmBuilder);
            var typBuilder = BuildType(info, modBuilder);
            var parameterBuilders = BuildGenericParameters(info, typBuilder);
            // BuildFields is a lazy iterator; ToList runs it exactly once, so every field is
            // defined before any IL refers to it and the list can be indexed.
            var fieldBuilders = BuildFields(info, typBuilder, parameterBuilders).ToList();
            BuildEmptyCtor(info, typBuilder);
            BuildCtor(info, typBuilder, fieldBuilders, parameterBuilders);
            BuildProperties(info, typBuilder, fieldBuilders, parameterBuilders);
            var newType = typBuilder.CreateType();
            // The generic parameters are bound to PropertyTypes in order, so PropertyTypes must
            // have the same count as PropertyNames, or MakeGenericType throws.
            var closedType = newType.MakeGenericType(info.PropertyTypes.ToArray());

            return closedType;
        }

        private static AssemblyBuilder BuildAssembly(DynamicTypeInfo info)
        {
            var domain = Thread.GetDomain();
            var assemblyName = new AssemblyName();
            assemblyName.Name = info.DynamicTypeName + InternalFns.DynamicAssemblyNameSuffix;
            // With AssemblyBuilderAccess.Run the assembly exists only in memory and cannot be
            // saved.
            var asmBuilder = domain.DefineDynamicAssembly(assemblyName,  AssemblyBuilderAccess.Run);
            return asmBuilder;
        }

        private static ModuleBuilder BuildModule(DynamicTypeInfo info, AssemblyBuilder asmBuilder)
        {
            var modBuilder = asmBuilder.DefineDynamicModule("DynamicAnonTypeModule_" + info.TypeName);
            return modBuilder;
        }

        private static TypeBuilder BuildType(DynamicTypeInfo info, ModuleBuilder modBuilder)
        {
            var typBuilder = modBuilder.DefineType(info.DynamicTypeName, TypeAttributes.Public | TypeAttributes.BeforeFieldInit | TypeAttributes.AutoClass, typeof(object));
            return typBuilder;
        }

        private static GenericTypeParameterBuilder[] BuildGenericParameters(DynamicTypeInfo info, TypeBuilder typBuilder)
        {
            // Three property names give the parameters T0, T1 and T2; zero names give an empty
            // array.
            var genericParameterNames = Enumerable.Range(0, info.PropertyNames.Count).Select(i => "T" + i).ToArray();
            var parameterBuilders = typBuilder.DefineGenericParameters(genericParameterNames);
            return parameterBuilders;
        }

        private static void BuildCtor(DynamicTypeInfo info, TypeBuilder typBuilder, List<FieldBuilder> fieldBuilders, GenericTypeParameterBuilder[] parameterBuilders)
        {
            // Add a constructor
            var parameters = parameterBuilders;
            // The constructor's parameter types are the generic parameters themselves, so the
            // signature is (T0, T1, …, Tn-1).
            var ctor = typBuilder.DefineConstructor(MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, parameters);
            var ctorIL = ctor.GetILGenerator();

            // Add constructor code - this will call object's constructor and then set the fields from the values passed in.
            ctorIL.Emit(OpCodes.Ldarg_0);
            var objCtor = typeof(object).GetConstructor(Type.EmptyTypes);
            ctorIL.Emit(OpCodes.Call, objCtor);
            // Argument 0 is the instance being built, so field i receives argument i+1.
            for (byte i = 0; i < info.PropertyNames.Count; i++)
            {
                ctorIL.Emit(OpCodes.Ldarg_0);
                if (i == 0)
                {
                    // The first three values use the short ldarg.1 to ldarg.3 forms, which take no
                    // operand.
                    ctorIL.Emit(OpCodes.Ldarg_1);
                }
                else if (i == 1)
                {
                    ctorIL.Emit(OpCodes.Ldarg_2);
                }
                else if (i == 2)
                {
                    ctorIL.Emit(OpCodes.Ldarg_3);
                }
                else
                {
                    // From the fourth value on, the index is given explicitly; for example, i = 3
                    // loads argument 4.
                    ctorIL.Emit(OpCodes.Ldarg_S, i + 1);
                }

                // This relies on fieldBuilders being in the same order as PropertyNames.
                ctorIL.Emit(OpCodes.Stfld, fieldBuilders[i]);
            }
            ctorIL.Emit(OpCodes.Ret);
        }

        private static void BuildEmptyCtor(DynamicTypeInfo info, TypeBuilder typBuilder)
        {
            // Add a constructor
            var ctor = typBuilder.DefineConstructor(MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, new Type[0]);
            var ctorIL = ctor.GetILGenerator();

            // Add constructor code - this will call object's constructor.
            ctorIL.Emit(OpCodes.Ldarg_0);
            var objCtor = typeof(object).GetConstructor(Type.EmptyTypes);
            ctorIL.Emit(OpCodes.Call, objCtor);
            ctorIL.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// For each name, this defines a property typed by parameter i, whose getter and setter
        /// read and write field i.
        /// </summary>
        private static void BuildProperties(DynamicTypeInfo info, TypeBuilder typBuilder, List<FieldBuilder> fieldBuilders, GenericTypeParameterBuilder[] parameterBuilders)
        {
            for (int i = 0; i < info.PropertyNames.Count; i++)
            {
                // Build a public property w/ both' get' and 'set'
                PropertyBuilder propBuilder = typBuilder.DefineProperty(info.PropertyNames[i], PropertyAttributes.None, parameterBuilders[i], null);

                // Build "Get" method.
                MethodBuilder getMethod = typBuilder.DefineMethod(
                    "get_" + info.PropertyNames[i],
                    MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig,
                    parameterBuilders[i],
                    null);

                var methIL = getMethod.GetILGenerator();
                methIL.Emit(OpCodes.Ldarg_0);
                // The getter loads field i from the instance passed as argument 0.
                methIL.Emit(OpCodes.Ldfld, fieldBuilders[i]);
                methIL.Emit(OpCodes.Ret);
                propBuilder.SetGetMethod(getMethod);

                // Build "Set" method
                MethodBuilder setMethod = typBuilder.DefineMethod(
                    "set_" + info.PropertyNames[i],
                    MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig,
                    typeof(void),
                    new Type[] { fieldBuilders[i].FieldType });

                var setIL = setMethod.GetILGenerator();
                setIL.Emit(OpCodes.Ldarg_0);
                setIL.Emit(OpCodes.Ldarg_1);
                setIL.Emit(OpCodes.Stfld, fieldBuilders[i]);
                setIL.Emit(OpCodes.Ret);
                propBuilder.SetSetMethod(setMethod);
            }
        }

        private static IEnumerable<FieldBuilder> BuildFields(DynamicTypeInfo info, TypeBuilder typBuilder, GenericTypeParameterBuilder[] parameterBuilders)
        {
            var propertyCount = info.PropertyNames.Count;
            for (int i = 0; i < propertyCount; i++)
            {
                // Field i is named with a leading underscore before PropertyNames[i] and is typed
                // Ti, which matches the constructor parameter and property at the same index.
                yield return typBuilder.DefineField("_" + info.PropertyNames[i], parameterBuilders[i],  FieldAttributes.Private | FieldAttributes.InitOnly);
            }
        }
    }
}

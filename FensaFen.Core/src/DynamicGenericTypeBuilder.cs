/*
 * Emits at runtime a generic class derived from DynamicTypeBase with one generic parameter, one
 * private init-only backing field and one public get/set property per entry in info.PropertyNames,
 * plus a parameterless constructor and one taking every property value in order. CreateType runs
 * the steps in a fixed order: assembly, module, type, generic parameters, fields, constructors,
 * properties, then bakes the type and closes it over info.PropertyTypes. The constructor and the
 * properties index the same list of fields by position, so position i always pairs name i,
 * parameter Ti and field i. The assembly can also be written to disk.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Threading;

namespace FensaFen.Core {

  internal static class DynamicGenericTypeBuilder {

    public static Type CreateType(DynamicTypeInfo info) {
      if (info == null) throw new ArgumentNullException("info");
      var assemblyBuilder = BuildAssembly(info);
      var moduleBuilder = BuildModule(info, assemblyBuilder);
      var typeBuilder = BuildType(info, moduleBuilder);
      var paramBuilders = BuildGenericParameters(info, typeBuilder);
      // ToList enumerates the lazy BuildFields iterator exactly once; enumerating it again would
      // call DefineField again and add duplicate fields.
      var fieldBuilders = BuildFields(info, typeBuilder, paramBuilders).ToList();
      BuildEmptyCtor(info, typeBuilder);
      BuildCtor(info, typeBuilder, fieldBuilders, paramBuilders);
      BuildProperties(info, typeBuilder, fieldBuilders, paramBuilders);
      var createdType = CreateType(typeBuilder);
      // Closes the generic definition over the real property types, e.g. properties Name:string
      // and Age:int give T0=string, T1=int; PropertyTypes must have as many entries as
      // PropertyNames.
      var returnedType = createdType.MakeGenericType(info.PropertyTypes.ToArray());

      if (info.DynamicTypeShouldSave) {
        // saving must occur after type creation.
        assemblyBuilder.Save(assemblyBuilder.GetName().Name + ".dll");
      }

      return returnedType;
    }

    private static Type CreateType(TypeBuilder typeBuilder) {
      var type = typeBuilder.CreateType();
      return type;
    }

    private static AssemblyBuilder BuildAssembly(DynamicTypeInfo info) {
      var asmName = new AssemblyName();
      // The saved file name is derived from this name plus ".dll".
      asmName.Name = info.DynamicTypeName + "_FensaFen";

      var domain = Thread.GetDomain();

      AssemblyBuilder asmBuilder;
      // RunAndSave is required for the later Save call; when a directory is given, the file is
      // written there.
      if (info.DynamicTypeShouldSave) {
        if (string.IsNullOrEmpty(info.DynamicTypeFileDirectory)) {
          asmBuilder = domain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.RunAndSave);
        } else {
          asmBuilder = domain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.RunAndSave, info.DynamicTypeFileDirectory);
        }
      } else {
        asmBuilder = domain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);
      }
      DynamicAssemblyResolver.Register(asmBuilder);
      return asmBuilder;
    }

    private static ModuleBuilder BuildModule(DynamicTypeInfo info, AssemblyBuilder asmBuilder) {
      ModuleBuilder modBuilder;
      if (info.DynamicTypeShouldSave) {
        // When saving, the module is bound to the same file name as the assembly, so Save writes
        // everything into that single .dll.
        modBuilder = asmBuilder.DefineDynamicModule("DynamicAnonTypeModule_" + info.TypeName, asmBuilder.GetName().Name + ".dll");
      } else {
        modBuilder = asmBuilder.DefineDynamicModule("DynamicAnonTypeModule_" + info.TypeName);
      }
      return modBuilder;
    }

    private static TypeBuilder BuildType(DynamicTypeInfo info, ModuleBuilder modBuilder) {
      // Deriving from DynamicTypeBase gives generated instances its value-based Equals and
      // GetHashCode.
      var typBuilder = modBuilder.DefineType(
                info.DynamicTypeName,
                TypeAttributes.Public | TypeAttributes.BeforeFieldInit | TypeAttributes.AutoClass,
                typeof(DynamicTypeBase));

      return typBuilder;
    }

    private static GenericTypeParameterBuilder[] BuildGenericParameters(DynamicTypeInfo info, TypeBuilder typBuilder) {
      // Property names only supply the count; parameters are named by position, e.g. three
      // properties yield T0, T1, T2.
      var paramNames = info.PropertyNames.Select((name, i) => "T" + i).ToArray();
      var paramBuilders = typBuilder.DefineGenericParameters(paramNames);
      return paramBuilders;
    }

    private static void BuildCtor(DynamicTypeInfo info, TypeBuilder typBuilder, 
      List<FieldBuilder> fieldBuilders, GenericTypeParameterBuilder[] parameterBuilders) {

      // GenericTypeParameterBuilder derives from Type, so the array converts directly; the
      // constructor takes one argument per property, typed by the matching generic parameter.
      var ptypes = (Type[])parameterBuilders;
      var ctorBuilder = typBuilder.DefineConstructor(
          MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
          CallingConventions.Standard,
          ptypes
      );

      var ilGen = ctorBuilder.GetILGenerator();

      // Runs DynamicTypeBase's parameterless constructor on this before any field is assigned.
      ilGen.Emit(OpCodes.Ldarg_0);
      var objectCtorInfo = typeof(DynamicTypeBase).GetConstructor(new Type[] { });
      ilGen.Emit(OpCodes.Call, objectCtorInfo);

      // Argument 0 is this, so property i comes from argument i+1; the first three use the short
      // Ldarg_1..Ldarg_3 forms, later ones Ldarg_S, e.g. i=4 loads argument 5.
      for (byte i = 0; i < info.PropertyNames.Count; i++) {
        ilGen.Emit(OpCodes.Ldarg_0);
        if (i == 0) {
          ilGen.Emit(OpCodes.Ldarg_1);
        } else if (i == 1) {
          ilGen.Emit(OpCodes.Ldarg_2);
        } else if (i == 2) {
          ilGen.Emit(OpCodes.Ldarg_3);
        } else {
          ilGen.Emit(OpCodes.Ldarg_S, (byte)(i + 1));
        }
        // Assigning the init-only field is permitted here because it happens inside a constructor.
        ilGen.Emit(OpCodes.Stfld, fieldBuilders[i]);
      }
      ilGen.Emit(OpCodes.Ret);
    }

    private static void BuildEmptyCtor(DynamicTypeInfo info, TypeBuilder typBuilder) {
      // Parameterless constructor; the backing fields keep their default values.
      var ctorBuilder = typBuilder.DefineConstructor(
          MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
          CallingConventions.Standard,
          new Type[0]
      );

      var ilGen = ctorBuilder.GetILGenerator();

      ilGen.Emit(OpCodes.Ldarg_0);
      var objectCtorInfo = typeof(object).GetConstructor(new Type[] { });
      ilGen.Emit(OpCodes.Call, objectCtorInfo);
      ilGen.Emit(OpCodes.Ret);
    }

    private static void BuildProperties(DynamicTypeInfo info, TypeBuilder typBuilder, 
      List<FieldBuilder> fieldBuilders, GenericTypeParameterBuilder[] parameterBuilders) {

      // Empty parameter list, so the properties are plain properties rather than indexers.
      var ptypes = (Type[])Type.EmptyTypes;
      var propTypes = parameterBuilders;

      var n = info.PropertyNames.Count;
      for (var i = 0; i < n; i++) {
        // Property i is typed by generic parameter Ti, so its concrete type is fixed only when the
        // definition is closed.
        var pb = typBuilder.DefineProperty(
          info.PropertyNames[i],
          PropertyAttributes.HasDefault,
          propTypes[i],
          ptypes);

        // define the 'get'
        var getBuilder = typBuilder.DefineMethod(
          "get_" + info.PropertyNames[i],
          MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig,          
          propTypes[i],
          ptypes);

        var ilGen = getBuilder.GetILGenerator();
        ilGen.Emit(OpCodes.Ldarg_0);
        // The getter returns backing field i of this.
        ilGen.Emit(OpCodes.Ldfld, fieldBuilders[i]);
        ilGen.Emit(OpCodes.Ret);
        pb.SetGetMethod(getBuilder);

        // define the 'set'
        var setBuilder = typBuilder.DefineMethod(
          "set_" + info.PropertyNames[i],
          MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig,          
          typeof(void),
          new Type[] { fieldBuilders[i].FieldType });

        // The setter stores its single argument into the same backing field the getter reads.
        ilGen = setBuilder.GetILGenerator();
        ilGen.Emit(OpCodes.Ldarg_0);
        ilGen.Emit(OpCodes.Ldarg_1);
        ilGen.Emit(OpCodes.Stfld, fieldBuilders[i]);
        ilGen.Emit(OpCodes.Ret);
        pb.SetSetMethod(setBuilder);
      }

    }

    /// <summary>
    /// Lazy iterator: each enumeration defines a new set of fields named "_" plus the property
    /// name, which is why the caller materializes it once.
    /// </summary>
    private static IEnumerable<FieldBuilder> BuildFields(DynamicTypeInfo info, TypeBuilder typBuilder, GenericTypeParameterBuilder[] parameterBuilders) {
      var propTypes = (Type[])parameterBuilders;
      var n = info.PropertyNames.Count;
      for (var i = 0; i < n; i++) {
        yield return typBuilder.DefineField("_" + info.PropertyNames[i], propTypes[i],
            FieldAttributes.InitOnly | FieldAttributes.Private);
      }
    }

  }
}

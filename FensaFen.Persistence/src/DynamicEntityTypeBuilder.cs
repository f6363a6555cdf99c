using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using FensaFen.Util;

namespace FensaFen.Persistence {
  /// <summary>
  /// Defines methods for creating dynamic <see cref="EntityTypeInfo" />.
  /// </summary>
  public static class DynamicEntityTypeBuilder {
    internal static string QualifiedTypePattern {
      get { return "{0}, {0}_FensaFen, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null"; }
    }

    /// <summary>
    /// Raised when a dynamic entity type is created.
    /// </summary>
    public static event EventHandler<DynamicEntityTypeCreatedEventArgs> DynamicEntityTypeCreated;


    /// <summary>
    /// Creates a dynamic <see cref="EntityTypeInfo" /> object and associated
    /// <see cref="DynamicTypeKey" /> for the specified <paramref name="pDataSourceKeyName" />.
    /// </summary>
    /// <param name="pDynamicTypeKey">Name of the dynamic type.</param>
    /// <param name="pDataSourceKeyName">Name of the underlying data source the 
    /// type will bind to.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Thrown if a dynamic type with the same key 
    /// name already exists.</exception>
    public static Type CreateType(string pDynamicTypeKey, string pDataSourceKeyName) {
      var info = new EntityTypeInfo(pDynamicTypeKey, pDataSourceKeyName);
      return CreateType(info);
    }

    /// <summary>
    /// Creates a dynamic <see cref="EntityTypeInfo" /> object and associated
    /// <see cref="DynamicTypeKey" /> for the specified <paramref name="pDataSourceKeyName" /> with
    /// the specified primary key column names.
    /// </summary>
    /// <param name="pDynamicTypeKey">Name of the dynamic type.</param>
    /// <param name="pDataSourceKeyName">Name of the underlying data source the 
    /// type will bind to.</param>
    /// <param name="pPrimaryKeyColumnNames">Array of names that comprise the 
    /// dynamic type key</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Thrown if a dynamic type with the same key 
    /// name already exists.</exception>
    public static Type CreateType(string pDynamicTypeKey, string pDataSourceKeyName, 
        params string[] pPrimaryKeyColumnNames) {
      var info = new EntityTypeInfo(pDynamicTypeKey, pDataSourceKeyName, pPrimaryKeyColumnNames);
      return CreateType(info);      
    }

    /// <summary>
    /// Creates a dynamic <see cref="EntityTypeInfo" /> object and associated
    /// <see cref="DynamicTypeKey" /> for the specified <paramref name="pDataSourceKeyName" /> with
    /// the specified primary key column indices.
    /// </summary>
    /// <param name="pDynamicTypeKey">Name of the dynamic type.</param>
    /// <param name="pDataSourceKeyName">Name of the underlying data source the 
    /// type will bind to.</param>
    /// <param name="pPrimaryKeyColumnIndices">Array of column indices that 
    /// comprise the dynamic type key</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Thrown if a dynamic type with the same key 
    /// name already exists.</exception>
    public static Type CreateType(string pDynamicTypeKey, string pDataSourceKeyName, 
        params int[] pPrimaryKeyColumnIndices) {
      var info = new EntityTypeInfo(pDynamicTypeKey, pDataSourceKeyName, pPrimaryKeyColumnIndices);
      return CreateType(info);      
    }

    /// <summary>
    /// Creates a dynamic <see cref="EntityTypeInfo" /> object and associated
    /// <see cref="DynamicTypeKey" /> for the specified data source and schema.
    /// </summary>
    /// <param name="pDynamicTypeKey">Name of the dynamic type.</param>
    /// <param name="pDataSourceKeyName">Name of the underlying data source the 
    /// type will bind to.</param>
    /// <param name="pTemplateDataTable">A data table to be used as a template 
    /// for the dynamic type's schema.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Thrown if a dynamic type with the same key 
    /// name already exists.</exception>
    public static Type CreateType(string pDynamicTypeKey, string pDataSourceKeyName, 
        DataTable pTemplateDataTable) {
      var info = new EntityTypeInfo(pDynamicTypeKey, pDataSourceKeyName, pTemplateDataTable);
      return CreateType(info);
    }

    /// <summary>
    /// Creates a dynamic <see cref="EntityTypeInfo" /> object and associated
    /// <see cref="DynamicTypeKey" /> for the specified data source, schema, and mapping.
    /// </summary>
    /// <param name="pDynamicTypeKey">Name of the dynamic type.</param>
    /// <param name="pDataSourceKeyName">Name of the underlying data source the 
    /// type will bind to.</param>
    /// <param name="pTemplateDataTable">A data table to be used as a template 
    /// for the dynamic type's schema.</param>
    /// <param name="pTableMappingInfo">Information that defines mappings between 
    /// an underlying data source table column names and the dynamic type's 
    /// properties.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Thrown if a dynamic type with the same key 
    /// name already exists.</exception>
    public static Type CreateType(string pDynamicTypeKey, string pDataSourceKeyName, 
        DataTable pTemplateDataTable, TableMappingInfo pTableMappingInfo) {
      var info = new EntityTypeInfo(
          pDynamicTypeKey, pDataSourceKeyName, pTemplateDataTable, pTableMappingInfo);
      return CreateType(info);
    }

    /// <summary>
    /// Create a dynamic <see cref="EntityTypeInfo" /> object and associated
    /// <see cref="DynamicTypeKey" /> from the provided information
    /// </summary>
    /// <param name="pInfo">Instance of <see cref="EntityTypeInfo" /> containing initialization
    /// information.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Thrown if a dynamic type with the same 
    /// name already exists.</exception>
    public static Type CreateType(EntityTypeInfo pInfo) {
      // The authorization check runs before the null check, so an unauthorized caller fails here
      // even when pInfo is null.
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.DynamicTypes);

      if (pInfo == null) {
        throw new ArgumentNullException("pInfo");
      }

      // Duplicate keys are rejected before any assembly is emitted. The check and the later
      // UpdateMap are not locked together, so two concurrent calls with the same key can both pass
      // this point.
      if (EntityTypeInfo.GetByDynamicTypeKey(pInfo.DynamicTypeKey) != null) {
        throw new ArgumentException("Dynamic Type: " + pInfo.DynamicTypeKey + " already exists");
      }      

      // Each type gets its own run-only dynamic assembly in the current domain. That assembly
      // cannot be saved to disk, and it stays loaded for the life of the domain.
      var domain = Thread.GetDomain();

      AssemblyName assemblyName = new AssemblyName();
      // The suffix must match QualifiedTypePattern, or name-based resolution of the generated type
      // will not find this assembly.
      assemblyName.Name = pInfo.DynamicTypeKey + "_FensaFen";
      AssemblyBuilder assemblyBulder = domain.DefineDynamicAssembly(
          assemblyName,  AssemblyBuilderAccess.Run);

      ModuleBuilder moduleBuilder = assemblyBulder.DefineDynamicModule("DynamicEntityModule_" + pInfo.DynamicTypeKey);

      // The type is public and derives from DynamicEntity, and its name is exactly the dynamic
      // type key. The key therefore has to be a valid type name for DefineType.
      TypeBuilder tb = moduleBuilder.DefineType(
          pInfo.DynamicTypeKey, 
          TypeAttributes.Public |
          TypeAttributes.AutoClass |          
          TypeAttributes.BeforeFieldInit, 
          typeof(DynamicEntity));

      // Set custom attributes
      Type[] constructorParams = new Type[] { typeof(String) };
      ConstructorInfo attributeInfo = typeof(DataSourceKeyNameAttribute).GetConstructor(constructorParams);

      var attBuilder = new CustomAttributeBuilder(attributeInfo, new object[] { pInfo.DataSourceKeyName });
      tb.SetCustomAttribute(attBuilder);

      constructorParams = new Type[0];
      attributeInfo = typeof(SerializableAttribute).GetConstructor(constructorParams);
      attBuilder = new CustomAttributeBuilder(attributeInfo, new object[0]);
      tb.SetCustomAttribute(attBuilder);

      // Define constructor.
      Type[] actualConstructorParams = new [] { typeof(DataRowBuilder) };
      // FamANDAssem | Family combine into FamORAssem, so the constructor is protected internal. It
      // takes a DataRowBuilder, the signature a DataTable row factory expects.
      ConstructorBuilder cb = tb.DefineConstructor(
          MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
          CallingConventions.Standard,
          actualConstructorParams);

      // This lookup finds only a public base constructor taking a DataRowBuilder. If there is
      // none, ctor is null and the Emit(Call) below fails.
      ConstructorInfo ctor = typeof(DynamicEntity).GetConstructor(new[] { typeof(DataRowBuilder) });

      ILGenerator il = cb.GetILGenerator();
      // Emitted body: load this and the DataRowBuilder argument, call the base constructor, then
      // return. No other state is initialized.
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Call, ctor);
      il.Emit(OpCodes.Ret);
      
      // The type is finalized here. Setting pInfo.Key and calling UpdateMap afterwards is what
      // makes GetByDynamicTypeKey return it, so if anything throws before this point, the key can
      // be used again.
      Type type = tb.CreateType();
      pInfo.Key = new EntityTypeInfo.EntityTypeKey(type, string.Empty);
      pInfo.UpdateMap();

      // Listeners are notified only after the type is registered, so a handler can already look it
      // up by key.
      OnDynamicEntityTypeCreated(new DynamicEntityTypeCreatedEventArgs(type));
      return type;
    }

    /// <summary>
    /// Create a list of dynamic <see cref="EntityTypeInfo" /> objects and associated
    /// <see cref="DynamicTypeKey" /> from the provided <see cref="IEnumerable" />
    /// source of information.
    /// </summary>
    /// <param name="pTypeInfoList"></param>
    public static void CreateTypes(IEnumerable<EntityTypeInfo> pTypeInfoList) {
      // A null list is treated as empty.
      if (pTypeInfoList == null) {
        return;
      }

      foreach (var info in pTypeInfoList) {
        // Keys that already exist are skipped rather than rejected, so calling this twice with the
        // same list creates nothing new. A duplicate key appearing twice within one list is also
        // skipped after its first creation.
        if (EntityTypeInfo.GetByDynamicTypeKey(info.DynamicTypeKey) == null) {
          CreateType(info);
        }
      }
    }

    private static void OnDynamicEntityTypeCreated(DynamicEntityTypeCreatedEventArgs pArgs) {
      // The null test and the raise read the static event field separately, so a subscriber
      // removed on another thread between the two reads can leave a null delegate to invoke. The
      // sender is null because the event is static.
      if (DynamicEntityTypeCreated != null) {
        DynamicEntityTypeCreated(null, pArgs);
      }
    }
  }

  /// <summary>
  /// The event args used with the <see cref="DynamicEntityTypeBuilder.DynamicEntityTypeCreated" /> event.
  /// </summary>
  public class DynamicEntityTypeCreatedEventArgs : EventArgs {
    private readonly Type mEntityType;

    /// <summary>
    /// <see cref="DynamicEntity" /> subclass that was just created.
    /// </summary>
    public Type EntityType {
      get { return mEntityType; }
    }

    /// <summary>
    /// Construct an instance of the event args class where pEntityType is the 
    /// <see cref="DynamicEntity" /> subclass that was just created.
    /// </summary>
    public DynamicEntityTypeCreatedEventArgs(Type pEntityType) {
      mEntityType = pEntityType;
    }
  }
}

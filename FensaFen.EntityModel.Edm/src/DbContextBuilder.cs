/*
 * Builds a DbContext at runtime from a list of CLR types. Entity and complex types are registered
 * on an Entity Framework model builder that is reached through reflection and dynamic calls. The
 * model is built against a database connection, its container is renamed after the source type,
 * and the compiled model is cached. CreateInstance then constructs the context type from a
 * connection string and that cached model.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using System.Data.Entity.Core.EntityClient;

namespace FensaFen.EntityModel.Edm {
  internal class DbContextBuilder : IDbContextBuilder{
    private const String DefaultProviderName = "System.Data.SqlClient";

    /// <summary>
    /// The placeholders take the source type's namespace and name, so namespace MyApp.Data with
    /// type OrderModel gives the catalog MyApp.Data.OrderModel on the local SQL Express instance.
    /// </summary>
    private const string DefaultCnString =
      @"Data Source=.\SQLEXPRESS;Initial Catalog={0}.{1};Integrated Security=True;MultipleActiveResultSets=True;Application Name=EntityFramework";


    private Type _emType;
    private IList<Type> _entityList;

    private string _dbProviderName;
    private string _connectionString;
    
    private Type _dbContextType;
    private Type _dbModelBuilderType;
    private object _compiledModel;

    private object _connectionFactory;

    public DbContextBuilder(Type emType, IList<Type> entityList) {
      InitializeTypes();

      _emType = emType;
      _entityList = entityList;
    }
    public Type SourceType {
      get { return _emType; }
    }
    public bool IsDynamicBuilder {
      get { return true; }
    }

    /// <summary>
    /// The name and provider are stored before the model is first built, so the first call's values
    /// are used for that build. Later calls reuse the cached model and only change the connection
    /// string passed to the constructor.
    /// </summary>
    public object CreateInstance(string nameOrConnectionString = null, string providerName = null) {
      _connectionString = nameOrConnectionString;
      _dbProviderName = providerName;
      return Activator.CreateInstance(_dbContextType, ConnectionString, CompiledModel);
    }

    /// <summary>
    /// Built on first access only and never rebuilt, whatever connection string later calls pass.
    /// </summary>
    private object CompiledModel {
      get {
        if (_compiledModel == null) {
          _compiledModel = BuildCompiledModel();
        }
        return _compiledModel;
      }
    }
    private object BuildCompiledModel() {
      dynamic builder = Activator.CreateInstance(_dbModelBuilderType);
      // EntityAspect is excluded so that it is not mapped as a type of its own.
      builder.Ignore<EntityAspect>();

      // Types that implement IEntity are registered as entities, skipping abstract ones; every
      // other type in the list is registered as a complex type.
      foreach (var entityType in _entityList) {
        if (typeof(IEntity).IsAssignableFrom(entityType)) {
          // skip abstract types
          if (entityType.IsAbstract) continue;
          BuildEntityTypeConfiguration(builder, entityType);
        } else {
          // complex types
          BuildComplexTypeConfiguration(builder, entityType);
        }
      }

      // Build needs a live connection to learn the provider, and the connection is disposed once
      // the model has been built and compiled.
      using (var dbConnection = GetDbConnection()) {

        var dbModel = builder.Build(dbConnection);
        PokeEntityContainerName(dbModel, _emType.Name);
        
        var model = dbModel.Compile();
        return model;
      }
    }

    private DbConnection GetDbConnection() {
      // A null or empty provider falls back to SqlClient. Any casing of the SqlClient name uses
      // the Entity Framework default connection factory, while other providers come from
      // DbProviderFactories with the connection string assigned.
      var dbProviderName = string.IsNullOrEmpty(_dbProviderName) ? DefaultProviderName : _dbProviderName;
      if (string.Compare(dbProviderName, DefaultProviderName, StringComparison.OrdinalIgnoreCase) != 0) {
        var dbProviderFactory = DbProviderFactories.GetFactory(dbProviderName);
        var dbConnection = dbProviderFactory.CreateConnection();
        dbConnection.ConnectionString = ConnectionString;
        return dbConnection;
      } 
      return ((dynamic)_connectionFactory).CreateConnection(ConnectionString);
    }

    private string ConnectionString {
      get {
        if (!string.IsNullOrEmpty(_connectionString)) return _connectionString;

        return string.Format(DefaultCnString, _emType.Namespace, _emType.Name);
      }
    }

    /// <summary>
    /// Resolves the context, model builder and connection factory types; it runs first in the
    /// constructor so that later calls can rely on them.
    /// </summary>
    private void InitializeTypes() {
      var efVersion = EFCodeFirstTypes.EntityFramework;
      _dbContextType = EFCodeFirstTypes.DbContext;
      _dbModelBuilderType = EFCodeFirstTypes.DbModelBuilder;
      _connectionFactory = EFCodeFirstTypes.DefaultConnectionFactory;
    }

    private static object BuildEntityTypeConfiguration(object builder, Type entityType) {
      // Finds the public generic Entity method with entityType as its type argument and no
      // parameters, then invokes it to register the type.
      var mi = TypeFns.FindMethod(builder.GetType(), "Entity", BindingFlags.Instance | BindingFlags.Public, new Type[] { entityType }, Type.EmptyTypes);
      var eConfig = mi.Invoke(builder, new object[] { });

      return eConfig;
    }

    private static object BuildComplexTypeConfiguration(object builder, Type complexType) {
      // Same lookup as for entities, but through the generic ComplexType method.
      var mi = TypeFns.FindMethod(builder.GetType(), "ComplexType", BindingFlags.Instance | BindingFlags.Public, new Type[] { complexType }, Type.EmptyTypes);
      var cConfig = mi.Invoke(builder, new object[] { });

      return cConfig;
    }

    /// <summary>
    /// Walks DatabaseMapping, Model and Containers through public or non-public properties and sets
    /// the Name of the first container. If there is no container it returns; any exception on the
    /// way is swallowed, so the model keeps its default container name.
    /// </summary>
    private void PokeEntityContainerName(object dbModel, string newName) {
      const BindingFlags bFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty;
      try {
        Type mappingType = dbModel.GetType();
        var pInfo = mappingType.GetProperty("DatabaseMapping", bFlags);
        var dbMapping = pInfo.GetValue(dbModel, null);

        mappingType = dbMapping.GetType();
        pInfo = mappingType.GetProperty("Model", bFlags);
        var model = pInfo.GetValue(dbMapping, null);

        mappingType = model.GetType();
        pInfo = mappingType.GetProperty("Containers", bFlags);
        var containers = (System.Collections.IEnumerable)pInfo.GetValue(model, null);

        // Grab the first container
        var container = containers.Cast<object>().FirstOrDefault();
        if (container == null) return;

        mappingType = container.GetType();
        pInfo = mappingType.GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty);
        pInfo.SetValue(container, newName, null);
      } catch (Exception) {
        // Just eat the exception
      }
    }
  }
}

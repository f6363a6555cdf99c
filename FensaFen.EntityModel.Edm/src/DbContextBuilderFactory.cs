/*
 * Turns the context types found in a model assembly into builders for code-first metadata. Each
 * DbContext subclass gets a DbContextInfoBuilder. EntityManager subclasses get a DbContextBuilder
 * holding the entity types they serve. When an assembly has several EntityManager types,
 * GetEntitiesForEM narrows the shared entity list to the types each one exposes as EntityQuery
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  // This class creates the builders for either DbContext or
  // EntityManager based (CodeFirst) metadata workspaces
  // from an assembly.
  internal class DbContextBuilderFactory {

    public static IList<IDbContextBuilder> GetBuildersInAssembly(Assembly asm, IList<Type> entityList) {
      List <IDbContextBuilder> lst = new List <IDbContextBuilder>();
      var baseType = EFCodeFirstTypes.DbContext;
      var dbContextTypes = asm.GetTypes().Where(t => baseType.IsAssignableFrom(t)).ToArray();
      // Any DbContext type in the assembly takes precedence, and EntityManager types are then not
      // examined, so an assembly with both kinds yields only DbContext builders.
      if (dbContextTypes.Count() > 0) {
        foreach (var dbCtxType in dbContextTypes) {
          lst.Add(new DbContextInfoBuilder(dbCtxType));
        }
        return lst;
      }

      // support EntityManagers (CF or EDMX) with multiple containers
      var emTypes = asm.GetTypes().Where(t =>
                typeof(EntityManager).IsAssignableFrom(t)).ToArray();
      // A single EntityManager receives the whole entity list unfiltered; with no EntityManager at
      // all, the returned list is empty.
      if (emTypes.Count() == 1) {
        lst.Add(new DbContextBuilder(emTypes[0], entityList));
      } else {
        // this may produce empty lists of entity types
        foreach (var emType in emTypes) {
          var emEntityList = GetEntitiesForEM(emType, entityList);
          // A manager that exposes none of the listed entity types gets no builder.
          if (emEntityList.Count > 0) {
            lst.Add(new DbContextBuilder(emType, emEntityList));
          }
        }
      }
      return lst;
    }

    public static IDbContextBuilder GetBuilderByName(Type type) {
      if (EFCodeFirstTypes.DbContext.IsAssignableFrom(type)) {
        return new DbContextInfoBuilder(type);
      } else if (typeof(EntityManager).IsAssignableFrom(type)) {
        var entityList = EdmHelperFns.GetCodeFirstEntityTypes(type.Assembly);
        // Filtering applies only when the assembly holds more than one EntityManager type, the
        // same rule GetBuildersInAssembly follows.
        if (type.Assembly.GetTypes().Where(t => typeof(EntityManager).IsAssignableFrom(t)).Count() > 1) {
          entityList = GetEntitiesForEM(type, entityList).ToList();
        }
        if (entityList.Count == 0) {
          throw new InvalidOperationException(
            String.Format("No CodeFirst entities found for '{0}' in assembly '{1}'.  " +
            "If not using CodeFirst, you must provide an Entity Framework connection string " +
            "in either the connectionStrings or EdmKeys in the application configuration file, " +
            "or implement a custom IDataSourceKeyResolver.", type.Name, type.Assembly.FullName));
        }
        return new DbContextBuilder(type, entityList);
      } else 
        throw new ArgumentException("The builder requires an EntityManager or DbContext.");
    }

    /// <summary>
    /// Keeps the element type T of each EntityQuery&lt;T&gt; property declared directly on emType,
    /// public or not, when T is in entityList; DeclaredOnly leaves out inherited properties.
    /// </summary>
    private static IList<Type> GetEntitiesForEM(Type emType, IList<Type> entityList) {
      var entityTypes = emType
        .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
        .Where(p => p.PropertyType.IsGenericType &&
            p.PropertyType.GetGenericTypeDefinition() == typeof(EntityQuery<>) &&
            entityList.Contains(p.PropertyType.GetGenericArguments().First()))
        .Select(p => p.PropertyType.GetGenericArguments().First()).ToList();
      return entityTypes;
    }
  }
}

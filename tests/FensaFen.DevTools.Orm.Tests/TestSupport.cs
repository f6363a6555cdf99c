using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FensaFen.DevTools.DTE;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm.Tests {
  internal static class TestSupport {

    public static string PgConnection {
      get {
        return Environment.GetEnvironmentVariable("FENSAFEN_PG")
          ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=fensafen_test";
      }
    }

    /// <summary>Runs SQL on the test database (setup only).</summary>
    public static void RunSql(string pSql) {
      var ado = new FensaFen.Rdb.RdbKey("Setup", "Npgsql", PgConnection, new[] { "PostgreSqlProvider" }, null).AdoHelper;
      using (var connection = ado.CreateDbConnection()) {
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = pSql;
        command.ExecuteNonQuery();
      }
    }

    /// <summary>A PostgreSQL data source on the test database, added to the model (the stand-ins loaded as a host has them).</summary>
    public static MetaDataSource AddPgSource(OrmRoot pRoot) {
      System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PostgreSqlProvider.PostgreSqlSchemaProvider).TypeHandle);
      var source = new MetaDataSource { Key = "pg", SourceType = DataSourceType.Database };
      pRoot.MetaDataSources.Add(source);
      source.ConnectionString = PgConnection;
      return source;
    }

    /// <summary>What the Add Classes dialog does for each table picked: a class per table, read from the source.</summary>
    public static void AddClasses(OrmRoot pRoot, MetaDataSource pSource, IEnumerable<MetaTable> pTables) {
      foreach (var table in pTables) {
        var entity = new MetaEntity(pSource.DataSourceId) { MetaTable = new MetaTable(table) };
        pRoot.MetaEntities.Add(entity);
        if (!pSource.SchemaHelper.UpdateFromDs(entity, pRoot.ShouldUpdateRelationSchemas, SchemaHelper.UpdateFromDsType.Add))
          throw new InvalidOperationException(entity.ErrorMessage);
      }
      pRoot.UpdateAllRelationProperties();
    }

    public static string NewTempDir() {
      var dir = Path.Combine(Path.GetTempPath(), "fform-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>A new model in C#, with no data source but its default one.</summary>
    public static OrmRoot NewRoot() {
      var root = OrmRoot.Initialize(null);
      root.CurrentDotNetLanguage = DotNetLanguage.CSharp;
      root.Namespace = "Sample.Model";
      return root;
    }

    public static MetaEntity AddTableEntity(OrmRoot pRoot, string pClassName, string pTable, params string[] pColumnsAndTypes) {
      var entity = new MetaEntity(pRoot.MetaDataSources[0].DataSourceId);
      entity.MetaTable = new MetaTable { Owner = "public", SqlTableName = pTable };
      entity.ClassName = pClassName;
      pRoot.MetaEntities.Add(entity);
      for (int i = 0; i < pColumnsAndTypes.Length; i += 2) {
        var property = new MetaProperty { RdbColumnName = pColumnsAndTypes[i], SourceDataTypeName = pColumnsAndTypes[i + 1] };
        property.Name = pColumnsAndTypes[i];
        property.ForcePropertyRename();
        property.IsPrimaryKeyColumn = i == 0;
        entity.MetaProperties.Add(property);
      }
      return entity;
    }

    /// <summary>What the relation dialog does on OK: a one-to-many relation on one column pair.</summary>
    public static MetaRelation AddRelation(OrmRoot pRoot, MetaEntity pParent, string pParentProperty, MetaEntity pChild, string pChildProperty) {
      var relation = new MetaRelation { ParentClassId = pParent.ClassId, ChildClassId = pChild.ClassId, Cardinality = RelationCardinality.OneToMany, AutoUpdateName = true };
      pRoot.MetaRelations.Add(relation);
      relation.SetProperties(new List<MetaProperty> { pParent.MetaProperties.GetByPropertyName(pParentProperty) },
        new List<MetaProperty> { pChild.MetaProperties.GetByPropertyName(pChildProperty) });
      pRoot.UpdateAllRelationProperties();
      return relation;
    }

    /// <summary>
    /// Test-only: puts the classic licence state a passed check leaves (a registered Enterprise
    /// code, no registration message) on AuthHelper by reflection, and restores it when disposed.
    /// </summary>
    public static IDisposable Licensed() {
      var authHelperType = Type.GetType("FensaFen.Util.AuthHelper, FensaFen.Util", true);
      var codeType = authHelperType.Assembly.GetType("FensaFen.Util.AuthorizationCode", true);
      var instance = authHelperType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null);
      var field = authHelperType.GetField("mAuthorizationCode", BindingFlags.NonPublic | BindingFlags.Instance);
      var message = authHelperType.GetField("mMessage", BindingFlags.NonPublic | BindingFlags.Instance);
      var old = field.GetValue(instance);
      var oldMessage = message.GetValue(instance);
      field.SetValue(instance, Enum.Parse(codeType, "Enterprise"));
      message.SetValue(instance, null);
      return new Restore(() => { field.SetValue(instance, old); message.SetValue(instance, oldMessage); });
    }

    private class Restore : IDisposable {
      public Restore(Action pAction) { mAction = pAction; }
      public void Dispose() { mAction(); }
      private readonly Action mAction;
    }
  }
}

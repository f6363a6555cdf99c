/*
 * Resolves Entity Framework types by name from the EntityFramework assembly loaded at runtime, so
 * other code can work with EF without compile-time type references. The assembly is looked up once
 * and cached in a static field, while each type property resolves its type again on every call.
 * DbContext and IDatabaseInitializer throw when their type is missing; the other type properties
 * return null instead.
 */
using System;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  internal class EFCodeFirstTypes {
    /// <summary>
    /// Null until the first successful lookup; afterwards every property reuses this assembly.
    /// </summary>
    private static Assembly _ef;

    #region Properties

    public static Assembly EntityFramework {
      get {
        if (_ef == null) {
          // Tries the simple name first and then the full strong name, throwing if both fail, so
          // callers never receive null.
          _ef = ReflectionFns.GetAssembly("EntityFramework");
          if (_ef == null) 
            _ef = ReflectionFns.GetAssembly("EntityFramework, Version=5.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
          if (_ef == null) throw new FensaFenException("DevForce CodeFirst support requires ADO.NET Entity Framework 5.x.  Assembly EntityFramework.dll was not found.");
        }
        return _ef;
      }
    }

    public static Type DbContext {
      get {
        var type = EntityFramework.GetType("System.Data.Entity.DbContext");
        if (type == null)
          throw new FensaFenException("Cannot find type 'System.Data.Entity.DbContext'");
        return type;
      }
    }

    public static Type DbContextInfo {
      get { return EntityFramework.GetType("System.Data.Entity.Infrastructure.DbContextInfo"); }
    }

    public static Type IObjectContextAdapter {
      get { return EntityFramework.GetType("System.Data.Entity.Infrastructure.IObjectContextAdapter"); }
    }

    public static Type DbModelBuilder {
      get { return EntityFramework.GetType("System.Data.Entity.DbModelBuilder"); }
    }

    public static Type Database {
      get { return EntityFramework.GetType("System.Data.Entity.Database"); }
    }

    public static Type IDatabaseInitializer {
      get {
        var t = EntityFramework.GetType("System.Data.Entity.IDatabaseInitializer`1");
        if (t == null)
          throw new FensaFenException("Cannot find type 'System.Data.Entity.IDatabaseInitializer'");
        // Closes the open generic interface over DbContext, giving
        // IDatabaseInitializer<DbContext>.
        return t.MakeGenericType(DbContext);
      }
    }
    #endregion

    #region DefaultConnectionFactory

    /// <summary>
    /// Reads the static Database.DefaultConnectionFactory property through reflection; any failure,
    /// including a missing property, is rethrown as a FensaFenException.
    /// </summary>
    public static Object DefaultConnectionFactory {
      get {
        try {
          var pi = TypeFns.FindPropertyOrField(Database, "DefaultConnectionFactory",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.GetProperty) as PropertyInfo;
          // Null is passed as the target because the property is static.
          return pi.GetValue(null, null);
        } catch (Exception ex) {
          throw new FensaFenException("Cannot obtain System.Data.Entity.Database.DefaultConnectionFactory", ex);
        }
      }
    }

    #endregion
  }
}

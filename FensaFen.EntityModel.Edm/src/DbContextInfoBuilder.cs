/*
 * Creates instances of an existing DbContext subclass, choosing between its string constructor and
 * a default path. The default path goes through DbContextInfo when that type is available and
 * otherwise calls the parameterless constructor.
 */
using System;

namespace FensaFen.EntityModel.Edm {
  internal class DbContextInfoBuilder : IDbContextBuilder {

    private Func<string, object> _preferredGenerator;
    private Func<object> _defaultGenerator;

    public DbContextInfoBuilder(Type dbContextSubType) {
      SourceType = dbContextSubType;

      var infoType = EFCodeFirstTypes.DbContextInfo;
      if (infoType == null) {
        _defaultGenerator = () => Activator.CreateInstance(dbContextSubType);
      } else {
        _defaultGenerator = () => {
          dynamic dbInfo = Activator.CreateInstance(infoType, dbContextSubType);
          return dbInfo.CreateInstance();
        };
      }

      // A constructor taking a single string is preferred whenever a name is supplied. Without
      // one, a DataSourceKeyName on the type is rejected, since the key name could not be passed
      // in.
      var ci = dbContextSubType.GetConstructor(new[] {typeof(string)});
      if (ci != null) {
        _preferredGenerator = name => Activator.CreateInstance(dbContextSubType, name);
        return;
      }

      var dkn = EntityMetadata.GetDataSourceKeyName(dbContextSubType);
      if (!String.IsNullOrEmpty(dkn)) {
        var msg = String.Format("A constructor for the {0} type that takes a single argument of type string is required when a DataSourceKeyName attribute is specified on the type.", dbContextSubType.Name);
        throw new InvalidOperationException(msg);
      }
    }
    public Type SourceType { get; private set; }

    public bool IsDynamicBuilder {
      get { return false; }
    }

    /// <summary>
    /// Falls back to the default generator when no name is given or the type has no string
    /// constructor; providerName is not used here.
    /// </summary>
    public object CreateInstance(string nameOrConnectionString = null, string providerName = null) {
      return string.IsNullOrEmpty(nameOrConnectionString) || _preferredGenerator == null
        ? _defaultGenerator()
        : _preferredGenerator(nameOrConnectionString);
    }
  }
}

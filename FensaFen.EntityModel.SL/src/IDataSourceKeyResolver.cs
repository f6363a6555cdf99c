using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Interface for mapping DataSourceKeyName to a configured Core.DataSourceKey.
  /// </summary>
  /// <remarks>
  /// This is typically implemented to read a configuration file for the appropriate 
  /// DataSourceKey(s).  For additional flexibility the names of configured DataSourceKey(s)
  /// may be "enhanced" by appending an extension.  For example stage, live, and localhost server
  /// slightly different connection strings.  
  /// </remarks>
  [InterfaceExport(typeof(IDataSourceKeyResolver))]
  public interface IDataSourceKeyResolver {
    /// <summary>
    /// keyExtension selects a variant of the named key, such as a different connection string per
    /// environment; onServer tells the resolver where it is running.
    /// </summary>
    FensaFen.Core.IDataSourceKey GetKey(string keyName, string keyExtension, bool onServer);
  }
}

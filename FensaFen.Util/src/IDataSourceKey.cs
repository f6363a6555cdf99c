/*
 * Names a data source, its tag, probe assemblies and a connection check.
 */
namespace FensaFen.Util {
  public interface IDataSourceKey {
    string Name { get; }
    string Tag { get; }
    string[] ProbeAssemblyNames { get; }
    bool CheckConnection();
  }
}

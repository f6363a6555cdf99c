/*
 * Declares what a platform reports about the running app: its kind, version, FIPS default, sync
 * support, entry assembly, current thread id and assembly suffix.
 */
using System.Reflection;

namespace FensaFen.Portable.Interfaces {
  /// <summary>
  /// Information about the running application, supplied by the platform (see <c>AppEnv.Current</c>).
  /// </summary>
  public interface IAppEnvironment {
    bool IsNetApplication { get; }
    string PlatformVersion { get; }
    bool IsFipsCompliantDefault { get; }
    bool IsPhoneApplication { get; }
    bool IsSilverlightApplication { get; }
    bool IsWebApplication { get; }
    bool IsWindowsStoreApplication { get; }
    bool IsAndroidApplication { get; }
    bool SupportsSync { get; }
    /// <summary>
    /// The only property here with a setter, so code outside the platform can change it.
    /// </summary>
    bool DesignTimeExecution { get; set; }
    Assembly GetEntryAssembly();
    int GetCurrentThreadId();
    string AssemblySuffix { get; }
  }
}

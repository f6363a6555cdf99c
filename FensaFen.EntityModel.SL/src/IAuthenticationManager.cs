using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Links authentication between entity managers.
  /// </summary>
  public interface IAuthenticationManager {
    /// <summary>
    /// Returns whether the link succeeded.
    /// </summary>
    bool LinkAuthentication(EntityManager targetEM);
  }

  /// <summary>
  /// Provides an IAuthenticationManager.
  /// </summary>
  [InterfaceExport(typeof(IAuthenticationProvider))]
  public interface IAuthenticationProvider {
    /// <summary>
    /// Lets the composition container supply the manager that links authentication between entity
    /// managers.
    /// </summary>
    IAuthenticationManager GetAuthenticationManager();
  }
}

using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Provides arguments to DataEntityProperty interceptor events and methods
  /// </summary>
  /// <remarks>
  /// Set the 'Handled' flag according to whether the default handler (if any) should be called.
  /// </remarks>
  public interface IDataEntityPropertyInterceptorArgs : IEntityPropertyInterceptorArgs {
    // ReSharper disable PropertyCanBeMadeReadOnly.Global

    /// <summary>
    /// Returns the DataEntityProperty that triggered this invocation.  This DataEntityProperty's EntityType
    /// will always be a DataEntityType
    /// </summary>
    DataEntityProperty DataEntityProperty { get; }
    // ReSharper restore PropertyCanBeMadeReadOnly.Global
  }
}

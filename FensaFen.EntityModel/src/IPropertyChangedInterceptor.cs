using System.ComponentModel;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Implemented by entities that intend to intercept property changes for special processing.
  /// </summary>
  public interface IPropertyChangedInterceptor {

    /// <summary>
    /// Called when a property has changed within an entity.
    /// </summary>
    void OnPropertyChanged(PropertyChangedEventArgs e);
  }
}

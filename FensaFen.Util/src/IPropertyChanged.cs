using System;

namespace FensaFen.Util {

  /// <summary>
  /// This interface is obsolete and replaced by System.ComponentModel.INotifyPropertyChanged.
  /// </summary>
  [Obsolete("Use INotifyPropertyChanged instead")]
  public interface IPropertyChanged {
    /// <summary>
    /// Uses the standard PropertyChangedEventHandler, so handlers written for
    /// INotifyPropertyChanged fit here unchanged.
    /// </summary>
    event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  }
}

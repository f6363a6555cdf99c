/*
 * Event argument types that extend the standard property-changed arguments with the new and old
 * values, plus a changing variant whose handlers can set Cancel. Values not passed to a
 * constructor stay null, and the changing variant starts with Cancel false.
 */
using System.ComponentModel;

namespace FensaFen.DevTools.Orm {

  /// <summary>
  /// Property changed event arguments carrying the new and old values.
  /// </summary>
  public class PropertyValueChangedEventArgs : PropertyChangedEventArgs {
    private object mNewValue;
    private object mOldValue;

    public PropertyValueChangedEventArgs(string pPropertyName)
      : base(pPropertyName) {
    }

    /// <summary>
    /// OldValue stays null here, so a handler cannot tell an unsupplied old value from a real null
    /// one.
    /// </summary>
    public PropertyValueChangedEventArgs(string pPropertyName, object pNewValue)
      : base(pPropertyName) {
      mNewValue = pNewValue;
    }

    public PropertyValueChangedEventArgs(string pPropertyName, object pNewValue, object pOldValue)
      : base(pPropertyName) {
      mNewValue = pNewValue;
      mOldValue = pOldValue;
    }

    public object NewValue {
      get { return mNewValue; }
    }

    public object OldValue {
      get { return mOldValue; }
    }
  }

  /// <summary>
  /// Property changing event arguments that allow the change to be cancelled.
  /// </summary>
  public class PropertyValueChangingEventArgs : PropertyValueChangedEventArgs {
    /// <summary>
    /// Starts false; a handler sets it true to ask for the change to be dropped, which takes effect
    /// only where the raising code reads it back.
    /// </summary>
    private bool mCancel;

    public PropertyValueChangingEventArgs(string pPropertyName)
      : base(pPropertyName) {
    }

    public PropertyValueChangingEventArgs(string pPropertyName, object pNewValue)
      : base(pPropertyName, pNewValue) {
    }

    public PropertyValueChangingEventArgs(string pPropertyName, object pNewValue, object pOldValue)
      : base(pPropertyName, pNewValue, pOldValue) {
    }

    public bool Cancel {
      get { return mCancel; }
      set { mCancel = value; }
    }
  }
}

using System;

namespace FensaFen.UI
{
  /// <summary>
  /// EventArgs for the Validating event fired by <tt>BaseConverter</tt> objects on Validation.
  /// </summary>
  public class ValidatingEventArgs : EventArgs
  {
    private object mNewValue;

    /// <summary>New value being validated.</summary>
    public object NewValue {
      get { return mNewValue; }
    }

    /// <summary>Constructs a new <tt>ValidatingEventArgs</tt>.</summary>
    /// <param name="pNewValue">The value of the <see cref="NewValue"/> property.</param>
    public ValidatingEventArgs(object pNewValue) {
      // NewValue is read-only, so event handlers can inspect the value being validated but cannot
      // replace it.
      mNewValue = pNewValue;
    }
  }
}

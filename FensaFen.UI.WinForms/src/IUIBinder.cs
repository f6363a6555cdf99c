namespace FensaFen.UI.WinForms {
  using System;

  /// <summary>Interface defining methods a UIBinder will use.</summary>
  public interface IUIBinder {

    /// <summary>The Control Type that this binder handles.</summary>
    Type ControlType { get; }
  } // IUIBinder
}

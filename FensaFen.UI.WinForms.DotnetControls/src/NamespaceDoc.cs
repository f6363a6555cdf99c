namespace FensaFen.UI.WinForms.DotnetControls {
  #region Namespace Documentation

  /// <summary>
  /// Provides the classes for .net control data bindings.
  /// </summary>
  /// <remarks>
  /// The classes in this namespace provide data binders for numerous .net framework style
  /// controls and grid columns. A Control type is just the class of the control, i.e.
  /// typeof(TextBox), and a DataBinder links this control to an IDataConverter instance
  /// so you can use the control with some data.
  /// </remarks>
  public class NamespaceDoc {
  } // NamespaceDoc
  #endregion Namespace Documentation
}

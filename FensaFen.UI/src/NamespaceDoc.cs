namespace FensaFen.UI
{
  /// <summary>
  /// Contains classes to aid .NET developers create advanced user interfaces.
  /// </summary>
  /// <remarks>
  /// <font face="Tahoma" size="2">
  /// FensaFen.UI provides FensaFen improvements and additions to the Windows Forms user interface functionality.
  /// FensaFen.UI provides easy generation of forms and controls from design by providing classes that enable
  /// controls on a form to be dynamically configured for editing and validation.
  /// <p/>
  /// Another important feature of FensaFen.UI classes is that they empower a class to expose all the information
  /// needed by the UI as introspective properties of the class--field information, property information, parent/child information, etc.
  /// </font>
  /// </remarks>
  public class NamespaceDoc {}
}

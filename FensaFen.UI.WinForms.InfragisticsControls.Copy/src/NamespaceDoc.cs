using System.Windows.Forms;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// The NamespaceDoc class does nothing; it exists to provide additional 
  /// documentation for the FensaFen.UI.WinForms.InfragisticsControls
  /// namespace.
  /// </summary>
  public class NamespaceDoc
  {
  }//NamespaceDoc

}//FensaFen.UI.WinForms.InfragisticsControls

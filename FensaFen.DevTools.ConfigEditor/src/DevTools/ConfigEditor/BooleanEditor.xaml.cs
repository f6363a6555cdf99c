using System.Windows;
using System.Windows.Controls;

namespace FensaFen.DevTools.ConfigEditor {
  /// <summary>
  /// Interaction logic for BooleanEditor.xaml
  /// </summary>
  public partial class BooleanEditor : UserControl {
    /// <summary>
    /// Only loads its XAML; the markup declares no content.
    /// </summary>
    public BooleanEditor() {
      InitializeComponent();
    }
  }
}

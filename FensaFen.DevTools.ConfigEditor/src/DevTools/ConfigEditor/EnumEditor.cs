using System.Windows;
using System.Windows.Controls;

namespace FensaFen.DevTools.ConfigEditor {
    /// <summary>
    /// Interaction logic for EnumEditor.xaml
    /// </summary>
    public partial class EnumEditor : UserControl {
        /// <summary>
        /// Choices come from EditItem.AllowedValues and the selection binds to Value.
        /// </summary>
        public EnumEditor() {
            InitializeComponent();
        }
    }
}

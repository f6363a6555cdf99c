/*
 * Text editor that, after a property called Name is edited, refreshes the display name so the new
 * name reaches the tree.
 */
using System.Windows.Controls;
using System.Windows;

namespace FensaFen.DevTools.ConfigEditor {
    /// <summary>
    /// Interaction logic for StringEditor.xaml
    /// </summary>
    public partial class StringEditor : UserControl {
        public StringEditor() {
            InitializeComponent();
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e) {
            EditItem editItem = this.DataContext as EditItem;
            if (editItem != null) {
                // SetDisplayName raises DisplayNameSet, and the parent node then reads its Name
                // again.
                if (editItem.DisplayName == "Name" ) editItem.SetDisplayName();
            }
        }
    }
}

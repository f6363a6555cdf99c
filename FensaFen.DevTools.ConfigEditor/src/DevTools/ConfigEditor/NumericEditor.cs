using System.Windows.Controls;
using System.Windows;



namespace FensaFen.DevTools.ConfigEditor {
    /// <summary>
    /// Interaction logic for NumericEditor.xaml
    /// </summary>
    public partial class NumericEditor : UserControl {
        /// <summary>
        /// Text binds to Value through NumericConverter and NumericValidationRule rejects
        /// non-numeric input.
        /// </summary>
        public NumericEditor() {
            InitializeComponent();
        }

    }


}

/*
 * Builds a stack of child editors for a composite EditItem. Whenever the DataContext changes, the
 * panel is emptied and one ConfigItemEditor is created for each child, bound to that child.
 */
using System.Windows;
using System.Windows.Controls;
using FensaFen.Core;

namespace FensaFen.DevTools.ConfigEditor {
  /// <summary>
  /// Interaction logic for CompositeItemEditor.xaml
  /// </summary>
  public partial class CompositeItemEditor : UserControl {
    public CompositeItemEditor() {
      InitializeComponent();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
      base.OnPropertyChanged(e);
      // The panel is cleared on every DataContext change, so a null or non-EditItem context leaves
      // it empty.
      if (e.Property.Name == "DataContext") {
        MainPanel.Children.Clear();
        EditItem item = this.DataContext as EditItem;
        if (item != null) {
          item.Children.ForEach(ci => AddEditor(ci));
        }
      }
    }

    private void AddEditor(EditItem childItem) {
      ConfigItemEditor itemEditor = new ConfigItemEditor();
      itemEditor.DataContext = childItem;
      // Only the top margin is zero, so the child editors are spaced 10 apart with no doubled gap.
      itemEditor.Margin = new Thickness(10, 10, 10, 0);
      MainPanel.Children.Add(itemEditor);
    }
  }
}

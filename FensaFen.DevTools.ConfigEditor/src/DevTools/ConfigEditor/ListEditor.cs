/*
 * Shows a collection-valued EditItem in a list box bound to a ListEditorPresenter's
 * EditCollection, and forwards the add and remove commands to that presenter with the current
 * selection. A selected item switches to the edit template, and the item left behind gets the
 * display template back. Losing focus writes the list back to the configuration, and a
 * double-click raises SelectChildCommand with the item's string value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using FensaFen.Core;


namespace FensaFen.DevTools.ConfigEditor {
    /// <summary>
    /// Interaction logic for ListEditor.xaml
    /// </summary>
    public partial class ListEditor : UserControl {
        public ListEditor() {
            InitializeComponent();
            Presenter = new ListEditorPresenter(this);
            var binding = new Binding();
            binding.Source = Presenter;
            // Binding to the dependency property lets the list follow each new EditCollection that
            // the presenter creates when the DataContext changes.
            binding.Path = new PropertyPath(ListEditorPresenter.EditCollectionProperty);
            List.SetBinding(ListBox.ItemsSourceProperty, binding);

            CommandBindings.Add(new CommandBinding(ConfigurationEditor.AddCommand, AddCommand_Executed));
            CommandBindings.Add(new CommandBinding(ConfigurationEditor.RemoveCommand, RemoveCommand_Executed));

            // Need to save these templates because scrollin in the list and then clicking on
            //      on an item will cause the style to be set to the current item template
            _displayTemplate = this.List.FindResource("DisplayTemplate") as DataTemplate;
            _editTemplate = this.List.FindResource("EditTemplate") as DataTemplate;
        }

        #region Properties

        private ListEditorPresenter Presenter {
            get { return _presenter; }
            set { _presenter = value; }
        }

        #endregion
        #region Private

        private ListEditorPresenter _presenter;
        private DataTemplate _displayTemplate;
        private DataTemplate _editTemplate;

        private void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            Presenter.AddNewItem(List.SelectedIndex);
        }

        private void RemoveCommand_Executed(object sender, ExecutedRoutedEventArgs e) {
            // SelectedIndex is -1 when nothing is selected, and RemoveItem ignores that value.
            Presenter.RemoveItem(List.SelectedIndex);
        }

        private void List_LostFocus(object sender, RoutedEventArgs e) {
            Presenter.UpdateSourceCollection();
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (List.SelectedItem != null) {
                // Every list entry is expected to be a CollectionItem.
                string s = (List.SelectedItem as CollectionItem).StringValue;
                AddButton.Focus();
                ConfigurationEditor.SelectChildCommand.Execute(s);
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {

            e.RemovedItems.Cast<object>().
                ForEach(ri => SetTemplate(ri, _displayTemplate));
            e.AddedItems.Cast<object>().
                ForEach(ai => SetTemplate(ai, _editTemplate));
        }

        private void SetTemplate(object item, DataTemplate template) {
            // No container exists for items that are not currently generated, such as items
            // scrolled out of a virtualized list, so those items keep their current template.
            ListBoxItem lbi = List.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
            if (lbi != null) lbi.ContentTemplate = template;
        }
        #endregion
    }
}

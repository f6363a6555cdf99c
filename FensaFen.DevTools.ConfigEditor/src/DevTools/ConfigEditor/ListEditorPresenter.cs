/*
 * Keeps an EditCollection built from the list editor's EditItem value and creates it again
 * whenever the editor's DataContext changes. It writes the collection back after each add, remove
 * or explicit update. The write goes through EditItem.Value, which stores the source on the
 * configuration property and rebuilds that item's children.
 */
using System.Collections.Generic;
using System.Windows;
using System.Collections;

namespace FensaFen.DevTools.ConfigEditor {
    public class ListEditorPresenter : DependencyObject {

        public static DependencyProperty EditCollectionProperty =
            DependencyProperty.Register("EditCollection", typeof(EditCollection), typeof(ListEditorPresenter));

        public EditCollection EditCollection {
            get { return this.GetValue(EditCollectionProperty) as EditCollection; }
            set { SetValue(EditCollectionProperty, value); }
        }

        public ListEditorPresenter(ListEditor editor) {
            _editor = editor;
            _editor.DataContextChanged += new DependencyPropertyChangedEventHandler(_editor_DataContextChanged);
        }

        private void _editor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            _editItem = e.NewValue as EditItem;
            this.EditCollection = _editItem == null ? null : new EditCollection(_editItem.Value as IEnumerable);
        }

        #region Methods

        public void AddNewItem(int index) {
            this.EditCollection.AddNewItem();
            UpdateSourceCollection();
        }

        public void RemoveItem(int index) {
            // Negative indices, such as the one from an empty selection, are ignored.
            if (index >= 0) {
                this.EditCollection.RemoveAt(index);
                UpdateSourceCollection();
            }
        }

        /// <summary>
        /// Requires a current EditItem and EditCollection; both are null until a DataContext
        /// arrives.
        /// </summary>
        public void UpdateSourceCollection() {
            this.EditCollection.UpdateSource();
            _editItem.Value = this.EditCollection.Source;
        }

        #endregion

        #region Private

        private ListEditor _editor;
        private EditItem _editItem;

        #endregion
    }
}

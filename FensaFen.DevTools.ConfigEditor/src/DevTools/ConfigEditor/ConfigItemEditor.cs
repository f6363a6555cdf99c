/*
 * Rebuilds its contents whenever its DataContext changes: old child controls that implement
 * IDisposable are disposed, all are removed, and one new editor is created for the EditItem. Items
 * that have children and are not collections get a composite editor. All other items get a scalar
 * editor chosen from the item's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using FensaFen.Core.Reflection;

namespace FensaFen.DevTools.ConfigEditor {
    /// <summary>
    /// Interaction logic for ConfigItemEditor.xaml
    /// </summary>
    public partial class ConfigItemEditor : UserControl {

        public ConfigItemEditor() {
            InitializeComponent();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs  e) {
            base.OnPropertyChanged(e);
            // Only DataContext changes matter here; a null or non-EditItem context leaves the grid
            // empty.
            if (e.Property.Name == "DataContext") {
                ClearOldEditControls();
                EditItem item = this.DataContext as EditItem;
                if (item != null) {
                    AddNewEditControls(item);
                }
            }
        }

        private void ClearOldEditControls() {
            MainGrid.Children.Cast<UIElement>().Where(ci => ci is IDisposable).ForEach(di => ((IDisposable) di).Dispose());
            MainGrid.Children.Clear();
        }

        private void AddNewEditControls(EditItem item) {
            if (item == null) return;
            FrameworkElement element=null;
            // Collection items fall through to SelectScalarEditor even when they have children,
            // and there their IEnumerable type maps to the list editor.
            if (item.HasChildren && ! item.IsCollection) {
                // Composite (more than 2 props on single line
                element = new CompositeItemEditor();
            } else {
                // Simple editor, 2 columns, props (one line)
                element = SelectScalarEditor(item);
            }
            element.DataContext = item;
            element.SetValue(Grid.RowProperty, 1);
            MainGrid.Children.Add(element);
        }

        private FrameworkElement SelectScalarEditor(EditItem editItem) {
            Type t = editItem.Type;
            // The kind starts as the type's short name, so Boolean and String match directly. The
            // numeric and enum tests run first, and any other IEnumerable except String becomes
            // "List". Example: List<string> gives "List", while DateTime stays "DateTime" and gets
            // the fallback text block.
            string kind=t.Name;
            if (t.IsNumericType()) kind = "Numeric";
            else if (t.IsEnum) kind = "Enum";
            else if (kind != "String" && t.GetInterface("IEnumerable") != null) kind = "List";
            
            FrameworkElement editor=null;
            switch (kind) {
                case "String":
                    editor = new StringEditor();
                    break;
                case "Boolean":
                    editor = new BooleanEditor();
                    break;
                case "Numeric":
                    editor = new NumericEditor();
                    break;
                case "Enum":
                    editor = new EnumEditor();
                    break;
                case "List":
                    editor = new ListEditor();
                    break;
                default:
                    editor = new TextBlock { Text = "No editor defined for data type "+kind, Margin=new Thickness(10)};
                    break;
            }
            return editor;
        }
    }
}

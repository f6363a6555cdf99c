/*
 * Wraps either a plain object or one public property of an object as a node in an editable tree,
 * and reads and writes the value by reflection. Building a node reflects its children at once.
 * Collection elements become object nodes; for other non-primitive types, the qualifying public
 * properties become property nodes, recursively. Children report name changes through
 * DisplayNameSet, and each parent then recomputes its own name, so a rename travels up to the
 * root. Setting Value on a collection property rebuilds that node's children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.ComponentModel;
using System.Collections;
using System.Collections.ObjectModel;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using FensaFen.Core.Reflection;

namespace FensaFen.DevTools.ConfigEditor {
    /// <summary>
    /// EditItem is the runtime representation of an object which is editable with the control suite (Composite, Boolean, String, Numeric editors).
    /// It is a WPF presentation class.
    /// </summary>
    public class EditItem : DependencyObject {

        public EditItem() { }

        public EditItem(object target) {
            // Each constructor with arguments installs its own collection, because the default in
            // the registered metadata is one instance shared by every EditItem.
            SetValue(ChildrenProperty, new ObservableCollection<EditItem>());
            _target=target;
            if (_target!=null) {
                // Object nodes use the runtime type, while property nodes use the declared
                // property type. A null target leaves Type null and builds no children.
                _type=target.GetType();
                SetDisplayName();
                ReflectChildren();
            }
        }

        public EditItem(PropertyInfo propInfo, object target) {
            SetValue(ChildrenProperty, new ObservableCollection<EditItem>());
            _target=target;
            _propInfo=propInfo;
            CapturePropertyInfo();
            ReflectChildren();
        }

        private void CapturePropertyInfo() {
            if (_propInfo!=null) {
                _type=_propInfo.PropertyType;
                SetDisplayName();
                // The texts of all description attributes, inherited ones included, are joined
                // with no separator.
                _propInfo.GetCustomAttributes(typeof(DescriptionAttribute), true).Cast<DescriptionAttribute>().
                    ForEach(da => _description += da.Description);
            }
        }

        public override string ToString() {
            return this.DisplayName;
        }

        public Type Type {
            get { return _type; }
        }

        public string DisplayName {
            get {
                return this.GetValue(DisplayNameProperty) as string;
            }
            set {
                SetValue(DisplayNameProperty, value); ;
            }
        }

        public static DependencyProperty DisplayNameProperty =
            DependencyProperty.Register("DisplayName", typeof(string), typeof(EditItem));

        public string Description {
            get { return _description; }
        }

        /// <summary>
        /// Returns the enum's values for enum types and null for every other type.
        /// </summary>
        public Array AllowedValues {
            get {
                if (this.Type.IsEnum)
                    return Enum.GetValues(this.Type);
                return null;
            }
        }

        #region Value

        public object Value {
            get {
                // Property nodes read the current property value; object nodes return the wrapped
                // object itself.
                if (_propInfo != null && _target!= null) {
                    return _propInfo.GetValue(_target, null);
                }
                return _target;
            }
            set {
                if (_propInfo != null && _target != null) {
                    var newValue = value;
                    // A value of another type is converted with Convert.ChangeType, so the double
                    // 42.0 from NumericConverter becomes the int 42. A failed conversion returns
                    // without writing, and null is written unchanged.
                    if (newValue != null && !_type.IsAssignableFrom(newValue.GetType())) {
                        try {
                            newValue = Convert.ChangeType(value, _type);
                        }
                        catch { return; } // bogus conversion
                    }
                    _propInfo.SetValue(_target, newValue, null);
                    // Collection nodes rebuild their children from the assigned collection;
                    // assigning a null collection keeps the old children.
                    if (_isCollection) {
                        var collection = newValue as IEnumerable;
                        if (collection != null) {
                            Children.Clear();
                            ReflectCollection(_type, collection, _elementType);
                        }
                    }
                }
            }
        }

        #endregion

        public bool IsEditable {
            get {
                // Object nodes are always editable; property nodes defer to ConfigEditorAttribute.
                return _propInfo == null || ConfigEditorAttribute.AllowPropertyEdit(_propInfo);
            }
        }

        public ObservableCollection<EditItem> Children {
            get {
                return this.GetValue(ChildrenProperty) as ObservableCollection<EditItem>;
            }
        }

        public bool HasChildren {
            get { return this.Children.Count > 0; }
        }

        public bool IsCollection { get { return _isCollection; } }

        public void SetDisplayName() {
            // Object nodes show the value of their Name property, or the type name when the type
            // has none; property nodes show the property name. Example: an element whose Name is
            // "Main" displays "Main".
            if (_propInfo == null) {
                if (_target != null) {
                    PropertyInfo namePI = _type.GetProperty("Name");
                    DisplayName = (namePI != null ? Convert.ToString(namePI.GetValue(_target, null)) : _type.Name);
                }
            }
            else {
                DisplayName = _propInfo.Name;
            }
            // The event is raised even when the name is unchanged. Parents subscribe in
            // ReflectCollection and Reflect and respond by recomputing their own name, which
            // raises the event one level higher.
            if (DisplayNameSetEvent!=null) DisplayNameSetEvent(this, new EventArgs());
        }

        public event EventHandler DisplayNameSet {
            add { DisplayNameSetEvent += value; }
            remove { DisplayNameSetEvent -= value; }
        }

        public static DependencyProperty ChildrenProperty =
            DependencyProperty.Register("Children", typeof(ObservableCollection<EditItem>), typeof(EditItem),
            new PropertyMetadata(new ObservableCollection<EditItem>()));

        #region Private

        private event EventHandler DisplayNameSetEvent;
        private object _target;
        private string _description;
        private PropertyInfo _propInfo;
        private Type _type;
        private bool _isCollection;
        private Type _elementType;

        #region Reflection

        private void ReflectChildren() {
            // Primitive types get no children. For enumerables other than string, a non-string
            // element type marks the node as a collection. A string element type falls back to
            // property reflection, and an element type that cannot be found yields no children.
            if (!_type.IsPrimitive) {
                if (_type.GetInterface("IEnumerable") != null && _type!=typeof(string)) {
                    _elementType = TypeFns.GetElementType(_type);
                    if (_elementType!=null) {
                        if (_elementType != typeof(string)) {
                            _isCollection = true;
                            ReflectCollection(_type, this.Value as IEnumerable, _elementType);
                            return;
                        }
                        else ReflectProperties(this.Type, this.Value);
                    }
                }
                else {
                    ReflectProperties(this.Type, this.Value);
                }
            }
        }

        private void ReflectCollection(Type collectionType, IEnumerable collection, Type elementType) {
            // A null collection adds nothing; otherwise each element becomes an object node typed
            // by its runtime type.
            if (collection == null) return;
            foreach (var target in collection) {
                EditItem childEditItem = new EditItem(target);
                childEditItem.DisplayNameSet += new EventHandler(Child_DisplayNameSet);
                this.Children.Add(childEditItem);
            }
        }

        private void Child_DisplayNameSet(object sender, EventArgs e) {
            this.SetDisplayName();
        }

        private void ReflectProperties(Type type, object target) {
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).
                ForEach(pi => Reflect(pi, target));
        }

        /// <summary>
        /// Only non-indexed, visible properties whose declaring type's full name contains
        /// "FensaFen" become children; properties declared on other base types are skipped.
        /// </summary>
        private void Reflect(PropertyInfo propInfo, object target) {
            // Indexers are excluded because they cannot be read without index arguments.
            if (propInfo.GetIndexParameters().Length == 0 &&
                propInfo.DeclaringType.FullName.Contains("FensaFen") &&
                ConfigEditorAttribute.IsPropertyVisible(propInfo)) {
                EditItem childEditItem = new EditItem(propInfo, target);
                childEditItem.DisplayNameSet += new EventHandler(Child_DisplayNameSet);
                this.Children.Add(childEditItem);
            }
        }

        #endregion
        #endregion

    }
}

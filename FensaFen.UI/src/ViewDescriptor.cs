using System;
using System.ComponentModel;
using FensaFen.Util;
using System.Diagnostics.CodeAnalysis;

namespace FensaFen.UI {
  /// <summary>
  /// Provides metadata for views and view models.
  /// </summary>
  public class ViewDescriptor : INotifyPropertyChanged {
    private object mPropertyRoot;
    private string mPropertyPath;
    private string mDisplayName;
    private string mBindingName;
    private IDataConverter mConverter;
    private PropertyDescriptor mDescriptor;
    private IDataConverter mUserSpecifiedConverter;

    /// <summary>
    /// Display name of the property represented by this descriptor.
    /// </summary>
    public string DisplayName {
      get { return mDisplayName; }
    }

    /// <summary>
    /// Object defining context in which property described by this descriptor occurs. 
    /// May be an object type or instance of <c>ITypedList</c>.
    /// </summary>
    public object PropertyRoot
    {
      get { return mPropertyRoot; }
    }

    /// <summary>
    /// Property path relative to object described by <see cref="ViewDescriptor.PropertyRoot"/>.
    /// </summary>
    public string PropertyPath
    {
      get { return mPropertyPath; }
    }

    /// <summary>
    /// Data type of this descriptor's property.
    /// </summary>
    public Type DataType {
      get {
        // This is null whenever no converter is set.
        if (this.DataConverter == null) return null;
        return this.DataConverter.DataType;
      }
    }

    /// <summary>
    /// Data converter used to format and parse this descriptor's property.
    /// </summary>
    public IDataConverter DataConverter {
      get { return mConverter; }
      set {
        // The event is raised only when the reference changes. Reassigning the same converter
        // after changing its settings notifies no one.
        if (mConverter != value) {
          mConverter = value;
          OnPropertyChanged("DataConverter");
        }
      }
    }

    /// <summary>
    /// Name of this descriptor's property.
    /// </summary>
    public string Name {
      // The name is the full path, so "Address.City" is returned as is, not "City".
      get { return mPropertyPath; }
    }

    /// <summary>
    /// Binding name of this descriptor's property.
    /// </summary>
    public string BindingName {
      get { return mBindingName; }
    }

    /// <summary>
    /// Property descriptor belonging to property this descriptor represents.
    /// </summary>
    [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
    public PropertyDescriptor PropertyDescriptor {
      get { return mDescriptor; }
    }

    /// <summary>
    /// Data converter supplied when this descriptor was created, if any.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IDataConverter UserSpecifiedConverter {
      get { return mUserSpecifiedConverter; }
    }

    /// <summary>
    /// Notification that <see cref="IDataConverter"/> used by this descriptor has changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Initializes new descriptor instance for specified type and property path.
    /// </summary>
    /// <param name="pObjectType"><c>Type</c> object describing object instance containing indicated property path.</param>
    /// <param name="pPropertyPath">Property path relative to specified object.</param>
    public ViewDescriptor(Type pObjectType, string pPropertyPath) :
      this(pPropertyPath, pObjectType, pPropertyPath, null) { }

    /// <summary>
    /// Initializes new descriptor instance for specified type and property path.
    /// </summary>
    /// <param name="pObjectType"><c>Type</c> object describing object instance containing indicated property path.</param>
    /// <param name="pPropertyPath">Property path relative to specified object.</param>
    /// <param name="pConverter">Data converter to be used with indicated property.</param>
    public ViewDescriptor(Type pObjectType, string pPropertyPath, IDataConverter pConverter) :
      this(pPropertyPath, pObjectType, pPropertyPath, pConverter) { }

    /// <summary>
    /// Initializes new descriptor instance for specifed display name, type, and property path.
    /// </summary>
    /// <param name="pDisplayName">Display name of property.</param>
    /// <param name="pObjectType"><c>Type</c> object describing object instance containing indicated property path.</param>
    /// <param name="pPropertyPath">Property path relative to specified object.</param>
    public ViewDescriptor(string pDisplayName, Type pObjectType, string pPropertyPath) :
      this(pDisplayName, pObjectType, pPropertyPath, null) { }

    /// <summary>
    /// Initializes new descriptor instance for specifed display name, type, and property path.
    /// </summary>
    /// <param name="pDisplayName">Display name of property.</param>
    /// <param name="pObjectType"><c>Type</c> object describing object instance containing indicated property path.</param>
    /// <param name="pPropertyPath">Property path relative to specified object.</param>
    /// <param name="pConverter">Data converter to be used with indicated property.</param>
    public ViewDescriptor(string pDisplayName, Type pObjectType, string pPropertyPath, IDataConverter pConverter) {
      // The display name is set before Initialize. The other constructors pass the path or the
      // descriptor name as the display name when none is given.
      mDisplayName = pDisplayName;
      Initialize(pObjectType, pPropertyPath, pConverter);
    }

    /// <summary>
    /// Initializes new descriptor instance for specifed display name, type, type of presentation, and property path.
    /// </summary>
    /// <param name="pDisplayName">Display name of property.</param>
    /// <param name="pObjectType"><c>Type</c> object describing object instance containing indicated property path.</param>
    /// <param name="pTypedList"><c>ITypedList</c> instance providing property metadata.</param>
    /// <param name="pPropertyPath">Property path relative to object with indicated type.</param>
    /// <param name="pConverter">Data converter to be used with indicated property.</param>
    public ViewDescriptor(string pDisplayName, Type pObjectType, ITypedList pTypedList, string pPropertyPath, IDataConverter pConverter) {
      mDisplayName = pDisplayName;
      // Descriptor lookup uses both pObjectType and pTypedList, but only the list is kept as
      // PropertyRoot.
      Initialize(pObjectType, pTypedList, pPropertyPath, pConverter);
    }

    /// <summary>
    /// Initializes new descriptor instance for property descriptor.
    /// </summary>
    /// <param name="pDescriptor"><c>PropertyDescriptor</c> belonging to desired property.</param>
    public ViewDescriptor(PropertyDescriptor pDescriptor) :
      this(pDescriptor.Name, pDescriptor) { }

    /// <summary>
    /// Initializes new descriptor instance for property descriptor.
    /// </summary>
    /// <param name="pDescriptor"><c>PropertyDescriptor</c> belonging to desired property.</param>
    /// <param name="pConverter">Data converter to be used with indicated property.</param>
    public ViewDescriptor(PropertyDescriptor pDescriptor, IDataConverter pConverter) :
      this(pDescriptor.Name, pDescriptor, pConverter) { }

    /// <summary>
    /// Initializes new descriptor instance for descriptor of indicated property
    /// with specified display name.
    /// </summary>
    /// <param name="pDisplayName">Display name of property.</param>
    /// <param name="pDescriptor"><c>PropertyDescriptor</c>> belonging to desired property.</param>
    public ViewDescriptor(string pDisplayName, PropertyDescriptor pDescriptor) :
      this(pDisplayName, pDescriptor, null) { }

    /// <summary>
    /// Initializes new descriptor instance for descriptor of indicated property
    /// with specified display name.
    /// </summary>
    /// <param name="pDisplayName">Display name of property.</param>
    /// <param name="pDescriptor"><c>PropertyDescriptor</c> belonging to desired property.</param>
    /// <param name="pConverter">Data converter to be used with indicated property.</param>
    [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
    public ViewDescriptor(string pDisplayName, PropertyDescriptor pDescriptor, IDataConverter pConverter) {
      mDisplayName = pDisplayName;
      Initialize(pDescriptor, pConverter);
    }

    /// <summary>
    /// Returns value of <see cref="Attribute"/> instance of given type associated
    /// with this descriptor's property.
    /// </summary>
    /// <param name="pAttributeType"><c>Type</c> of desired <c>Attribute</c> instance.</param>
    /// <returns><c>Attribute</c> instance.</returns>
    public Attribute GetAttribute(Type pAttributeType) {
      // This throws NullReferenceException when no descriptor was resolved for the path. For an
      // attribute type the property lacks, AttributeCollection returns that type's default
      // instance if it defines one, otherwise null.
      return PropertyDescriptor.Attributes[pAttributeType];
    }

    /// <summary>
    /// <b>Deprecated</b>. This method is present for backwards compatibility and will be removed
    /// in a future release.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void DisableDynamicConverterResolution() {
      if (mUserSpecifiedConverter == null) {
        IDataConverter lConvert = new DefaultConverter();
        // The cast requires PropertyRoot to be a Type. A root set from an ITypedList makes it
        // throw InvalidCastException. Descriptors built from a PropertyDescriptor leave the root
        // null.
        lConvert.InitializeFrom((Type) this.PropertyRoot, this.PropertyPath);
        DataConverter = lConvert;
      }
      // A supplied DefaultConverter replaces the one derived at construction. Assigning a
      // different instance raises PropertyChanged.
      if (mUserSpecifiedConverter is DefaultConverter) DataConverter = mUserSpecifiedConverter;
    }

    /// <summary>
    /// Sets the underlying property descriptor.
    /// </summary>
    /// <param name="pDescriptor">Property descriptor instance.</param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
    public void SetPropertyDescriptor(PropertyDescriptor pDescriptor) {
      // Only the path, binding name and descriptor change here. DataConverter,
      // UserSpecifiedConverter and PropertyRoot keep the values set at construction.
      mPropertyPath = pDescriptor.Name;
      mBindingName = pDescriptor.Name;
      mDescriptor = pDescriptor;
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for specified property.
    /// </summary>
    /// <param name="pPropertyName">Name of property that changed.</param>
    protected void OnPropertyChanged(string pPropertyName) {
      OnPropertyChanged(new PropertyChangedEventArgs(pPropertyName));
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> with supplied event args instance.
    /// </summary>
    /// <param name="pArgs"><c>PropertyChangedEventArgs</c> instance to be passed with event.</param>
    protected void OnPropertyChanged(PropertyChangedEventArgs pArgs) {
      // PropertyChanged is raised only when a handler is attached. A null handler list is skipped
      // without error.
      if (PropertyChanged != null) PropertyChanged(this, pArgs);
    }

    private void Initialize(PropertyDescriptor pDescriptor, IDataConverter pConverter) {
      mPropertyPath = pDescriptor.Name;
      mBindingName = pDescriptor.Name;
      mDescriptor = pDescriptor;
      // Descriptor-based construction leaves PropertyRoot null. It never applies the nested-path
      // Disabled rule because the path is a single descriptor name.
      InitializeConverter(pConverter);
    }

    private void Initialize(Type pObjectType, string pPropertyPath, IDataConverter pConverter) {
      mPropertyRoot = pObjectType; 
      // Descriptors are shared per type through PropertyDescriptorList. A descriptor resolved here
      // is added to the list so later lookups of the same path on the same type find it. An
      // unresolved path is not cached, and mDescriptor stays null.
      PropertyDescriptorList lDescriptors = PropertyDescriptorList.Get(pObjectType);
      mDescriptor = lDescriptors.Find(pPropertyPath);
      if (mDescriptor == null) {
        mDescriptor = PropertyDescriptorFns.GetPropertyDescriptor(pObjectType, pPropertyPath);
        if (mDescriptor != null) lDescriptors.Add(mDescriptor);
      }
      Initialize(pPropertyPath, pConverter);
    }
    private void Initialize(Type pObjectType, ITypedList pTypedList, string pPropertyPath, IDataConverter pConverter) {
      // PropertyRoot is the typed list here, not pObjectType, so code that expects a Type root
      // cannot handle this form.
      mPropertyRoot = pTypedList; 
      mDescriptor = PropertyDescriptorFns.GetPropertyDescriptor(pObjectType, pTypedList, pPropertyPath);
      Initialize(pPropertyPath, pConverter);
    }

    private void Initialize(string pPropertyPath, IDataConverter pConverter) {
      mPropertyPath = pPropertyPath;
      // The binding name is derived from the path here, whereas descriptor-based construction uses
      // the descriptor name for both the path and the binding name.
      mBindingName = PropertyDescriptorFns.GetBindingName(pPropertyPath);
      InitializeConverter(pConverter);
      // Only a converter derived here is forced to Disabled on a nested path such as
      // "Address.City". A converter supplied by the caller keeps its Editability, and that
      // includes a DefaultConverter.
      if (IsNestedPropertyPath(pPropertyPath) && pConverter == null) 
        if (mConverter.IsEditable) mConverter.Editability = Editability.Disabled;
    }

    private void InitializeConverter(IDataConverter pConverter) {
      // This is recorded before the null and DefaultConverter checks, so it always reflects what
      // the caller passed. DisableDynamicConverterResolution relies on it.
      mUserSpecifiedConverter = pConverter;
      // A supplied DefaultConverter is never used directly. A fresh default is built from
      // mDescriptor and only the supplied Editability is copied onto it. mUserSpecifiedConverter
      // still holds the supplied instance.
      if (pConverter == null || pConverter is DefaultConverter) {
        // mDescriptor must be assigned before this call. It is null when the path could not be
        // resolved.
        mConverter = UI.DataConverter.GetDefaultConverter(mDescriptor);
        if (pConverter != null) mConverter.Editability = pConverter.Editability;
      } else {
        mConverter = pConverter;
      }
    }

    /// <summary>
    /// Indicates whether specified property path indicates nested property path.
    /// </summary>
    /// <param name="pPropertyPath">Property path indicating element in object hierarchy.</param>
    /// <returns>True if path indicates nested object.</returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsNestedPropertyPath(string pPropertyPath) {
      if (pPropertyPath == null) return false;
      // Any dot makes the path nested. A null path counts as not nested.
      return pPropertyPath.IndexOf('.') >= 0;
    }
  }
}

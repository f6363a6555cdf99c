using System;
using System.ComponentModel;

using System.Collections.Generic;
using System.Reflection;

namespace FensaFen.Util
{

  /// <summary>A class that allows the creation of a PropertyDescriptors on the fly. This class would typically
  /// be used when dynamically adding, removing or changing the properties available for
  /// an Object.
  /// </summary>
  public class AdaptedPropertyDescriptor : PropertyDescriptor {

    /// <summary>
    /// Empty only for the whole-object descriptor, where the adapter works on the component itself
    /// rather than a member.
    /// </summary>
    private String mPropertyPath;
    private IPropertyAdapter mPropertyAdapter;
    private String mDisplayName;
    private String mDescription;
    private Type mComponentType;

    public override Type ComponentType {
      get {
        return mComponentType;
      }
    }

    /// <summary>
    /// The adapter does every read, write and type lookup, so it must be set before any of those
    /// members is used.
    /// </summary>
    public IPropertyAdapter PropertyAdapter {
      get {
        return mPropertyAdapter;
      }
      protected set {
        mPropertyAdapter = value;
      }
    }

    public string PropertyPath {
      get { return mPropertyPath; }
    }

    public override String DisplayName {
      get {
        // Null means no override was set, so the name or attribute-derived text from the base
        // descriptor is used.
        if (mDisplayName == null) { return base.DisplayName; }
        return mDisplayName;
      }
    }

    public override String Description {
      get {
        if (mDescription == null) { return base.Description; }
        return mDescription;
      }
    }

    /// <summary>Gets a bool indicating whether this property is read only.
    ///</summary>
    public override bool IsReadOnly {
      get { return mPropertyAdapter.ReadOnly;}
    }


    /// <summary>Gets the data type of the property.
    ///</summary>
    public override Type PropertyType {
      get { return mPropertyAdapter.GetPropertyType(); }
    }

    public AdaptedPropertyDescriptor(Type pComponentType)
      : this("__Self", pComponentType, String.Empty) {
    }

    /// <summary>
    /// The name comes from GetBindingName, because a path such as "Address.City" cannot be a name:
    /// the private constructor rejects any '.'.
    /// </summary>
    public AdaptedPropertyDescriptor(Type pComponentType, string pPropertyPath)
      : this(GetBindingName(pPropertyPath), pComponentType, pPropertyPath) {
    }

    /// <summary>
    /// Keeps the parent's component type, so a child descriptor still reads from the root object,
    /// for example parent "Address" plus "City" reads "Address.City".
    /// </summary>
    public AdaptedPropertyDescriptor(AdaptedPropertyDescriptor pParentDescriptor, string pPropertyPath)
      : this(pParentDescriptor.ComponentType, GetPropertyPath(pParentDescriptor, pPropertyPath)) {

    }

    public AdaptedPropertyDescriptor(string pPropertyName, Type pComponentType, Type pPropertyType,
      GetterDelegate pGetterDelegate, SetterDelegate pSetterDelegate)
      : this(pPropertyName, pComponentType, pPropertyType, pGetterDelegate, pSetterDelegate, null) {
    }

    public AdaptedPropertyDescriptor(string pPropertyName, Type pComponentType, Type pPropertyType,
      GetterDelegate pGetterDelegate, SetterDelegate pSetterDelegate, Attribute[] pAttributes)
      : this(pPropertyName) {

      mPropertyPath = pPropertyName;
      mComponentType = pComponentType;
      if (pAttributes != null) { this.AttributeArray = pAttributes; }

      // A null property type is treated as Object so the adapter factory always gets a type.
      Type propertyType = pPropertyType == null ? typeof(Object) : pPropertyType;
      mPropertyAdapter = PropertyAdapterFactory.GetAdapter(propertyType, pGetterDelegate, pSetterDelegate);
    }

    public AdaptedPropertyDescriptor(string pPropertyName, Type pComponentType, IPropertyAdapter pPropertyAdapter,
      Attribute[] pAttributes)
      : this(pPropertyName) {

      mPropertyPath = pPropertyName;
      mComponentType = pComponentType;

      mPropertyAdapter = pPropertyAdapter;
      if (pAttributes != null) { this.AttributeArray = pAttributes; }
    }

    public AdaptedPropertyDescriptor(string pPropertyName, Type pComponentType, string pPropertyPath)
      : this(pPropertyName) {

      // A null or empty path describes the component itself and is stored as "" so cache keys and
      // child paths treat null and empty alike.
      if (String.IsNullOrEmpty(pPropertyPath)) {
        mPropertyPath = String.Empty;
        mPropertyAdapter = new SelfPropertyAdapter(pComponentType);
      } else {
        mPropertyPath = pPropertyPath;
        mPropertyAdapter = PropertyAdapterFactory.GetAdapter(pComponentType, pPropertyPath);
      }

      mComponentType = pComponentType;
      InitAttributes(pComponentType, pPropertyPath);
    }

    /// <summary>
    /// Resolves the path through the typed list's own descriptors, not reflection, so members that
    /// exist only there can be reached.
    /// </summary>
    public AdaptedPropertyDescriptor(string pPropertyName, Type pComponentType, ITypedList pTypedList, string pPropertyPath)
      : this(pPropertyName) {

      mPropertyPath = pPropertyPath;
      mComponentType = pComponentType;
      mPropertyAdapter = PropertyAdapterFactory.GetAdapter(pTypedList, pPropertyPath);
      InitAttributes(pTypedList, pPropertyPath);
    }

    /// <summary>
    /// Every public constructor chains through here, so no descriptor can have a '.' in its name.
    /// </summary>
    private AdaptedPropertyDescriptor(string pPropertyName) : base(pPropertyName, null) {
      if (pPropertyName.IndexOf(".") >= 0) throw new ArgumentException("Invalid PropertyName: " + pPropertyName + " A AdaptedPropertyDescriptor cannot have a '.' in its name");
    }


    /// <summary>
    /// The cache key is the root component type plus the full joined path, so the same nested
    /// property reached through different parents gives one shared instance.
    /// </summary>
    public AdaptedPropertyDescriptor Get(String pPropertyName) {
      return Get(ComponentType, GetPropertyPath(this, pPropertyName));
    }

    public T Get<T>(String pPropertyName) where T : AdaptedPropertyDescriptor {
      String testPropertyPath = GetPropertyPath(this, pPropertyName);
      Pair<Type, String> hashKey = new Pair<Type, String>(this.ComponentType, testPropertyPath);
      T result = null;
      AdaptedPropertyDescriptor descriptor;
      // An entry of another descriptor class under the same key is not a T, so it is replaced by a
      // new T in the shared cache.
      if (msPropertyDescriptorMap.TryGetValue(hashKey, out descriptor)) {
        result = descriptor as T;
      }
      if (result == null) {
        // T must have a public constructor taking (AdaptedPropertyDescriptor, string), otherwise
        // Activator throws at run time.
        result = (T) Activator.CreateInstance(typeof (T), this, pPropertyName);
        msPropertyDescriptorMap[hashKey] = result;
      }
      return result;
    }

    public static AdaptedPropertyDescriptor Get(Type pComponentType) {
      return Get(pComponentType, String.Empty);
    }

    /// <summary>
    /// Entries are never removed, so every type and path looked up stays cached for the process
    /// lifetime.
    /// </summary>
    public static AdaptedPropertyDescriptor Get(Type pComponentType, String pPropertyPath) {
      Pair<Type, String> hashKey = new Pair<Type, String>(pComponentType, pPropertyPath);
      AdaptedPropertyDescriptor descriptor;
      if (msPropertyDescriptorMap.TryGetValue(hashKey, out descriptor)) {
        return descriptor;
      }
      descriptor = new AdaptedPropertyDescriptor(pComponentType, pPropertyPath);
      // The Dictionary has no lock, so concurrent calls from several threads can corrupt the
      // cache.
      msPropertyDescriptorMap[hashKey] = descriptor;
      return descriptor;
    }

    /// <summary>
    /// Can the value of this property be reset?
    /// </summary>
    /// <param name="pObject">The pObject to test to see if the value can be reset</param>
    public override bool CanResetValue(Object pObject) {
      return false;
    }

    /// <summary>
    /// Reset the value of this property on this pObject.
    /// </summary>
    /// <param name="pObject">The pObject to reset the value of this property on</param>
    public override void ResetValue(Object pObject) {
    }

    /// <summary>
    /// Determine if the value of this property on this pObject should be serialized.
    /// </summary>
    /// <param name="pObject">The pObject to check the value serialization on</param>
    public override bool ShouldSerializeValue(Object pObject) {
      return false;
    }

    /// <summary>
    /// Gets the value for this property on this pObject.
    /// </summary>
    /// <param name="pObject">The pObject to get the value of this property off</param>
    public override Object GetValue(Object pObject) {
      return mPropertyAdapter.GetValue(pObject);

    }

    /// <summary>
    /// Sets the value for this property on this pObject.
    /// </summary>
    /// <param name="pObject">The pObject to set the value of this property on</param>
    /// <param name="pValue">The value of the property</param>
    public override void SetValue(Object pObject, Object pValue) {
      mPropertyAdapter.SetValue(pObject, pValue);
    }

    /// <summary>
    /// Returns the string for this instance of AdaptedPropertyDescriptor.
    /// </summary>
    public override String ToString() {
      return Name;
    }

    public void SetDisplayName(String pDisplayName) {      
      mDisplayName = pDisplayName;
    }

    public void SetDescription(String pDescription) {
      mDescription = pDescription;
    }

    protected static string GetBindingName(string pPropertyPath) {
      return PropertyDescriptorFns.GetBindingName(pPropertyPath);
    }

    protected static string GetPropertyPath(AdaptedPropertyDescriptor pParentDescriptor, String pPropertyPath) {
      string tempPropertyPath = pParentDescriptor.PropertyPath + "." + pPropertyPath;
      // Drops the leading '.' that an empty parent path leaves: "" + "." + "Name" gives "Name",
      // and "Address" + "." + "City" gives "Address.City".
      return tempPropertyPath.StartsWith(".") ? tempPropertyPath.Substring(1) : tempPropertyPath;
    }

    private void InitAttributes(Type pComponentType, string pPropertyPath) {
      if (!String.IsNullOrEmpty(pPropertyPath)) {
        string[] propertyPathComponents = pPropertyPath.Split('.');
        Type currentType = pComponentType;
        PropertyInfo propInfo = null;
        // Each segment is looked up on the type reached by the previous one, so only the last
        // property's attributes are kept.
        foreach (string propertyPathComponent in propertyPathComponents) {
          propInfo = ReflectionFns.GetProperty(currentType, propertyPathComponent);
          currentType = DBDataTypeAttribute.GetPropertyType(propInfo);
        }
        Object[] allAttributes = propInfo.GetCustomAttributes(true);
        // With no custom attributes the array is left as it was, not replaced by an empty one.
        if (allAttributes.Length > 0) {
          this.AttributeArray = (Attribute[])CollectionFns.ToArray(allAttributes, typeof(Attribute));
        }
      }
    }


    private void InitAttributes(ITypedList pTypedList, string pPropertyPath) {
      // Only the first segment comes from the typed list; deeper segments use TypeDescriptor on
      // the type reached so far.
      var propertyPathComponents = pPropertyPath.Split('.');
      var currentPropertyDescriptors = pTypedList.GetItemProperties(null);
      PropertyDescriptor currentPropertyDescriptor = null;
      foreach (var propertyPathComponent in propertyPathComponents) {
        currentPropertyDescriptor = currentPropertyDescriptors[propertyPathComponent];
        currentPropertyDescriptors = TypeDescriptor.GetProperties(DBDataTypeAttribute.GetPropertyType(currentPropertyDescriptor));
      }
      this.AttributeArray = (Attribute[])CollectionFns.ToArray(currentPropertyDescriptor.Attributes, typeof (Attribute));
    }

    /// <summary>
    /// Static and shared by every component type and caller.
    /// </summary>
    private static Dictionary<Pair<Type, string>, AdaptedPropertyDescriptor> msPropertyDescriptorMap = new Dictionary<Pair<Type, string>, AdaptedPropertyDescriptor>();
  }
}

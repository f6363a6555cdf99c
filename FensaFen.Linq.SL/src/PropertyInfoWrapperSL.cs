/*
 * Makes PropertyInfo usable in DataContract serialization in two ways. PropertyInfoWrapper marks
 * the PropertyInfo itself as the data member and stores it through the base MemberInfo property.
 * PropertyInfoWrapperDCS instead records the property type here, while its base records the rest.
 * It restores the PropertyInfo by looking the property up by name on the declaring type.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// Internal proxy used to make PropertyInfo objects serializable.
  /// </summary>
  [DataContract]
  public class PropertyInfoWrapper : MemberInfoWrapper, IPropertyInfoWrapper {

    public static PropertyInfoWrapper Create(PropertyInfo propertyInfo) {
      return new PropertyInfoWrapper { PropertyInfo = propertyInfo };
    }

    protected PropertyInfoWrapper() { }

    [DataMember]
    public PropertyInfo PropertyInfo {
      get {
        // The cast assumes the base holds a PropertyInfo, which the setter below guarantees when
        // it is the only writer.
        return (PropertyInfo)MemberInfo;
      }
      set {
        MemberInfo = value;
      }
    }
  }

  /// <summary>
  /// Internal proxy used to make PropertyInfo objects serializable.
  /// </summary>
  [DataContract]
  public class PropertyInfoWrapperDCS : MemberInfoWrapperDCS, IPropertyInfoWrapper {

    public static PropertyInfoWrapperDCS Create(PropertyInfo propertyInfo) {
      return new PropertyInfoWrapperDCS { PropertyInfo = propertyInfo };
    }

    protected PropertyInfoWrapperDCS() { }

    public PropertyInfo PropertyInfo {
      get {
        return (PropertyInfo)Restore();
      }
      set {
        Initialize(value);
      }
    }

    [DataMember]
    public ITypeWrapper PropertyTypeWrapper { get; set; }

    protected void Initialize(PropertyInfo propertyInfo) {
      base.Initialize(propertyInfo);
      // A null PropertyInfo leaves PropertyTypeWrapper null.
      if (IsNull) return;
      PropertyTypeWrapper = new TypeWrapperSL(propertyInfo.PropertyType);
    }

    protected override MemberInfo FindMember() {
      var bindingFlags = BindingFlags.Public | BindingFlags.Instance |
                         BindingFlags.Static | BindingFlags.DeclaredOnly;
      // DeclaredOnly means a property inherited from a base type is not found on a derived
      // declaring type.
      var found = DeclaringTypeWrapper.Type.GetProperty(Name, bindingFlags);
      if (found == null)
        throw new Exception("Unable to locate property: " + Name);
      return found;
    }

    public override bool Equals(object obj) {
      if (this == obj) return true;
      var other = obj as PropertyInfoWrapperDCS;
      if (other == null) return false;

      // PropertyTypeWrapper is left out, so two wrappers with the same name and declaring type are
      // equal whatever property type they recorded.
      return Name.Equals(other.Name) &&
        DeclaringTypeWrapper.Equals(other.DeclaringTypeWrapper);
    }

    public override int GetHashCode() {
      return Name.GetHashCode() ^
        DeclaringTypeWrapper.GetHashCode();
    }

  }
}

using System;
using System.Linq;
using System.Data.Entity.Core.Metadata.Edm;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Base class for all metadata wrappers. Provides access to the parent wrapper object
  /// and the item that is being wrapped, as well as convenience methods used to extract
  /// FensaFen annotation attributes.
  /// </summary>
  public abstract class BaseMetadataWrapper {

    /// <summary>
    /// Create an instance of BaseMetadataWrapper
    /// </summary>
    /// <param name="parent">Parent object</param>
    /// <param name="itemToWrap">The metadata item we are wrapping</param>
    protected BaseMetadataWrapper(BaseMetadataWrapper parent, object itemToWrap) {
      Parent = parent;
      WrappedItem = itemToWrap;
    }

    /// <summary>
    /// Get a string value from the underlying metadata. The default value is returned
    /// if the attribute does not exist or its value is null.
    /// </summary>
    /// <param name="item">The metadata item to read from</param>
    /// <param name="attributeName">The unqualified annotation attribute name</param>
    /// <param name="defaultValue">The value returned when the attribute is missing</param>
    protected string GetAttributeAsString(MetadataItem item, string attributeName, string defaultValue) {
      var qualAttrName = "http://www.fensafen.com/edm/2012:" + attributeName;
      // If several properties match, only the first is read.
      var attr = item.MetadataProperties.FirstOrDefault(p => p.Name.Equals(qualAttrName, StringComparison.OrdinalIgnoreCase));
      if (attr == null) return defaultValue;
      // The cast throws if the annotation value is not a string.
      string result = (string)attr.Value;
      if (result == null) return defaultValue;
      return result;
    }

    /// <summary>
    /// Get a bool value from the underlying metadata. The default value is returned
    /// if the attribute does not exist or cannot be parsed as a bool.
    /// </summary>
    /// <param name="item">The metadata item to read from</param>
    /// <param name="attributeName">The unqualified annotation attribute name</param>
    /// <param name="defaultValue">The value returned when the attribute is missing or invalid</param>
    protected bool GetAttributeAsBool(MetadataItem item, string attributeName, bool defaultValue) {
      var qualAttrName = "http://www.fensafen.com/edm/2012:" + attributeName;
      var attr = item.MetadataProperties.FirstOrDefault(p => p.Name.Equals(qualAttrName, StringComparison.OrdinalIgnoreCase));
      if (attr == null) return defaultValue;
      bool result;
      // TryParse is case-insensitive and trims whitespace, so " TRUE " reads as true. A null value
      // parses as false here and yields the default.
      if (Boolean.TryParse((string)attr.Value, out result)) {
        return result;
      } else {
        return defaultValue;
      }
    }

    /// <summary>
    /// Get an int value from the underlying metadata. The default value is returned
    /// if the attribute does not exist or cannot be parsed as an int.
    /// </summary>
    /// <param name="item">The metadata item to read from</param>
    /// <param name="attributeName">The unqualified annotation attribute name</param>
    /// <param name="defaultValue">The value returned when the attribute is missing or invalid</param>
    protected int GetAttributeAsInt32(MetadataItem item, string attributeName, int defaultValue) {
      var qualAttrName = "http://www.fensafen.com/edm/2012:" + attributeName;
      var attr = item.MetadataProperties.FirstOrDefault(p => p.Name.Equals(qualAttrName, StringComparison.OrdinalIgnoreCase));
      if (attr == null) return defaultValue;
      Int32 result;
      // Values outside the Int32 range, or a null value, fail to parse and yield the default.
      if (Int32.TryParse((string)attr.Value, out result)) {
        return result;
      } else {
        return defaultValue;
      }
    }

    /// <summary>
    /// Get an enum value from the underlying metadata. The default value is returned
    /// if the attribute does not exist.
    /// </summary>
    /// <typeparam name="T">The enum type</typeparam>
    /// <param name="item">The metadata item to read from</param>
    /// <param name="attributeName">The unqualified annotation attribute name</param>
    /// <param name="defaultValue">The value returned when the attribute is missing</param>
    protected T GetAttributeAsEnum<T>(MetadataItem item, string attributeName, T defaultValue) where T : struct {
      var qualAttrName = "http://www.fensafen.com/edm/2012:" + attributeName;
      var attr = item.MetadataProperties.FirstOrDefault(p => p.Name.Equals(qualAttrName, StringComparison.OrdinalIgnoreCase));
      if (attr == null) return defaultValue;
      // Unlike the other readers, Enum.Parse throws on unknown or null text instead of returning
      // the default.
      T result = (T)Enum.Parse(typeof(T), (string)attr.Value);
      // A parsed numeric string such as "0" that is not a named member falls back to the default,
      // but only when it equals default(T).
      if (result.Equals(default(T)) && !Enum.IsDefined(typeof(T), attr.Value)) {
        return defaultValue;
      }
      return result;
    }

    /// <summary>
    /// Get an EnumClass instance from the underlying metadata. The default value is returned
    /// if the attribute does not exist or does not match an instance.
    /// </summary>
    /// <typeparam name="T">The EnumClass type</typeparam>
    /// <param name="item">The metadata item to read from</param>
    /// <param name="attributeName">The unqualified annotation attribute name</param>
    /// <param name="defaultValue">The value returned when the attribute is missing or invalid</param>
    protected T GetAttributeAsEnumClass<T>(MetadataItem item, string attributeName, T defaultValue) where T : EnumClass {
      var qualAttrName = "http://www.fensafen.com/edm/2012:" + attributeName;
      var attr = item.MetadataProperties.FirstOrDefault(p => p.Name.Equals(qualAttrName, StringComparison.OrdinalIgnoreCase));
      if (attr == null) return defaultValue;
      // An unmatched name returns null from Parse and so yields the default.
      var result = EnumClass.Parse<T>((string)attr.Value);
      if (result == null) return defaultValue;
      return result;
    }

    /// <summary>
    /// Equality and hashing follow the wrapped item, so two wrappers made over the same item
    /// compare equal.
    /// </summary>
    public override int GetHashCode() {
      return WrappedItem.GetHashCode();
    }

    public override bool Equals(object obj) {
      var other = obj as BaseMetadataWrapper;
      if (other == null) return false;
      return Object.Equals(WrappedItem, other.WrappedItem);
    }

    /// <summary>
    /// The parent of this metadata wrapper.
    /// </summary>
    public BaseMetadataWrapper Parent { get; protected set; }

    /// <summary>
    /// The metadata item whose attributes can be manipulated using this wrapper.
    /// </summary>
    protected Object WrappedItem { get; set; }

    /// <summary>
    /// Retrieve the root EdmxWrapper for this metadata item.
    /// </summary>
    public EdmxWrapper Edmx {
      get { return GetParent<EdmxWrapper>(); }
    }

    /// <summary>
    /// Retrieve the CsdlWrapper from this metadata item or one of its subsidiary items.
    /// </summary>
    public virtual CsdlWrapper Csdl {
      get { return GetParent<CsdlWrapper>(); }
    }

    /// <summary>
    /// Retrieve the nearest ancestor that is of type T.
    /// </summary>
    /// <typeparam name="T">Generic to search for in the hierarchy. Must be BaseMetadataWrapper or a subclass.</typeparam>
    /// <returns>The ancestor matching the type T</returns>
    public T GetParent<T>() where T : BaseMetadataWrapper {
      // The search includes this wrapper itself, so an EdmxWrapper returns itself from Edmx.
      if (this is T) {
        return (T)this;
      }

      // Returns null at the root when no ancestor has the requested type.
      if (Parent == null) return null;

      return Parent.GetParent<T>();
    }

    private void ThrowException(string msg) {
      throw new Exception(msg);
    }
  }
}

/*
 * Marks a class once; the property names passed are not stored.
 */
namespace System.Data.Services {
  [AttributeUsageAttribute(AttributeTargets.Class, AllowMultiple=false)]
  public sealed class IgnorePropertiesAttribute : Attribute {
    public IgnorePropertiesAttribute(params String[] propertyNames) {
    }
  }
}

/*
 * Single-use class attribute whose constructor accepts and ignores property names.
 */
namespace System.Data.Services {
  [AttributeUsageAttribute(AttributeTargets.Class, AllowMultiple = false)]
  public sealed class ETagAttribute : Attribute {
    public ETagAttribute(params String[] propertyNames) {
    }
  }
}

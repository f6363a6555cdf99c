/*
 * Class-only marker attribute whose constructor takes property names and discards them.
 */
namespace System.Data.Services.Common {
  [AttributeUsageAttribute(AttributeTargets.Class, AllowMultiple = false)]
  public sealed class DataServiceKeyAttribute : Attribute {
    public DataServiceKeyAttribute(params String[] propertyNames) {
    }
  }
}

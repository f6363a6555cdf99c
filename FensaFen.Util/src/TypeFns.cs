using System;
using System.Collections.Generic;

namespace FensaFen.Util {
  /// <summary>
  /// Helpers on types: nullable unwrapping, numeric types and generic instantiation.
  /// </summary>
  public static class TypeFns {

    /// <summary>T for Nullable&lt;T&gt;; the type itself otherwise.</summary>
    public static Type GetTypeUnderlyingNullableType(Type pType) {
      if (pType == null) return null;
      return Nullable.GetUnderlyingType(pType) ?? pType;
    }

    public static readonly Type[] NumericTypes = new[] {
      typeof(Byte), typeof(SByte), typeof(Int16), typeof(UInt16), typeof(Int32), typeof(UInt32),
      typeof(Int64), typeof(UInt64), typeof(Single), typeof(Double), typeof(Decimal)
    };

    /// <summary>An instance of the generic type definition closed over the given type arguments.</summary>
    public static object ConstructGenericInstance(Type pGenericTypeDefinition, params Type[] pTypeArguments) {
      return Activator.CreateInstance(pGenericTypeDefinition.MakeGenericType(pTypeArguments));
    }
  }

  /// <summary>
  /// Names the data type a property stands for in the data source when it differs from the
  /// declared type (e.g. a property typed object that holds an Int32 column).
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class DBDataTypeAttribute : Attribute {
    public DBDataTypeAttribute(Type pDataType) { DataType = pDataType; }
    public Type DataType { get; private set; }

    public static Type GetPropertyType(System.Reflection.PropertyInfo pPropertyInfo) {
      if (pPropertyInfo == null) return null;
      var attr = ReflectionFns.GetAttribute<DBDataTypeAttribute>(pPropertyInfo);
      return attr == null ? pPropertyInfo.PropertyType : attr.DataType;
    }

    public static Type GetPropertyType(System.ComponentModel.PropertyDescriptor pDescriptor) {
      if (pDescriptor == null) return null;
      var attr = pDescriptor.Attributes[typeof(DBDataTypeAttribute)] as DBDataTypeAttribute;
      return attr == null ? pDescriptor.PropertyType : attr.DataType;
    }
  }

  /// <summary>
  /// Converts values between the types of the data source and of the object model.
  /// </summary>
  public class TypeTransformManager {
    public static TypeTransformManager Instance { get { return msInstance; } }

    /// <summary>
    /// Converts <paramref name="pValue"/> to <paramref name="pOutputType"/>. Null and DBNull become
    /// DBNull when the value goes to a data column (<paramref name="pToDataSource"/>) that allows
    /// nulls, null where the output type allows it, and the type's default otherwise.
    /// </summary>
    public object Transform(object pValue, Type pOutputType, bool pAllowNull, bool pToDataSource, System.Data.DataColumn pColumn) {
      var type = TypeFns.GetTypeUnderlyingNullableType(pOutputType);
      if (pValue == null || pValue == DBNull.Value) {
        if (pToDataSource && pAllowNull) return DBNull.Value;
        if (pAllowNull || !type.IsValueType || type != pOutputType) return null;
        return Activator.CreateInstance(type);
      }
      if (type.IsInstanceOfType(pValue) || type == typeof(object)) return pValue;
      if (type.IsEnum) {
        return pValue is string ? Enum.Parse(type, (string)pValue) : Enum.ToObject(type, pValue);
      }
      if (type == typeof(Guid)) return pValue is byte[] ? new Guid((byte[])pValue) : new Guid(pValue.ToString());
      if (type == typeof(string)) return pValue.ToString();
      return Convert.ChangeType(pValue, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static readonly TypeTransformManager msInstance = new TypeTransformManager();
  }
}

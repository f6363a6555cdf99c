/*
 * Holds a PropertyInfo together with getter and setter delegates built once in the constructor, so
 * GetValue and SetValue call those delegates rather than the PropertyInfo.
 */
using System;
using System.Reflection;

namespace FensaFen.Core {

  internal class FastPropertyInfo {

    public FastPropertyInfo(PropertyInfo property) {
      Property = property;
      _getter = MemberInfoFns.BuildPropertyGetMemoized(property);
      _setter = MemberInfoFns.BuildPropertySetMemoized(property);
    }

    public Object GetValue(Object item) {
      return _getter(item);
    }

    public void SetValue(Object item, Object value) {
      _setter(item, value);
    }

    public PropertyInfo Property { get; private set; }

    public Type PropertyType { get { return Property.PropertyType; } }

    /// <summary>
    /// Assigned once in the constructor and invoked directly by GetValue and SetValue.
    /// </summary>
    private Func<Object, Object> _getter;
    private Action<Object, Object> _setter;

  }


}

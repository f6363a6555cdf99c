/*
 * Interfaces that expose one kind of reflection object as a settable property, so factory code can
 * return either wrapper variant.
 */
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Linq {
  public interface IMemberInfoWrapper {
    MemberInfo MemberInfo { get; set; }
  }

  public interface IConstructorInfoWrapper {
    ConstructorInfo ConstructorInfo { get; set; }
  }

  public interface IMethodInfoWrapper {
    MethodInfo MethodInfo { get; set; }
  }

  public interface IPropertyInfoWrapper {
    PropertyInfo PropertyInfo { get; set; }
  }

  public interface IFieldInfoWrapper {
    FieldInfo FieldInfo { get; set; }
  }
}

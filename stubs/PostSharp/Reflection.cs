// Stand-in for PostSharp (PostSharp.Reflection): location binding and member visibility.
namespace PostSharp.Reflection {
  using PostSharp.Aspects;

  /// <summary>Stand-in: direct access to the storage of a property or field, bypassing interceptors.</summary>
  public interface ILocationBinding {
    object GetValue(ref object instance, Arguments index);
    void SetValue(ref object instance, Arguments index, object value);
  }

  /// <summary>Stand-in: visibility of an introduced member.</summary>
  public enum Visibility {
    Default,
    Private,
    Family,
    Assembly,
    FamilyOrAssembly,
    FamilyAndAssembly,
    Public
  }
}

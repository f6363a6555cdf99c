using System;
using System.Globalization;
using FensaFen.Core.Reflection;
namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Configuration collection of verifier arguments.
  /// </summary>
  public class VerifierArgElementCollection : NamedElementCollection<VerifierArgElement> {
    /// <summary>
    /// Creates an instance of the <c>VerifierArgElementCollection</c> class.
    /// </summary>
    public VerifierArgElementCollection() {
    }

    /// <summary>
    /// Gets key at the specified index.
    /// </summary>
    /// <param name="index">Index of key</param>
    /// <returns>Key</returns>
    public string GetKey(int index) {
      return this[index].Name;
    }
    
    /// <summary>
    /// Gets the argument value.
    /// </summary>
    /// <param name="name">Name of argument</param>
    /// <param name="type">Type of argument</param>
    /// <returns>Argument as an object of the specified type.</returns>
    /// <remarks>
    /// Character arguments require the name of the character. Character arguments cannot use the Unicode encoding syntax i.e. \xnnnn.
    /// </remarks>
    public object GetValue(string name, Type type) {
      var isNullable = type.IsNullableType();
      if (this[name] == null)
        return isNullable ? null : type.GetDefaultValue();
      return isNullable ? Convert.ChangeType(this[name].Value, type.GetNonNullableType(), CultureInfo.InvariantCulture) :
        Convert.ChangeType(this[name].Value, type, CultureInfo.InvariantCulture);
    }
  }
}

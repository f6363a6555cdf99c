using FensaFen.Core;
using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// A three-valued flag where Default means unspecified. The protected constructors limit
  /// instances to these statics and subclasses.
  /// </summary>
  public class TriStateBoolean : EnumClass {
    public static TriStateBoolean True = new TriStateBoolean("True", "True");
    public static TriStateBoolean False = new TriStateBoolean("False", "False");
    public static TriStateBoolean Default = new TriStateBoolean("Default", "Default");

    /// <summary>
    /// Default value name for TriStateBoolean. The default is <see cref="Default"/>.
    /// </summary>
    public const string DefaultValueName = "Default";

    /// <summary>
    /// Returns the inclusive collection of TriStateBoolean instances. 
    /// </summary>
    /// <returns>The TriStateBoolean instances.</returns>
    public static IEnumerable<TriStateBoolean> GetInstances() {
      return EnumClass.GetInstances<TriStateBoolean>();
    }

    /// <summary>
    /// Protected constructor to guarantee that TriStateBoolean can be created only one of the three ways.
    /// </summary>
    /// <param name="name">Name of the class</param>
    protected TriStateBoolean(string name)
      : base(name, name) {
    }

    /// <summary>
    /// Protected constructor to guarantee that TriStateBoolean can be created only one of the three ways.
    /// </summary>
    /// <param name="name">Name of the class</param>
    /// <param name="description">Description of the class.</param>
    protected TriStateBoolean(string name, string description)
      : base(name, description) {
    }

    #region non-static

    /// <summary>
    /// Returns the "opposite" value of the called upon <see cref="TriStateBoolean"/>.
    /// </summary>
    /// <returns></returns>
    public TriStateBoolean Not() {
      // These checks compare references, which works only because each value exists as a single
      // shared static instance. Default maps to itself, and anything that is not True becomes
      // True.
      if (this == TriStateBoolean.Default) { // If it's not specified, then return it
        return TriStateBoolean.Default;
      } else if (this == TriStateBoolean.True) {
        return TriStateBoolean.False;
      } else {
        return TriStateBoolean.True;
      }

    }

    /// <summary>
    /// Gets the TriState as a simple nullable boolean.
    /// </summary>
    /// <returns>A nullable boolean. Not specified is represented as null as opposed to false.</returns>
    public Boolean? AsBoolean() {
      if (this == TriStateBoolean.Default) {
        return null;
      } else {
        // Default becomes null, not false, so callers can tell "unspecified" apart from an
        // explicit False.
        return (this == TriStateBoolean.True);
      }
    }


    #endregion non-static
  }
}

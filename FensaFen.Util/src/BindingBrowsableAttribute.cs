using System;

namespace FensaFen.Util {
  /// <summary>
  /// Attribute used to denote whether a given class should be browseable by data-binding functions.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
  public sealed class BindingBrowsableAttribute : Attribute {
    /// <summary>
    /// Fixed at construction. There is no parameterless constructor, so every use must state the
    /// flag.
    /// </summary>
    private bool mIsBrowsable;

    /// <summary>
    /// Whether the class or property should be browseable by data-binding.
    /// </summary>
    public bool IsBrowsable {
      get { return mIsBrowsable; }
    }

    /// <summary>
    /// Creates a new instance of <see cref="BindingBrowsableAttribute"/>.
    /// </summary>
    /// <param name="pIsBrowsable">True to denote an object or property should be expose
    /// ed via data binding.</param>
    public BindingBrowsableAttribute(bool pIsBrowsable) { mIsBrowsable = pIsBrowsable; }
  }
}

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq.Expressions;

namespace FensaFen.Core.Composition {
  /// <summary>
  /// MEF statics
  /// </summary>
  public class CompositionKey {

    /// <summary>
    /// Fake export metadata key
    /// </summary>
    public static string IsFake = "IsFake";

    ///<summary>Default export metadata key </summary> 
    public static string IsDefault = "IsDefault";
  }

}

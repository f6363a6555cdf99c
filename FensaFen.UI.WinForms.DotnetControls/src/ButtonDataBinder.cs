/*
 * Lets a Button show a bound value through its Text property, and offers it only as a low-fitness
 * choice for simple value types.
 */
namespace FensaFen.UI.WinForms.DotnetControls {

using System;
using System.Windows.Forms;

public class ButtonDataBinder : ControlDataBinder {
#region Properties - Overridden - Public

  public override System.Type ControlType {
    get {
      return typeof(Button);
    }
  }

  /// <summary>
  /// Name of the bindable property of this control; used for "adhoc" bindings. 
  /// </summary>
  public override string BindingPropertyName {
    get {
      return "Text";
    }
  }

#endregion
#region Methods: Overridden: Property/Protected

  /// <summary>
  /// A converter qualifies when its data type is string, DateTime or bool, or when it is a
  /// NumericConverter. Every qualifying converter scores UIFitness.Low and any other scores
  /// UIFitness.None.
  /// </summary>
  protected override double GetBaseFitness(IDataConverter pConverter) {
    if (pConverter.DataType != typeof(string) &&
        pConverter.DataType != typeof(System.DateTime) &&
        pConverter.DataType != typeof(bool) &&
        !(pConverter is NumericConverter)) {
      return UIFitness.None;
    }
    return UIFitness.Low;
  }

#endregion
}
}

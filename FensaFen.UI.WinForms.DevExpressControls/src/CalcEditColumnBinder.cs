using System;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {

  /// <summary>
  /// Provides XtraGridBindingManager support for the CalcEdit DevExpress control.
  /// </summary>
  public class CalcEditColumnBinder : XtraGridColumnBinder {
    /// <summary>
    /// Returns the type of the control being databound.
    /// </summary>
    /// <value>The type of the CalcEdit</value>
    public override Type ControlType {
      get {
        return typeof(CalcEdit);
      }
    }

    /// <summary>
    /// General fitness of what kind of controls should be used for a specified data type or Converter.
    /// </summary>
    /// <param name="pConverter">The data converter.</param>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Only editable numbers fit: decimals score 50, other numeric types 30.
      if ((pConverter is NumericConverter) && pConverter.IsEditable) {
        if (pConverter.DataType == typeof(decimal)) {
          return UIFitness.Moderate;
        } else {
          return UIFitness.Low;
        }
      }
      return UIFitness.None;
    }

    /// <summary>
    /// Derived classes must override this method to create the column edit
    /// for the XtraGrid column. 
    /// </summary>
    /// <returns>The column edit</returns>
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemCalcEdit();
    }

  }

}

using System;
using System.Windows.Forms;

using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace FensaFen.UI.WinForms.DevExpressControls {

  /// <summary>
  /// DataBinder implementation for binding to the DevExpress.XtraEditors.CalcEdit class.
  /// </summary>
  public class CalcEditDataBinder : DevExpressDataBinder {

    /// <summary>
    /// Returns the preferred control type for the binder.
    /// </summary>
    public override Type ControlType {
      get {
        return typeof(CalcEdit);
      }
    }

    /// <summary>
    /// Returns the default fitness provided by this binder for editable DataConverters
    /// of type NumericConverter, preferring decimal data.
    /// </summary>
    /// <param name="pConverter">DataConverter target for binding.</param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {


      // Read-only numeric converters score 0, leaving display-only numbers to other binders.
      if (pConverter is NumericConverter && pConverter.IsEditable) {
        if (pConverter.DataType == typeof(decimal)) {
          // Decimal data scores 50 against 30 for other numeric types, matching the spin binder
          // only for decimals.
          return UIFitness.Moderate;
        }
        return UIFitness.Low;
      }

      return UIFitness.None;

    }

  }

}

using System;
using System.Windows.Forms;
using FensaFen.UI;
using FensaFen.UI.WinForms;

using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// DataBinder implementation for binding to the DevExpress.XtraEditors.SpinEdit class.
  /// </summary>
  public class SpinEditDataBinder : DevExpressDataBinder {

    /// <summary>
    /// Returns the preferred control type for the binder.
    /// </summary>
    public override Type ControlType {
      get {
        return typeof(SpinEdit);
      }
    }

    /// <summary>
    /// Returns the default fitness provided by this binder for DataConverters
    /// of type NumericConverter.
    /// </summary>
    /// <param name="pConverter">DataConverter target for binding.</param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {

      // Any non-numeric converter scores 0, so this binder is never chosen for it.
      if (!(pConverter is NumericConverter)) return UIFitness.None;
      
      // Equals the calc binder's score for decimal data, so any tie between the two is settled by
      // the map and by fitness adjustments.
      return UIFitness.Moderate;
      
    }

    /// <summary>
    /// Initializes DevExpress.XtraEditors.SpinEdit to a state supporting binding.
    /// </summary>
    /// <param name="pControl">DevExpress.XtraEditors.SpinEdit control</param>
    /// <param name="pDescriptor">The associated ViewDescriptor.</param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {

      base.InitializeControl(pControl, pDescriptor);
      SpinEdit control = (SpinEdit)pControl;

      NumericConverter converter = pDescriptor.DataConverter as NumericConverter;
      // A ViewDescriptor whose converter is not numeric leaves the spin limits at the control's
      // defaults.
      if (converter == null) return;

      // Only range converters set limits. Max is set before Min; each goes through
      // Convert.ToDecimal, which throws if a bound is outside the decimal range.
      if (converter is NumericRangeConverter) {
        control.Properties.MaxValue = Convert.ToDecimal(((NumericRangeConverter)converter).MaxValue);
        control.Properties.MinValue = Convert.ToDecimal(((NumericRangeConverter)converter).MinValue);
      }

    }

  }
}

/*
 * Offers an UltraCalendarCombo for date properties, scoring one point below the standard
 * date-picker fitness.
 */
using System;
using FensaFen.UI.WinForms;
using System.Windows.Forms;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinSchedule;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraCalendarComboDataBinder : UltraControlDataBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraCalendarCombo);
      }
    }

    // Lower than DatePickers since this is not a picker & does not support TimeStyle
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return GetStandardDatePickerFitness(pConverter) - 1;
    }

    /// <summary>
    /// Adds nothing to the base behavior, so the combo's editability is set only by the base
    /// binder.
    /// </summary>
    protected  override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
    }
}
}

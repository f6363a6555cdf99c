/*
 * Binds an UltraColorPicker to a Color property through the control's Color property, scoring 80
 * for Color and 0 otherwise. It maps editability onto the control's flags.
 */
using System.Drawing;
using System;
using FensaFen.UI.WinForms;
using System.Windows.Forms;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraColorPickerDataBinder : UltraControlDataBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraColorPicker);
      }
    }

    public override string BindingPropertyName {
      get { return "Color"; }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (pConverter.DataType != typeof(Color)) return 0;
      return 80;
    }

    /// <summary>
    /// ReadOnly keeps the picker enabled but read-only. Disabled turns it off. Normal and Default
    /// leave it enabled and writable.
    /// </summary>
    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
      UltraColorPicker editor = (UltraColorPicker)pControl;
      editor.Enabled = pEditability != Editability.Disabled;
      editor.ReadOnly = pEditability == Editability.ReadOnly;
    }
}
}

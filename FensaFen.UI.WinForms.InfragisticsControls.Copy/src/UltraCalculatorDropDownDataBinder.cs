/*
 * Offers an UltraCalculatorDropDown as the edit control for any NumericConverter, at a fitness of
 * 60. It maps the property's editability onto the control's ReadOnly and Enabled flags.
 */
using System;
using FensaFen.UI.WinForms;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinEditors.UltraWinCalc;
using Validator = FensaFen.UI.Validator;
using System.Windows.Forms;
using Infragistics.Win.UltraWinMaskedEdit;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraCalculatorDropDownDataBinder : UltraControlDataBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraCalculatorDropDown);
      }
    }

    /// <summary>
    /// Unlike the grid column binder, this check ignores the data type and the editability, so a
    /// short also scores 60.
    /// </summary>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (pConverter is NumericConverter) return 60;
      return 0;
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      UltraCalculatorDropDown editor = (UltraCalculatorDropDown)pControl;
      IDataConverter converter = pDescriptor.DataConverter;
    }

    /// <summary>
    /// ReadOnly gives ReadOnly=true and Enabled=true. Disabled gives Enabled=false and
    /// ReadOnly=false. Normal and Default leave the control both enabled and writable.
    /// </summary>
    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
      UltraCalculatorDropDown editor = (UltraCalculatorDropDown)pControl;
      editor.ReadOnly = pEditability == Editability.ReadOnly;
      editor.Enabled = pEditability != Editability.Disabled;
    }
}
}

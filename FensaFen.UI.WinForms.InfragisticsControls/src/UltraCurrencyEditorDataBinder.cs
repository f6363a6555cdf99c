/*
 * Binds a standalone UltraCurrencyEditor to numeric data through its ValueObject property. It
 * copies the converter's format string into the control and maps Editability onto ReadOnly and
 * Enabled.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.Util;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

namespace FensaFen.UI.WinForms.InfragisticsControls {
  public class UltraCurrencyEditorDataBinder : UltraControlDataBinder {

    public override Type ControlType {
      get {
        return typeof(UltraCurrencyEditor);
      }
    }

    public override string BindingPropertyName {
      get {
        return "ValueObject";
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Any NumericConverter scores ModeratelyLow here, whatever its Editability; every other
      // converter scores None.
      if (pConverter as NumericConverter != null) {
        return UIFitness.ModeratelyLow;
      }
      return UIFitness.None;
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      UltraCurrencyEditor control = (UltraCurrencyEditor) pControl;
      IDataConverter conv = pDescriptor.DataConverter;
      // Other converters leave FormatString as the control already had it.
      if (conv as NumericConverter != null) {
        control.FormatString = ((NumericConverter) conv).FormatString;
      }
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
      UltraCurrencyEditor control = (UltraCurrencyEditor) pControl;
      // ReadOnly leaves the editor enabled but locked; Disabled switches it off.
      control.ReadOnly = pEditability == Editability.ReadOnly;
      control.Enabled = pEditability != Editability.Disabled;
    }

  }

}

/*
 * Binds a standalone UltraDateTimeEditor. After the base setup it allows an empty value for
 * Optional converters, takes the display format from a DateConverter, and maps Editability onto
 * ReadOnly and Enabled.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.Util;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

namespace FensaFen.UI.WinForms.InfragisticsControls {
  public class UltraDateTimeEditorDataBinder : UltraControlDataBinder {

    public override System.Type ControlType {
      get {
        return typeof(UltraDateTimeEditor);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardDatePickerFitness(pConverter);
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      UltraDateTimeEditor control = (UltraDateTimeEditor) pControl;
      IDataConverter conv = pDescriptor.DataConverter;
      // Optional data may be cleared, and the empty state shows UltraFns.NullValueText as read at
      // this moment, so later assignments to that field do not reach this control.
      if (conv.Editability == Editability.Optional) {
        control.Nullable = true;
        control.NullText = UltraFns.NullValueText;
      }
      // Without a DateConverter the control keeps its existing FormatString.
      if (conv as DateConverter !=  null) {
        DateConverter dconv = (DateConverter) conv;
        control.FormatString = dconv.FormatString;
      }
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
      UltraDateTimeEditor control = (UltraDateTimeEditor) pControl;
      // ReadOnly leaves the editor enabled but locked; Disabled switches it off.
      control.ReadOnly = pEditability == Editability.ReadOnly;
      control.Enabled = pEditability != Editability.Disabled;
    }

  }

}

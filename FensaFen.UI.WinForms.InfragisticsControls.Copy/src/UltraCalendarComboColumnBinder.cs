/*
 * Binds a grid column to an UltraCalendarCombo drop-down calendar. It scores 0 for every
 * converter. When it binds, the column gets a DropDownCalendar style and an editor component if it
 * has none. When the descriptor's converter is a DateConverter, the column also takes that
 * converter's format string.
 */
using System;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinSchedule;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraCalendarComboColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraCalendarCombo);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return 0;
    }


    public override object GetColumnEdit() {
      return new UltraCalendarCombo();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      ViewDescriptor descriptor = pBindingDescriptor.ViewDescriptor;
      // This replaces only a Default style, so a style set earlier on the column is kept.
      if (column.Style == ColumnStyle.Default)
        column.Style = ColumnStyle.DropDownCalendar;

      if (column.EditorComponent == null) {
        UltraCalendarCombo editor = (UltraCalendarCombo)GetColumnEdit();
        column.EditorComponent = editor;
      }

      // This reads the descriptor's effective DataConverter rather than the user-specified one.
      // Any other converter type leaves column.Format unchanged.
      if (descriptor.DataConverter is DateConverter) {
        DateConverter converter = (DateConverter)descriptor.DataConverter;
        column.Format = converter.FormatString;
      }

    }
}
}

/*
 * Offers UltraDateTimeEditor as a grid column editor, chosen by the shared date-picker fitness. On
 * binding it gives the column a drop-down calendar style, an editor and the DateConverter's
 * format.
 */
using System;
using System.Windows.Forms;
using FensaFen.Util;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;

namespace FensaFen.UI.WinForms.InfragisticsControls {
  public class UltraDateTimeEditorColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get {
        return typeof(UltraDateTimeEditor);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardDatePickerFitness(pConverter);
    }

    public override object GetColumnEdit() {
      return new UltraDateTimeEditor();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      // Style and editor are set only if not already chosen, so presets are kept.
      if (column.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default) {
        column.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.DropDownCalendar;
      }
      if (column.EditorControl == null) {
        UltraDateTimeEditor columnEdit = (UltraDateTimeEditor) GetColumnEdit();
        column.EditorControl = columnEdit;
      }
      ViewDescriptor view = pBindingDescriptor.ViewDescriptor;
      // Unlike style and editor, Format is overwritten on every bind whenever the converter is a
      // DateConverter.
      if (view.DataConverter as DateConverter != null) {
        DateConverter conv = (DateConverter) view.DataConverter;
        column.Format = conv.FormatString;
      }
    }

  }

}

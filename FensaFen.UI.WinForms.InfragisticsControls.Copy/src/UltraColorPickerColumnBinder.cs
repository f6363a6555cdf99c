/*
 * Binds a grid column to an UltraColorPicker. It scores 80 for Color data and 0 for any other
 * type. After the base binding, a Default-styled column becomes a Color column, and an editor is
 * created only if none is assigned.
 */
using System.Drawing;
using System;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraColorPickerColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraColorPicker);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (pConverter.DataType != typeof(Color)) return 0;
      return 80;
    }

    public override object GetColumnEdit() {
      return new UltraColorPicker();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      // Only a Default style is replaced, so an explicitly set style is kept.
      if (column.Style == ColumnStyle.Default)
        column.Style = ColumnStyle.Color;
      
      if (column.EditorComponent == null) {
        UltraColorPicker editor = (UltraColorPicker)GetColumnEdit();
        column.EditorComponent = editor;
      }
    }
}
}

/*
 * Binds a grid column to an UltraComboEditor and scores it with the standard combo-box fitness.
 * After the base binding, it makes a Default-styled column a DropDownList and supplies a new
 * editor when the column has none.
 */
using System;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraComboEditorColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraComboEditor);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return GetStandardComboBoxFitness(pConverter);
    }


    public override object GetColumnEdit() {
      return new UltraComboEditor();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      if (column.Style == ColumnStyle.Default)
        column.Style = ColumnStyle.DropDownList;

      // DropDownStyle is set only on an editor this binder creates. An editor assigned earlier
      // keeps its own setting.
      if (column.EditorComponent == null) {
        UltraComboEditor editor = (UltraComboEditor)GetColumnEdit();
        editor.DropDownStyle = DropDownStyle.DropDown;
        column.EditorComponent = editor;
      }
    }
}
}

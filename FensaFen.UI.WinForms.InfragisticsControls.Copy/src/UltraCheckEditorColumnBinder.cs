/*
 * Binds a grid column to an UltraCheckEditor and scores it with the standard check-box fitness.
 * The column style is set only when the view descriptor carries a user-specified converter. The
 * tri-state style is chosen from the descriptor's effective converter. An editor component is
 * supplied when the column has none.
 */
using System;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraCheckEditorColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraCheckEditor);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return GetStandardCheckBoxFitness(pConverter);
    }


    public override object GetColumnEdit() {
      return new UltraCheckEditor();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      ViewDescriptor descriptor = pBindingDescriptor.ViewDescriptor;
      IDataConverter converter = descriptor.UserSpecifiedConverter;
      IDataConverter descriptorConverter = descriptor.DataConverter;

      // When no converter is user-specified, the column keeps the style the base binding left it
      // with.
      if (converter != null) {
        if (descriptorConverter is ThreeStateBooleanConverter) {
          ThreeStateBooleanConverter boolConv = (ThreeStateBooleanConverter)descriptorConverter;
          // Normal editability always gives a plain CheckBox. Any other editability gives
          // TriStateCheckBox only if ThreeState is true. For example, ReadOnly with
          // ThreeState=true gives TriStateCheckBox, and Normal with ThreeState=true gives
          // CheckBox.
          column.Style = (boolConv.Editability == Editability.Normal) ? ColumnStyle.CheckBox : (boolConv.ThreeState) ? ColumnStyle.TriStateCheckBox : ColumnStyle.CheckBox;
        } else
          column.Style = ColumnStyle.CheckBox;
      }

      if (column.EditorComponent == null) {
        UltraCheckEditor editor = (UltraCheckEditor)GetColumnEdit();
        column.EditorComponent = editor;
      }
    }
}
}

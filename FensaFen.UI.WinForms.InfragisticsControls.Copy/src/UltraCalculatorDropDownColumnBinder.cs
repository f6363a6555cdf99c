/*
 * Binds a grid column to an UltraCalculatorDropDown editor. GetBaseFitness scores the converter,
 * then BindColumn runs the base binding, gives the column a DropDown style and supplies an editor
 * component when none is set.
 */
using System;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinEditors.UltraWinCalc;
using Infragistics.Win.UltraWinGrid;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraCalculatorDropDownColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraCalculatorDropDown);
      }
    }

    /// <summary>
    /// The checks run in order, so a short gets 0 even with a NumericConverter. Default editability
    /// also gives 0. Only a non-short, non-Default NumericConverter reaches 60.
    /// </summary>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (pConverter.DataType == typeof(short)) return 0;
      if (pConverter.Editability == Editability.Default) return 0;
      if (pConverter is NumericConverter) return 60;
      return 0;
    }


    public override object GetColumnEdit() {
      return new UltraCalculatorDropDown();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      if (column.Style == ColumnStyle.Default)
        column.Style = ColumnStyle.DropDown;

      // A new editor is created only when the column has none, so an editor assigned earlier is
      // kept.
      if (column.EditorComponent == null) {
        UltraCalculatorDropDown editor = (UltraCalculatorDropDown)GetColumnEdit();
        column.EditorComponent = editor;
      }
    }
}
}

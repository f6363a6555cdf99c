/*
 * Binds a grid column as a clickable button cell. It scores a fixed 10 for every converter. After
 * the base binding, it turns a Default-styled column into a Button column, keeps its buttons
 * visible at all times and centers the cell text.
 */
using System;
using Infragistics.Win;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinGrid;
using FensaFen.UI;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraButtonColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraButton);
      }
    }

    /// <summary>
    /// Returns 10 whatever the converter's data type or editability.
    /// </summary>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return 10;
    }


    public override object GetColumnEdit() {
      return new UltraButton();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      // Only a Default style is replaced, so a style already chosen for the column is kept.
      if (column.Style == ColumnStyle.Default)
        column.Style = ColumnStyle.Button;

      column.ButtonDisplayStyle = ButtonDisplayStyle.Always;
      column.CellAppearance.TextHAlign = HAlign.Center;
    }
}
}

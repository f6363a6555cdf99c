/*
 * Binds a property to a DataGrid check-box column. It reports DataGridBoolColumn as its control
 * type and scores converters with the shared check-box fitness. After the base binding it turns
 * off null values.
 */
namespace FensaFen.UI.WinForms.DotnetControls {
using System;
using System.Windows.Forms;

public class BoolColumnBinder : DataGridColumnBinder {
#region Methods: Overriden - Public

  public override global::System.Type ControlType {
    get {
      return typeof(DataGridBoolColumn);
    }
  }

  protected override double GetBaseFitness(IDataConverter pConverter) {
    return GetStandardCheckBoxFitness(pConverter);
  }

  public override DataGridColumnStyle CreateColumnStyle() {
    return new DataGridBoolColumn();
  }

  public override void BindColumn(DataGridColumnStyle pColumnStyle, ViewDescriptor pViewDescriptor) {
    base.BindColumn(pColumnStyle, pViewDescriptor);

    DataGridBoolColumn boolColumnStyle = (DataGridBoolColumn) pColumnStyle;

    // With AllowNull false, the column cycles between checked and unchecked only and never offers
    // the null state.
    boolColumnStyle.AllowNull = false;
  }

#endregion
}
}

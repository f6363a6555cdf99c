/*
 * Binds a property to a DataGridView check-box column. After the base column binding,
 * SetThreeState uses the view descriptor's converters to decide whether the column offers a third,
 * indeterminate state.
 */
namespace FensaFen.UI.WinForms.DotnetControls {

using System.Windows.Forms;

public class CheckBoxViewColumnBinder : DataGridViewColumnBinder {

#region Properties - Overridden - Public

  public override System.Type ControlType {
    get {
      return typeof(DataGridViewCheckBoxColumn);
    }
  }

#endregion
#region Methods: Overridden: Property/Protected

  protected override double GetBaseFitness(IDataConverter pConverter) {
    return GetStandardCheckBoxFitness(pConverter);
  }


#endregion
#region Methods: Overridden: Public

  public override DataGridViewColumn CreateColumn() {
    return new DataGridViewCheckBoxColumn();
  }

  public override void BindColumn(DataGridViewColumn pColumn, ViewDescriptor pViewDescriptor) {
    base.BindColumn(pColumn, pViewDescriptor);
    SetThreeState(pColumn, pViewDescriptor);
  }

#endregion
#region Methods: Private

  private void SetThreeState(DataGridViewColumn pColumn, ViewDescriptor pViewDescriptor) {
    DataGridViewCheckBoxColumn checkBoxColumn = (DataGridViewCheckBoxColumn) pColumn;
    IDataConverter userSpecifiedConverter = pViewDescriptor.UserSpecifiedConverter;
    IDataConverter dataConverter = pViewDescriptor.DataConverter;

    // With no user-specified converter, the column keeps whatever ThreeState value it already has.
    if (userSpecifiedConverter == null) {
      return;
    }

    if (dataConverter is ThreeStateBooleanConverter) {
      ThreeStateBooleanConverter threeStateConverter = (ThreeStateBooleanConverter) (dataConverter);
      // Three states are used only for a ThreeStateBooleanConverter that is not read-only and asks
      // for them. For example, a read-only three-state converter yields a two-state column, and
      // every other converter type also gets two states.
      checkBoxColumn.ThreeState = ((threeStateConverter.Editability != Editability.ReadOnly) && threeStateConverter.ThreeState);

    } else {
      checkBoxColumn.ThreeState = false;
    }


  }

#endregion
}
}

/*
 * Binds a property to a DataGridView combo-box column filled from the converter's ListConverter. A
 * list whose members are both named "__Self" is copied item by item, and any other list is
 * attached as the column's DataSource with its display and value members.
 */
namespace FensaFen.UI.WinForms.DotnetControls {

using System.Windows.Forms;

public class ComboBoxViewColumnBinder : DataGridViewColumnBinder {
#region Properties - Overridden - Public

  public override System.Type ControlType {
    get {
      return typeof(DataGridViewComboBoxColumn);
    }
  }

#endregion
#region Methods: Overridden: Property/Protected

  protected override double GetBaseFitness(IDataConverter pConverter) {
    return GetStandardComboBoxFitness(pConverter);
  }

#endregion
#region Methods: Overridden: Public

  public override DataGridViewColumn CreateColumn() {
    return new DataGridViewComboBoxColumn();
  }

  public override void BindColumn(DataGridViewColumn pColumn, ViewDescriptor pViewDescriptor) {
    base.BindColumn(pColumn, pViewDescriptor);
    DataGridViewComboBoxColumn comboBoxColumn = (DataGridViewComboBoxColumn) pColumn;
    ListConverter converter = (ListConverter) pViewDescriptor.DataConverter;
    // When both member names are "__Self", each list item is itself both the shown text and the
    // stored value. The items are therefore added directly with empty member names instead of
    // binding a DataSource.
    string constItem = "__Self";

    // Support special case for untyped, Linq arrays
    if (converter.ValueMember == constItem &&
        converter.DisplayMember == constItem) {
      comboBoxColumn.ValueMember = string.Empty;
      comboBoxColumn.DisplayMember = string.Empty;
      comboBoxColumn.Items.Clear();
      foreach (var item in converter.List) {
        comboBoxColumn.Items.Add(item);
      }
    } else {
      comboBoxColumn.DataSource = converter.List;
      comboBoxColumn.DisplayMember = converter.DisplayMember;
      comboBoxColumn.ValueMember = converter.ValueMember;
    }
    
    // DropDownButton draws the drop-down arrow in every cell, not only in the cell being edited.
    comboBoxColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
	}

#endregion
}
}

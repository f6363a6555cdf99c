/*
 * Binds a ComboBox's SelectedValue to a property whose converter is a ListConverter, filling the
 * drop-down from that converter's list and member names.
 */
namespace FensaFen.UI.WinForms.DotnetControls {

using System;
using System.Windows.Forms;

public class ComboBoxDataBinder : ControlDataBinder {

#region Properties - Overridden - Public

  public override System.Type ControlType {
    get {
      return typeof(ComboBox);
    }
  }

  /// <summary>
  /// Name of the bindable property of this control; used for "adhoc" bindings. 
  /// </summary>
  public override string BindingPropertyName {
    get {
      return "SelectedValue";
    }
  }

#endregion
#region Methods: Overridden: Property/Protected

  protected override double GetBaseFitness(IDataConverter pConverter) {
    return GetStandardComboBoxFitness(pConverter);
  }

#endregion
#region Methods: Overridden: Public

  public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
    base.InitializeControl(pControl, pDescriptor);
    // The explicit cast requires the descriptor's converter to be a ListConverter; any other
    // converter type raises InvalidCastException here.
    ListConverter converter = (ListConverter) pDescriptor.DataConverter;
    var comboBox = (ComboBox) pControl;
    // DropDownList restricts the user to listed items. Sorted stays false so the items keep the
    // converter list's own order.
    comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
    comboBox.Sorted = false;
    comboBox.DataSource = converter.List;
    comboBox.DisplayMember = converter.DisplayMember;
    comboBox.ValueMember = converter.ValueMember;
  }

#endregion
}
}

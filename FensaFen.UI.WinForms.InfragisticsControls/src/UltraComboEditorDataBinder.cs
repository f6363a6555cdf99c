/*
 * Binds an UltraComboEditor to a list-valued property. Fitness comes from the shared combo-box
 * rule. InitializeControl fills the drop-down from the ListConverter's list after the base setup,
 * and SetControlEditability maps Editability onto Enabled and ReadOnly.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.Util;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

namespace FensaFen.UI.WinForms.InfragisticsControls {
  public class UltraComboEditorDataBinder : UltraControlDataBinder {

    public override System.Type ControlType {
      get {
        return typeof(UltraComboEditor);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardComboBoxFitness(pConverter);
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      UltraComboEditor control = (UltraComboEditor) pControl;
      ListConverter listConv = pDescriptor.DataConverter as ListConverter;
      // Converters other than ListConverter leave the control as the base setup left it, with no
      // items source.
      if (listConv == null) {
        return;
      }
      control.DropDownStyle = DropDownStyle.DropDown;
      if (listConv.Editability == Editability.Optional) {
        control.Nullable = true;
        control.NullText = UltraFns.NullValueText;
      }
      control.DisplayMember = listConv.DisplayMember;
      control.ValueMember = listConv.ValueMember;
      IList list = listConv.List;
      // A BindingSource is bound with an empty data member, and the property descriptors go onto
      // its inner List; any other list is bound directly.
      if (list is BindingSource) {
        BindingSource bindignSource = listConv.ListSource;
        UltraFns.UpdateAdaptiveList(bindignSource.List, listConv);
        control.SetDataBinding(bindignSource, "");
      }
      else {
        UltraFns.UpdateAdaptiveList(list, listConv);
        control.SetDataBinding(list, null);
      }
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
      UltraComboEditor control = (UltraComboEditor) pControl;
      // Disabled turns the control off; ReadOnly keeps it enabled but not editable; every other
      // value leaves it enabled and editable.
      control.Enabled = pEditability != Editability.Disabled;
      control.ReadOnly = pEditability == Editability.ReadOnly;
    }

  }

}

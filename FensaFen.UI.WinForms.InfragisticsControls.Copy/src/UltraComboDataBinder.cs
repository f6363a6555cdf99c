/*
 * Sets up an UltraCombo as a drop-down list for properties whose converter is a ListConverter. The
 * converter supplies the display and value members and the rows. After the list is refreshed
 * through UltraFns, the combo binds to it, and only the display column stays visible under the
 * header "Select". Editability sets Enabled and ReadOnly, and Normal also disallows null.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using FensaFen.UI.WinForms;
using System.Windows.Forms;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using Validator = FensaFen.UI.Validator;
using Infragistics.Win.UltraWinEditors;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraComboDataBinder : UltraControlDataBinder {

    #region Converter/ControlBinder/Descriptor setup

    public override Type ControlType {
      get { return typeof(UltraCombo); }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      // 1 lower then equivalent ComboEditor to make the ComboEditor = first choice
      return GetStandardComboBoxFitness(pConverter) - 1;
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
      UltraCombo editor = (UltraCombo) pControl;
      editor.Enabled = pEditability != Editability.Disabled;
      editor.ReadOnly = (pEditability == Editability.ReadOnly);      
      // Only Normal sets AllowNull to False. Other editabilities leave AllowNull as it was.
      if (pEditability == Editability.Normal)
        editor.AllowNull = DefaultableBoolean.False;
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      UltraCombo editor = (UltraCombo)pControl;

      ListConverter converter = pDescriptor.DataConverter as ListConverter;
      // Without a ListConverter, the control keeps only the base initialization.
      if (converter == null) return;
      editor.DropDownStyle = Infragistics.Win.UltraWinGrid.UltraComboStyle.DropDown;
      editor.DisplayMember = converter.DisplayMember;
      editor.ValueMember = converter.ValueMember;
      // Limits the drop-down to the top band, so child bands of the list items are not shown.
      editor.DisplayLayout.MaxBandDepth = 1;
      System.Collections.IList lst = converter.List;
      // When the list is a BindingSource, the adaptive update runs on ListSource's inner list, and
      // the combo binds to ListSource with an empty data member. Otherwise the raw list is updated
      // and bound with a null member.
      if (lst is BindingSource) {
        BindingSource bs = converter.ListSource;
        UltraFns.UpdateAdaptiveList(bs.List, converter);
        editor.SetDataBinding(bs, "");   
      }
      else {
        UltraFns.UpdateAdaptiveList(lst, converter);
        editor.SetDataBinding(lst, null);
      }

      // Every column except the DisplayMember column is hidden, and the visible one is captioned
      // "Select".
      foreach (UltraGridColumn col in editor.DisplayLayout.Bands[0].Columns) {
        if (col.Key != converter.DisplayMember) {
          col.Hidden = true;
        } else {
          col.Header.Caption = "Select";  
        }
      }
    }


    #endregion
}
}

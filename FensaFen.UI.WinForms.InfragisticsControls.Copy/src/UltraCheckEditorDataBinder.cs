/*
 * Binds an UltraCheckEditor to a property through its CheckState property, scored with the
 * standard check-box fitness. After the base initialization, it decides whether the editor accepts
 * a third, indeterminate state.
 */
using System;
using FensaFen.UI.WinForms;
using System.Windows.Forms;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraCheckEditorDataBinder : UltraControlDataBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraCheckEditor);
      }
    }

    public override string BindingPropertyName {
      get { return "CheckState"; }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      return GetStandardCheckBoxFitness(pConverter);
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      InitializeThreeState(pControl, pDescriptor);
    }

    /// <summary>
    /// The editor is changed only when a user converter is present. ThreeState becomes true only
    /// for a ThreeStateBooleanConverter that has ThreeState set and editability other than Normal.
    /// For example, ReadOnly with ThreeState gives true, and Normal gives false. This follows the
    /// same rule as the grid column binder.
    /// </summary>
    private static void InitializeThreeState(Control pControl, ViewDescriptor pDescriptor) {
      UltraCheckEditor editor = (UltraCheckEditor)pControl;
      IDataConverter userConverter = pDescriptor.UserSpecifiedConverter;
      IDataConverter converter  = pDescriptor.DataConverter;
      if (userConverter != null) {
        if (converter is ThreeStateBooleanConverter) {
          ThreeStateBooleanConverter boolConv = (ThreeStateBooleanConverter)converter;
          editor.ThreeState = ((boolConv.Editability != Editability.Normal) && boolConv.ThreeState);
        } else
          editor.ThreeState = false;
      }
    }
}
}

using System;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Binds a DevExpress CheckEdit to an fensafen Proeprty.
  /// </summary>
  public class CheckEditDataBinder : DevExpressDataBinder {
    /// <summary>
    /// </summary>
    public override Type ControlType {
      get { return typeof(CheckEdit); }
    }

    /// <summary>
    /// Returns the name of the control property that is bound by this control.
    /// </summary>
    /// <remarks>
    /// The default value is taken from System.Windows.Forms.Binding.DefaultBindablePropertyName.
    /// This value should be overridden in derived classes of types that do not use
    /// System.Windows.Forms.Binding.DefaultBindablePropertyName for their BindingContext.
    /// </remarks>
    public override string BindingPropertyName {
      // Binding CheckState instead of a boolean lets the control hold the indeterminate state as
      // well.
      get { return "CheckState"; }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pConverter"></param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return GetStandardCheckBoxFitness(pConverter);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pControl"></param>
    /// <param name="pDescriptor"></param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      InitializeThreeState(pControl, pDescriptor);
    }

    private static void InitializeThreeState(Control pControl, ViewDescriptor pDescriptor) {
      var control = (CheckEdit) pControl;     
      var specified = pDescriptor.UserSpecifiedConverter;
      var converter = pDescriptor.DataConverter;

      // Tri-state is left as the control has it unless the user specified a converter.
      if (specified == null) return;
      if (converter is ThreeStateBooleanConverter) {
        // Set on user specified converter, but inspect 
        // the new supposed editability of the control.
        var loc = (ThreeStateBooleanConverter) converter;
        // Grayed is allowed only for a ThreeState converter that is not ReadOnly; a ReadOnly
        // field never offers the grayed state.
        control.Properties.AllowGrayed = loc.Editability != Editability.ReadOnly && loc.ThreeState;
      }
      else
        control.Properties.AllowGrayed = false;
    }
  }
}

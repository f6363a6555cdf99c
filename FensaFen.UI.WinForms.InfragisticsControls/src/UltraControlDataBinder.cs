/*
 * Common base for the control binders here; each subclass binds through the control's Value
 * property unless it overrides BindingPropertyName, as the currency binder does.
 */
using System.Windows.Forms;
using FensaFen.Util;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;

namespace FensaFen.UI.WinForms.InfragisticsControls {
  public abstract class UltraControlDataBinder : ControlDataBinder {
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
    }

    public override string BindingPropertyName {
      get {
        return "Value";
      }
    }
  }

}

/*
 * Adapts the base control configurator to these controls. UltraCombo and UltraComboEditor count as
 * list controls, and generated code gets extra assembly references. UltraLabel is the preferred
 * label, with its text centred vertically before the base label setup runs.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using FensaFen.Util;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.InfragisticsControls {

  public class UltraControlConfigurator : BaseControlConfigurator {

    public override bool CanConfigureControl(Type pControlType) {
      return base.CanConfigureControl(pControlType);
    }

    public override void ConfigureControl(Control pControl, Type pDataType) {
      base.ConfigureControl(pControl, pDataType);
    }

    public override bool IsListControlType(Type pControlType) {
      // IsAssignableFrom also accepts subclasses of either combo type; anything else falls back to
      // the base answer.
      if (typeof(Infragistics.Win.UltraWinGrid.UltraCombo).IsAssignableFrom(pControlType)) {
        return true;
      }
      if (typeof(Infragistics.Win.UltraWinEditors.UltraComboEditor).IsAssignableFrom(pControlType)) {
        return true;
      }
      return base.IsListControlType(pControlType);
    }

    public override IList GetAssemblyReferenceNames(Type pControlType) {
      // Six names are appended to whatever list the base returns, so that same list is changed and
      // handed back.
      IList list = base.GetAssemblyReferenceNames(pControlType);
      list.Add("Infragistics4.Win.v17.1");
      list.Add("Infragistics4.Win.Misc.v17.1");
      list.Add("Infragistics4.Win.UltraWinEditors.v17.1");
      list.Add("Infragistics4.Win.UltraWinMaskedEdit.v17.1");
      list.Add("Infragistics4.Win.UltraWinGrid.v17.1");
      list.Add("Infragistics4.Shared.v17.1");
      return list;
    }

    public override Type PreferredLabelType {
      get {
        return typeof(Infragistics.Win.Misc.UltraLabel);
      }
    }

    public override void ConfigureLabel(Control pLabel) {
      if (pLabel is Infragistics.Win.Misc.UltraLabel) {
        Infragistics.Win.AppearanceBase appearance = ((Infragistics.Win.Misc.UltraLabel)pLabel).Appearance;
        // A label without an Appearance object is left alone here and only gets the base
        // configuration.
        if (appearance != null) {
          appearance.TextVAlign = Infragistics.Win.VAlign.Middle;
        }
      }
      base.ConfigureLabel(pLabel);
    }

  }

}

using System;
using System.Collections;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Class to provide specific DevExpress control configuration.
  /// </summary>
  public class DevXControlConfigurator : BaseControlConfigurator {
    /// <summary>
    /// </summary>
    public override bool CanConfigureControl(Type pControlType) {
      if (base.CanConfigureControl(pControlType)) {
        // Exclude these controls from generic configuration.
        if (typeof (ComboBoxEdit).IsAssignableFrom(pControlType)) return false;
        // Only PopupContainerEdit itself is excluded; unlike ComboBoxEdit, types derived from it
        // remain configurable.
        if (typeof (PopupContainerEdit) == pControlType) return false;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns true if the specified Type is expected to have list items for the specified DevX control.
    /// </summary>
    /// <param name="pControlType"></param>
    /// <returns></returns>
    public override bool IsListControlType(Type pControlType) {
      if (typeof (ComboBoxEdit).IsAssignableFrom(pControlType)) return true;
      if (typeof (LookUpEdit).IsAssignableFrom(pControlType)) return true;
      if (typeof (GridLookUpEdit).IsAssignableFrom(pControlType)) return true;
      return base.IsListControlType(pControlType);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pControl"></param>
    /// <param name="pDataType"></param>
    public override void ConfigureControl(System.Windows.Forms.Control pControl, Type pDataType) {
      base.ConfigureControl(pControl, pDataType);
      // Clear initial static text.
      pControl.Text = null;

      // Controls that are not BaseEdit get only the text reset.
      var control = pControl as BaseEdit;
      if (control == null) return;

      // Config buttonS
      if (pControl is ButtonEdit) ((ButtonEdit) pControl).Properties.CreateDefaultButton();

      // Clear initial value.
      control.EditValue = null;

      var lookup = pControl as LookUpEdit;
      if (lookup != null)
        lookup.Properties.NullText = "";
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pControlType"></param>
    /// <returns></returns>
    public override IList GetAssemblyReferenceNames(Type pControlType) {
      var names = base.GetAssemblyReferenceNames(pControlType);
      // These assemblies are always listed; the grid assembly is added only for GridLookUpEdit.
      names.Add("DevExpress.Data.v13.1");
      names.Add("DevExpress.Utils.v13.1");
      names.Add("DevExpress.XtraEditors.v13.1");
      names.Add("DevExpress.Printing.v13.1.Core");
      if (pControlType == typeof (GridLookUpEdit)) names.Add("DevExpress.XtraGrid.v13.1");
      return names;
    }

    /// <summary>
    /// Return the Type of the Label control to use for label generation with this control config.
    /// </summary>
    public override Type PreferredLabelType { get { return typeof(LabelControl); } }


    /// <summary>
    /// Configure the label control prior to generation of the code for the label.
    /// </summary>
    /// <param name="pLabel">The control that will be generated for the label.</param>
    public override void ConfigureLabel(System.Windows.Forms.Control pLabel) {
      var labelControl = pLabel as LabelControl;
      // Horizontal auto-size is set before the base configuration runs on the label.
      if (labelControl != null) labelControl.AutoSizeMode = LabelAutoSizeMode.Horizontal;
      base.ConfigureLabel(pLabel);
    }
  }
}

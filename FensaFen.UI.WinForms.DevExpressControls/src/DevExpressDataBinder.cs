using System;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Abstract class (MustInherit class in Visual Basic) – Provides the base class for the proper UI binder
  /// to handle binding a business object to a control.
  /// </summary>
  /// <remarks>
  /// You will seldom use this binding class directly. It exists to provide base functionality for one or more derived classes.
  /// </remarks>
  public abstract class DevExpressDataBinder : ControlDataBinder {
    /// <summary>
    /// Initializes the control with client-specific assignments.
    /// </summary>
    /// <param name="pControl">Control to initialize.</param>
    /// <param name="pDescriptor">View descriptor containing formatting information.</param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      // The cast requires a DevExpress BaseEdit; any other control throws here.
      var control = (BaseEdit) pControl;
      SetCustomColors(control);
      var properties = control.Properties;
      var converter = pDescriptor.DataConverter;

      // Display and edit use the same format string, so a value looks the same while it is being
      // edited.
      if (converter is NumericConverter) {
        properties.DisplayFormat.FormatType = FormatType.Numeric;
        properties.DisplayFormat.FormatString = ((NumericConverter) converter).FormatString;
        properties.EditFormat.FormatType = FormatType.Numeric;
        properties.EditFormat.FormatString = ((NumericConverter) converter).FormatString;
      } else if (converter is DateConverter) {
        properties.DisplayFormat.FormatType = FormatType.DateTime;
        properties.DisplayFormat.FormatString = ((DateConverter) converter).FormatString;
        properties.EditFormat.FormatType = FormatType.DateTime;
        properties.EditFormat.FormatString = ((DateConverter) converter).FormatString;
      }

      // The handler is attached only when the converter can format; UnInitializeControl mirrors
      // this test so attach and detach stay paired.
      if (converter.CanFormat)
        properties.FormatEditValue += FormatHandler;
    }

    /// <summary>
    /// Uninitializes the control, allowing the control to be used by another binding.
    /// </summary>
    /// <param name="pControl">Control to uninitialize.</param>
    public override void UnInitializeControl(Control pControl) {
      base.UnInitializeControl(pControl);
      var binding = GetFensaFenBinding(pControl);
      // The binding is looked up after the base call; if it is gone by then, the handler stays
      // attached.
      if (binding != null && binding.BindingDescriptor.DataConverter.CanFormat) {
        var properties = ((BaseEdit) pControl).Properties;
        properties.FormatEditValue -= FormatHandler;
      }
    }

    /// <summary>
    /// Handles the converter format event to apply the supplied conversion logic.
    /// </summary>
    /// <param name="pSender">Event source.</param>
    /// <param name="pArgs">Event data.</param>
    protected virtual void FormatHandler(object pSender, ConvertEditValueEventArgs pArgs) {
      // Any exception from the converter is swallowed, leaving the value unformatted and Handled
      // unset, so the editor falls back to its own formatting.
      try {
        var binding = GetFensaFenBinding((Control) pSender);
        // A control with no binding on BindingPropertyName keeps its default formatting.
        if (binding == null) return;
        pArgs.Value = binding.BindingDescriptor.DataConverter.Format(typeof (object), pArgs.Value);
        pArgs.Handled = true;
      } catch (Exception) {
      }
    }

    /// <summary>
    /// Returns the first FensaFenBinding on the bound property, or null when there is none.
    /// </summary>
    private FensaFenBinding GetFensaFenBinding(Control pControl) {
      foreach (var b in pControl.DataBindings) {
        var ibBinding = b as FensaFenBinding;
        if (ibBinding != null && ibBinding.PropertyName == BindingPropertyName) {
          return ibBinding;
        }
      }
      return null;
    }

    /// <summary>
    /// 
    /// </summary>
    public override string BindingPropertyName {
      // DevExpress editors bind their value through EditValue; GetFensaFenBinding matches bindings
      // on this name.
      get { return "EditValue"; }
    }

    /// <summary>
    /// Sets the read-only and focus state of the passed control given the specified Fensafen Editability member.
    /// </summary>
    /// <param name="pControl">Control to update based upon editability.</param>
    /// <param name="pEditability">Specifies acceptable editing permission of the bound data including hidden and read/write.</param>
    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      var baseEdit = (BaseEdit) pControl;
      var properties = baseEdit.Properties;
      properties.ReadOnly = (pEditability == Editability.ReadOnly);
      // Hidden fields are disabled rather than removed; ReadOnly is true only for the ReadOnly
      // state.
      properties.Enabled = (pEditability != Editability.Disabled);
    }

    /// <summary>
    /// Sets the control custom colors.
    /// </summary>
    /// <param name="pControl">The control.</param>
    protected virtual void SetCustomColors(BaseEdit pControl) {
      DevExpressFns.SetCustomColors(pControl.Properties);
    }
  }
}

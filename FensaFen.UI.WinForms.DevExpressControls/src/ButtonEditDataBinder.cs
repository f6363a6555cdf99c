using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Binds a DevExpress ButtonEdit to a BusinessObject for updating and display purposes.
  /// </summary>
  public class ButtonEditDataBinder : DevExpressDataBinder {
    /// <summary>
    /// </summary>
    public override Type ControlType {
      get { return typeof(ButtonEdit); }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pConverter"></param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // One below the standard text box score, so a plain TextEdit is preferred over a ButtonEdit
      // for the same converter.
      return GetStandardTextBoxFitness(pConverter) - 1;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pControl"></param>
    /// <param name="pDescriptor"></param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      var converter = pDescriptor.DataConverter;
      var control = (ButtonEdit) pControl;
      var properties = control.Properties;
      // MaxLength comes only from a TextConverter; other converters leave the editor's limit
      // unchanged.
      if (converter is TextConverter)
        properties.MaxLength = ((TextConverter) converter).MaxLength;
    }
  }
}

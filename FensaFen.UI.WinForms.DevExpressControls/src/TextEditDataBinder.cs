using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Binds a DevExpress TextEdit to a BusinessObject for updating and display purposes.
  /// </summary>
  public class TextEditDataBinder : DevExpressDataBinder {
    /// <summary>
    /// </summary>
    public override Type ControlType {
      get { return typeof(TextEdit); }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pConverter"></param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return GetStandardTextBoxFitness(pConverter);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pControl"></param>
    /// <param name="pDescriptor"></param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      var converter = pDescriptor.DataConverter;
      var control = (TextEdit) pControl;
      var properties = control.Properties;
      if (converter is TextConverter)
        properties.MaxLength = ((TextConverter) converter).MaxLength;
    }
  }
}

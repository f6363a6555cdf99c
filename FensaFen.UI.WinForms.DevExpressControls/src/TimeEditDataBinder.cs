using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Binds a DevExpress TimeEdit to a BusinessObject for updating and display purposes.
  /// </summary>
  public class TimeEditDataBinder : DevExpressDataBinder {

    /// <summary>
    /// 
    /// </summary>
    public override Type ControlType {
      get { return typeof(TimeEdit); }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pConverter"></param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Two below the date picker score, so DateEdit wins over TimeEdit for the same converter.
      return GetStandardDatePickerFitness(pConverter) - 2;
    }
  }
}

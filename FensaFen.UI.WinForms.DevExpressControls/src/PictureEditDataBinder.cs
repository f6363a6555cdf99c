/*
 * Binds Image or byte[] values to a PictureEdit control and gives no fitness for any other data
 * type.
 */
#region Using directives

using System;
using System.Drawing;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {

  public class PictureEditDataBinder : DevExpressDataBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.PictureEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Image based fitness
      if(pConverter.DataType != typeof(Image) &&
        pConverter.DataType != typeof(byte[])) return UIFitness.None;

      // Image and byte[] data both receive this same score.
      return 81; // Slightly better than image edit
    }
  }
}

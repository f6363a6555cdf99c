#region Using directives

using System;
using System.Drawing;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {

  /// <summary>
  /// Adapter to bind image data to DevExpress <see href="DevExpress.XtraEditors.ImageEdit"/>
  /// controls.
  /// </summary>
  public class ImageEditDataBinder : DevExpressDataBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.ImageEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {

      // Image based fitness
      if(pConverter.DataType != typeof(Image) &&
        pConverter.DataType != typeof(byte[])) return UIFitness.None;

      // One below PictureEditDataBinder's 81, so image edit loses to picture edit for the same
      // data.
      return UIFitness.High;
    }
  }
}

/*
 * Binds an UltraPictureBox to Image or byte[] data through the control's Image property, scoring
 * 90 for those types and 0 otherwise. Editability only switches the control between enabled and
 * disabled.
 */
using System.Drawing;
using System;
using FensaFen.UI.WinForms;
using System.Windows.Forms;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraPictureBoxDataBinder : UltraControlDataBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraPictureBox);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (pConverter.DataType != typeof(Image) && pConverter.DataType != typeof(byte[]))
        return 0;
      return 90;
    }


    public override string BindingPropertyName {
      get { return "Image"; }
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      UltraPictureBox editor = (UltraPictureBox)pControl;
    }

    /// <summary>
    /// The picture box has no separate read-only mode here. Normal and Default enable it, and every
    /// other value, ReadOnly included, disables it.
    /// </summary>
    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      base.SetControlEditability(pControl, pEditability);
      UltraPictureBox editor = (UltraPictureBox)pControl;
      switch (pEditability) {
        case Editability.Normal:
        case Editability.Default:
          editor.Enabled = true;
          break;
        default:
          editor.Enabled = false;
          break;
      }
    }
}
}

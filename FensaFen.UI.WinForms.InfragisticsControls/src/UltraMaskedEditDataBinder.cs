using System;

using Infragistics.Win.UltraWinMaskedEdit;
using FensaFen.UI;
using FensaFen.Util;
using System.Windows.Forms;
using Infragistics.Win;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// Binds <see cref="UltraMaskedEdit"/> <see cref="Control"/>'s Value property to a data element.
  /// </summary>
  public class UltraMaskedEditDataBinder : UltraControlDataBinder 
  {
    public override Type ControlType
    {
      get { return typeof(UltraMaskedEdit); }
    }

    /// <summary>
    /// Only IConvertible data types qualify. The score is one below the standard text box fitness,
    /// so a binder that scores the standard value outranks this one.
    /// </summary>
    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      if (!(typeof(IConvertible).IsAssignableFrom(pConverter.DataType))) return UIFitness.None;

      return GetStandardTextBoxFitness(pConverter) - 1;
    }

    public override void InitializeControl(Control pControl,
      ViewDescriptor pDescriptor)
    {
      base.InitializeControl(pControl, pDescriptor);
      UltraMaskedEdit lUME = (UltraMaskedEdit)pControl;
      // The control accepts null unless the converter is Required; NullText only matters when it is
      // nullable.
      lUME.Nullable = ! (pDescriptor.DataConverter.Editability == Editability.Required);
      if (lUME.Nullable)
        lUME.NullText = UltraFns.NullValueText;

      // Mask settings are copied only from an InputMaskConverter; otherwise the control keeps its
      // own.
      InputMaskConverter lIMC = pDescriptor.DataConverter as InputMaskConverter;
      if (lIMC != null)
      {
        lUME.InputMask = lIMC.InputMask;
        lUME.ClipMode = lIMC.MaskClipMode;
        lUME.DisplayMode = lIMC.MaskDisplayMode;
        lUME.DataMode = lIMC.MaskDataMode;
      }
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability)
    {
      base.SetControlEditability(pControl, pEditability);
      UltraMaskedEdit lUME = (UltraMaskedEdit)pControl;
      // ReadOnly makes the editor read-only but still enabled; Disabled disables it.
      lUME.ReadOnly = (pEditability == Editability.ReadOnly);
      lUME.Enabled = !(pEditability == Editability.Disabled);
    }
  }
}

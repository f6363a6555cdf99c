using System;

using Infragistics.Win.UltraWinEditors;
using FensaFen.UI;
using FensaFen.Util;

using System.Windows.Forms;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// Binds <see cref="UltraNumericEditor"/> <see cref="Control"/>'s Value property to a data element.
  /// </summary>
  public class UltraNumericEditorDataBinder : UltraControlDataBinder
  {
    public override Type ControlType
    {
      get { return typeof(UltraNumericEditor); }
    }

    /// <summary>
    /// The fitness is fixed: 80 for any NumericConverter, 0 otherwise.
    /// </summary>
    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      if (pConverter is NumericConverter) return UIFitness.High;
      return UIFitness.None;
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability)
    {
      base.SetControlEditability(pControl, pEditability);
      UltraNumericEditor lUNE = (UltraNumericEditor)pControl;
      // ReadOnly makes the editor read-only but still enabled; Disabled disables it.
      lUNE.ReadOnly = (pEditability == Editability.ReadOnly);
      lUNE.Enabled = !(pEditability == Editability.Disabled);
    }

    public override void InitializeControl(Control pControl,
      ViewDescriptor pDescriptor)
    {
      base.InitializeControl(pControl, pDescriptor);
      UltraNumericEditor lUNE = (UltraNumericEditor)pControl;
      // The control accepts null unless the converter is Required; NullText only matters when it is
      // nullable.
      lUNE.Nullable = ! (pDescriptor.DataConverter.Editability == Editability.Required);
      if (lUNE.Nullable)
        lUNE.NullText = UltraFns.NullValueText;

      // An InputMaskConverter takes precedence. Mask and numeric type are set, and the
      // format-string branch is skipped.
      if (pDescriptor.DataConverter is InputMaskConverter)
      {
        InputMaskConverter lIMC = (InputMaskConverter)pDescriptor.DataConverter;
        lUNE.MaskInput = lIMC.InputMask;
        lUNE.NumericType = lIMC.NumericType;
      }
      else
      if (pDescriptor.DataConverter is NumericConverter)
      {
        NumericConverter lNC = (NumericConverter)pDescriptor.DataConverter;
        lUNE.FormatString = lNC.FormatString;
      }
    }
  }
}

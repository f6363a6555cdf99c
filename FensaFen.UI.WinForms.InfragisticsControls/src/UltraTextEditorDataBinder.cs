/*
 * Binds an UltraTextEditor through its Text property. At initialization it applies a text
 * converter's positive MaxLength, and after the base handling it maps editability to ReadOnly and
 * Enabled.
 */
using System;

using Infragistics.Win.UltraWinEditors;
using FensaFen.UI;
using FensaFen.Util;

using System.Windows.Forms;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// Binds <see cref="UltraTextEditor"/> <see cref="Control"/>'s Value property to a data element.
  /// </summary>
  public class UltraTextEditorDataBinder : UltraControlDataBinder
  {
    public override Type ControlType
    {
      get { return typeof(UltraTextEditor); }
    }

    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      return GetStandardTextBoxFitness(pConverter);
    }

    public override string BindingPropertyName
    {
      // The data element binds to the editor's Text property instead of the property the base
      // binder names.
      get { return "Text"; }
    }

    public override void InitializeControl(Control pControl,
      ViewDescriptor pDescriptor)
    {
      base.InitializeControl(pControl, pDescriptor);
      UltraTextEditor lUTE = (UltraTextEditor)pControl;
      TextConverter lTextConverter = pDescriptor.DataConverter as TextConverter;
      if (lTextConverter != null)
      {
        // A MaxLength of zero or less leaves the editor's own limit untouched, as does any
        // converter that is not a TextConverter.
        if (lTextConverter.MaxLength > 0)
          lUTE.MaxLength = lTextConverter.MaxLength;
      }
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability)
    {
      base.SetControlEditability(pControl, pEditability);
      UltraTextEditor lUTE = (UltraTextEditor)pControl;
      // ReadOnly makes the editor read-only but still enabled; Disabled disables it.
      lUTE.ReadOnly = (pEditability == Editability.ReadOnly);
      lUTE.Enabled = !(pEditability == Editability.Disabled);
    }
  }
}

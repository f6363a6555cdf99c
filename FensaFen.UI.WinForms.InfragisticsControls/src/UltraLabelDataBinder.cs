/*
 * Binds an UltraLabel to a view descriptor's value through its Text property, and ranks itself for
 * a converter one point below a standard text box.
 */
using System;
using System.Windows.Forms;
using Infragistics.Win.Misc;
using FensaFen.UI;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraLabelDataBinder : UltraControlDataBinder
  {
    public override Type ControlType
    {
      get
      {
        return typeof(UltraLabel);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      // Ranked one point below a standard text box, so a text box is chosen first for the same
      // converter.
      return GetStandardTextBoxFitness(pConverter) - 1;
    }

    public override string BindingPropertyName
    {
      get { return "Text"; }
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor)
    {
      base.InitializeControl(pControl, pDescriptor);
      var ultraLabel = (UltraLabel)pControl;
    }

    protected override void SetControlEditability(Control pControl, Editability pEditability)
    {
      // Enabled is set after the base call, so only Disabled turns the label off; ReadOnly,
      // Optional and Required all leave it enabled.
      base.SetControlEditability(pControl, pEditability);
      ((UltraLabel)pControl).Enabled = (pEditability != Editability.Disabled);
    }
  }
}

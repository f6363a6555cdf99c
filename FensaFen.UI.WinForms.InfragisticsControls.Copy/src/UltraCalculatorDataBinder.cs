/*
 * Offers an UltraCalculator as the edit control for numeric properties and binds its Text
 * property. It scores 50 when the converter is a NumericConverter and 0 otherwise.
 */
using System;
using FensaFen.UI.WinForms;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinEditors.UltraWinCalc;
using Validator = FensaFen.UI.Validator;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraCalculatorDataBinder : UltraControlDataBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraCalculator);
      }
    }

    public override string BindingPropertyName {
      get { return "Text"; }
    }

    /// <summary>
    /// For example, a NumericConverter scores 50, while a DateConverter scores 0.
    /// </summary>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (pConverter is NumericConverter) return 50;
      return 0;
    }

    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      UltraCalculator editor = (UltraCalculator)pControl;
      INumberConverter converter = (INumberConverter) pDescriptor.DataConverter;
    }
}
}

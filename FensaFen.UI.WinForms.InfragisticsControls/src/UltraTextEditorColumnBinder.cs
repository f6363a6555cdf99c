/*
 * Binds a grid column to an UltraTextEditor. The column's style and editor are defaulted before
 * the base binding runs, and then one constraint is copied from the data converter. The converter
 * checks run in a fixed order and the first match returns, so only one of MaxLength, a format, a
 * format with min and max, or a mask is applied.
 */
using System;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinEditors;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraTextEditorColumnBinder : UltraGridColumnBinder
  {
    public override Type ControlType
    {
      get { return typeof(UltraTextEditor); }
    }

    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      return GetStandardTextBoxFitness(pConverter);
    }

    public override object GetColumnEdit()
    {
      return new UltraTextEditor();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor)
    {
      UltraGridColumn lCol = pBindingDescriptor.Column;
      ViewDescriptor lDesc = pBindingDescriptor.ViewDescriptor;
      if (lCol.Style == ColumnStyle.Default)
        lCol.Style = ColumnStyle.Edit;

      if (lCol.EditorControl == null)
      {
        UltraTextEditor lUTE = (UltraTextEditor)this.GetColumnEdit();
        lCol.EditorControl = lUTE;
      }

      base.BindColumn(pBindingDescriptor);

      // Don't know that we should be hitting the data converter here instead
      // of the metadata... but this is way easier at truce.
      TextConverter lTC = lDesc.DataConverter as TextConverter;
      // A TextConverter with MaxLength of zero or less sets nothing here and falls through to the
      // later checks.
      if (lTC != null && lTC.MaxLength > 0)
      {
        lCol.MaxLength = lTC.MaxLength;
        return;
      }
      DateConverter lDC = lDesc.DataConverter as DateConverter;
      if (lDC != null)
      {
        lCol.Format = lDC.FormatString;
        return;
      }
      NumericConverter lNC = lDesc.DataConverter as NumericConverter;
      if (lNC != null)
      {
        lCol.Format = lNC.FormatString;
        return;
      }
      // A range converter's MinValue and MaxValue are copied onto the column along with its
      // format.
      NumericRangeConverter lNRC = lDesc.DataConverter as NumericRangeConverter;
      if (lNRC != null)
      {
        lCol.Format = lNRC.FormatString;
        lCol.MaxValue = lNRC.MaxValue;
        lCol.MinValue = lNRC.MinValue;
        return;
      }
      // A RegexConverter ends the chain without changing the column.
      RegexConverter lRC = lDesc.DataConverter as RegexConverter;
      if (lRC != null)
      {
        return;
      }
      InputMaskConverter lIMC = lDesc.DataConverter as InputMaskConverter;
      if (lIMC != null)
      {
        lCol.MaskInput = lIMC.InputMask;
        return;
      }
    }
  }
}

using System;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using System.ComponentModel;
using Infragistics.Win.UltraWinMaskedEdit;
using FensaFen.UI;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// An <see cref="UltraMaskedEdit" /> column binder.
  /// </summary>
  public class UltraMaskedEditColumnBinder : UltraGridColumnBinder
  {
    /// <summary>
    /// See <see cref="UltraGridColumnBinder.ControlType" />.
    /// </summary>
    public override Type ControlType
    {
      get
      {
        return typeof(UltraMaskedEdit);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      // Only IConvertible types can go through a mask; booleans and read-only values are left to
      // other binders.
      if (!(typeof(IConvertible).IsAssignableFrom(pConverter.DataType)))
        return UIFitness.None;
      if (pConverter.DataType == typeof(bool)) return UIFitness.None;
      if (pConverter.Editability == Editability.ReadOnly) return UIFitness.None;
      return GetStandardTextBoxFitness(pConverter) - 1;
    }

    /// <summary>
    /// Gets an instance of a <see cref="UltraMaskedEdit" /> control.
    /// </summary>
    /// <returns></returns>
    public override object GetColumnEdit()
    {
      return new UltraMaskedEdit();
    }

    /// <summary>
    /// <see cref="UltraGridColumnBinder.BindColumn" />
    /// </summary>
    /// <param name="pBindingDescriptor"></param>
    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor)
    {
      base.BindColumn(pBindingDescriptor);
      var column = pBindingDescriptor.Column;

      // If the column's style is the default, change that to an edit style.
      if (column.Style == Infragistics.Win.UltraWinGrid.ColumnStyle.Default)
        column.Style = Infragistics.Win.UltraWinGrid.ColumnStyle.Edit;

      // Only use the editor as the column's editor if the editor has not
      // been explicitly set on the grid
      if (column.EditorControl == null)
      {
        // make sure the masked edit current value is set so that when the
        // editor is instantiated for display, it has the latest text for the column
        var maskedEditControl = (UltraMaskedEdit)GetColumnEdit();
        // The editor starts out holding the binding name as text, before it is attached to the
        // column.
        maskedEditControl.Text = pBindingDescriptor.ViewDescriptor.BindingName;

        column.EditorControl = maskedEditControl;
        var underlyingType = TypeFns.GetTypeUnderlyingNullableType(column.DataType);
        // The masks below apply only to nullable types, where the underlying type differs from the
        // column type.
        if (underlyingType != column.DataType)
        {
          // check for edit controls that have specific identifying mask input needs
          if (TypeFns.NumericTypes.Contains(underlyingType))
          {
            // Decimal and double allow up to 20 integer digits and 4 decimals, other numeric types
            // 10 digits; the leading minus allows a sign.
            if (underlyingType == typeof(decimal) || underlyingType == typeof(double))
              column.MaskInput = "-nnnnnnnnnnnnnnnnnnnn.nnnn";
            else
              column.MaskInput = "-nnnnnnnnnn";
          }
          else if (underlyingType == typeof(float))
          {
            column.MaskInput = "-nnnnnnnnnn.nnnn";
          }
        }
      }
    }
  }
}

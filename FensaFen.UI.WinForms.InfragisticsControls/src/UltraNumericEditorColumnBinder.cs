/*
 * Configures an UltraWinGrid column for numeric converters. The base binding runs first. Then the
 * column's underlying CLR type picks a grid style, an editor numeric type and an input mask, and a
 * new UltraNumericEditor is attached only when the column has no editor yet. Last, the converter's
 * format string is copied onto the column.
 */
using System;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinEditors;
using FensaFen.UI;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraNumericEditorColumnBinder : UltraGridColumnBinder
  {
    public override Type ControlType
    {
      get { return typeof(UltraNumericEditor); }
    }

    protected override double GetBaseFitness(IDataConverter pConverter)
    {
      // Only a NumericConverter earns a score here; every other converter scores None.
      if (pConverter is NumericConverter) return UIFitness.High;
      return UIFitness.None;
    }

    public override object GetColumnEdit()
    {
      return new UltraNumericEditor();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor)
    {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn lCol = pBindingDescriptor.Column;
      ViewDescriptor lDesc = pBindingDescriptor.ViewDescriptor;

      // All this really should be based on Metadta...
      Type lPropType = TypeFns.GetTypeUnderlyingNullableType(lCol.DataType);
      // These defaults are used when the type matches none of the branches below, such as a string
      // column, and they equal the Int32 settings. Each mask has one 'n' per digit the type's
      // largest value needs: Byte gets three for 255, UInt16 five for 65535, Int64 nineteen for
      // 9223372036854775807, and signed types add a leading '-'.
      ColumnStyle lColStyle = ColumnStyle.Integer;
      NumericType lNumType = NumericType.Integer;
      string lMaskInput = "-nnnnnnnnnn";
      if (lPropType == typeof(Byte))
      {
        lColStyle = ColumnStyle.IntegerNonNegativeWithSpin;
        lNumType = NumericType.Integer;
        lMaskInput = "nnn";
      }
      else
      if (lPropType == typeof(UInt16))
      {
        lColStyle = ColumnStyle.IntegerNonNegativeWithSpin;
        lNumType = NumericType.Integer;
        lMaskInput = "nnnnn";
      }
      else
      if (lPropType == typeof(UInt32))
      {
        lColStyle = ColumnStyle.IntegerNonNegativeWithSpin;
        lNumType = NumericType.Integer;
        lMaskInput = "nnnnnnnnnn";
      }
      else
      if (lPropType == typeof(UInt64))
      {
        // UInt64 and Int64 move to Double styles and NumericType.Double, while the smaller integer
        // types stay on Integer.
        lColStyle = ColumnStyle.DoublePositive;
        lNumType = NumericType.Double;
        lMaskInput = "nnnnnnnnnnnnnnnnnnnn";
      }
      else
      if (lPropType == typeof(SByte))
      {
        lColStyle = ColumnStyle.Integer;
        lNumType = NumericType.Integer;
        lMaskInput = "-nnn";
      }
      else
      if (lPropType == typeof(Int16))
      {
        lColStyle = ColumnStyle.Integer;
        lNumType = NumericType.Integer;
        lMaskInput = "-nnnnn";
      }
      else
      if (lPropType == typeof(Int32))
      {
        lColStyle = ColumnStyle.Integer;
        lNumType = NumericType.Integer;
        lMaskInput = "-nnnnnnnnnn";
      }
      else
      if (lPropType == typeof(Int64))
      {
        lColStyle = ColumnStyle.Double;
        lNumType = NumericType.Double;
        lMaskInput = "-nnnnnnnnnnnnnnnnnnn";
      }
      else
      if (lPropType == typeof(Decimal))
      {
        lColStyle = ColumnStyle.Double;
        lNumType = NumericType.Double;
        lMaskInput = "-nnnnnnnnnnnnnnnnnnnn.nnnn";
      }
      else
      if (lPropType == typeof(Double))
      {
        lColStyle = ColumnStyle.Double;
        lNumType = NumericType.Double;
        lMaskInput = "-nnnnnnnnnnnnnnnnnnnn.nnnn";
      }
      else
      if (lPropType == typeof(Single))
      {
        lColStyle = ColumnStyle.Double;
        lNumType = NumericType.Double;
        lMaskInput = "-nnnnnnnnnnnnnnnnnnnn.nn";
      }
      // Style is always overwritten, unlike the editor below, which is kept when one is already
      // assigned.
      lCol.Style = lColStyle;


      if (lCol.EditorControl == null)
      {
        UltraNumericEditor lUNE = (UltraNumericEditor)this.GetColumnEdit();
        lUNE.NumericType = lNumType;
        // Have to use nullable - can't use buttons otherwise
        if (lPropType != lCol.DataType)
        {
          // This branch is reached only when the column's DataType is Nullable<T>: int? unwraps to
          // Int32, which differs from int?. The mask is set only here, so a non-nullable int
          // column keeps the editor's default mask.
          lUNE.Nullable = true;
          lUNE.MaskInput = lMaskInput;
        }
        else
          lUNE.Nullable = false;
      
        lCol.EditorControl = lUNE;
      }

      // This runs whether or not an editor was created, so a NumericConverter's format string
      // replaces the column Format even when an existing editor was kept.
      if (lDesc.DataConverter is NumericConverter)
      {
        NumericConverter lNC = (NumericConverter)lDesc.DataConverter;
        lCol.Format = lNC.FormatString;
      }
    }
  }
}

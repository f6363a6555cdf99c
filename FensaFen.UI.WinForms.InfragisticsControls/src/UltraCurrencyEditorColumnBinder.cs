/*
 * Offers UltraCurrencyEditor as a grid column editor for numeric converters that are not Optional.
 * On binding it fills in the column style, editor and input mask where none were set.
 */
using System;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.InfragisticsControls {

  public class UltraCurrencyEditorColumnBinder : UltraGridColumnBinder {
    public override System.Type ControlType {
      get {
        return typeof(UltraCurrencyEditor);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Optional converters score None even when they are numeric.
      if (pConverter.Editability == Editability.Optional) {
        return UIFitness.None;
      }
      if (pConverter as NumericConverter != null) {
        return UIFitness.ModeratelyLow;
      }
      return UIFitness.None;
    }

    public override object GetColumnEdit() {
      return new UltraCurrencyEditor();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      // Style and editor are replaced only while still at their defaults, so a preset style or
      // editor survives rebinding.
      if (column.Style == ColumnStyle.Default) {
        column.Style = ColumnStyle.Currency;
      }
      if (column.EditorControl == null) {
        UltraCurrencyEditor columnEdit = (UltraCurrencyEditor) GetColumnEdit();
        column.EditorControl = columnEdit;
        // The dollar mask is set only when GetTypeUnderlyingNullableType returns a type other than
        // the column's DataType, and only while a new editor is being attached.
        if (TypeFns.GetTypeUnderlyingNullableType(column.DataType) != column.DataType) {
          column.MaskInput = "$-nnn,nnn,nnn,nnn.nn";
          column.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.IncludeLiterals;
        }
      }
    }
  }
}

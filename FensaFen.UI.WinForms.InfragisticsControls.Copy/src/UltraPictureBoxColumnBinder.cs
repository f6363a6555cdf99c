/*
 * Binds a grid column to an UltraPictureBox for Image or byte[] data, scoring 90 for those types
 * and 0 otherwise. After the base binding, a Default-styled column becomes an Image column, and an
 * editor is created only if none is assigned.
 */
using System.Drawing;
using System;
using FensaFen.UI;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraPictureBoxColumnBinder : UltraGridColumnBinder {

    public override Type ControlType {
      get { 
        return typeof(UltraPictureBox);
      }
    }

    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Both Image and byte[] score 90. Any other type, such as string, scores 0.
      if (pConverter.DataType != typeof(Image) && pConverter.DataType != typeof(byte[]))
        return 0;
      return 90;
    }


    public override object GetColumnEdit() {
      return new UltraPictureBox();
    }

    public override void BindColumn(UltraGridBindingDescriptor pBindingDescriptor) {
      base.BindColumn(pBindingDescriptor);
      UltraGridColumn column = pBindingDescriptor.Column;
      if (column.Style == ColumnStyle.Default)
        column.Style = ColumnStyle.Image;

      // An existing EditorComponent is left as it is.
      if (column.EditorComponent == null) {
        UltraPictureBox editor = (UltraPictureBox)GetColumnEdit();
        column.EditorComponent = editor;
      }
    }
}
}

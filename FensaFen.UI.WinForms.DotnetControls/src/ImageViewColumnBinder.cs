using System;
using System.Windows.Forms;
using System.Drawing;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>DataGridView</b> to a <b>DataView</b>.
  /// </summary>
  public class ImageViewColumnBinder : DataGridViewColumnBinder {
    /// <summary>
    /// Identifies the type of control this binder supports.
    /// </summary>
    /// <remarks>
    /// This control type is used by the graphical forms designer.
    /// </remarks>
    public override Type ControlType {
      get { return typeof(DataGridViewImageColumn); }
    }

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Image and byte[] fields score 80 here; every other data type scores 0, so this column is
      // never chosen for them.
      if ((pConverter.DataType != typeof(Image))
        && (pConverter.DataType != typeof(System.Drawing.Image))
        && (pConverter.DataType != typeof(byte[])))
        return UIFitness.None;
      return UIFitness.High;
    } // GetBaseFitness

    public override DataGridViewColumn CreateColumn() {
      return new DataGridViewImageColumn();
    } // CreateColumn

    public override void BindColumn(DataGridViewColumn pColumn, ViewDescriptor pViewDescriptor) {
      base.BindColumn(pColumn, pViewDescriptor);
      DataGridViewImageColumn lColumn = (DataGridViewImageColumn)pColumn;
      // Assigned after the base call, so it overrides any sort mode the base binding set; image
      // columns never sort.
      lColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
    } // BindColumn
  } // ImageViewColumnBinder
}

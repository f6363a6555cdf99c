using System;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>DataGridView</b> control to a <b>DataView</b>.
  /// </summary>
  public class TextBoxViewColumnBinder : DataGridViewColumnBinder {
    #region Base Class Overrides

    /// <summary>
    /// Control type.
    /// </summary>
    /// <remarks>
    /// This property identifies the DataGridViewTextBoxColumn control type that is 
    /// supported by this binder. 
    /// </remarks>
    public override Type ControlType {
      get { return typeof(DataGridViewTextBoxColumn); }
    } // ControlType

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Scores fields exactly like the other text box binders.
      return GetStandardTextBoxFitness(pConverter);
    } // GetBaseFitness

    public override DataGridViewColumn CreateColumn() {
      return new DataGridViewTextBoxColumn();
    } // CreateColumn

    public override void BindColumn(DataGridViewColumn pColumn, ViewDescriptor pViewDescriptor) {
      // do basics
      base.BindColumn(pColumn, pViewDescriptor);
      // configure additional attributes
      var lColumn = (DataGridViewTextBoxColumn)pColumn;
      IDataConverter lConverter = pViewDescriptor.DataConverter;
      if (lConverter is TextConverter) {
        // Only a TextConverter changes the column here; any other converter leaves it as the base
        // binding set it.
        lColumn.MaxInputLength = ((TextConverter)lConverter).MaxLength;
      }
    } // BindColumn
    #endregion Base Class Overrides
  } // TextBoxViewColumnBinder
}

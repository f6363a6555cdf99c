using System;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>DataGrid</b> control to a <b>DataView</b>.
  /// </summary>
  public class TextBoxColumnBinder : DataGridColumnBinder {
    #region Control Type

    /// <summary>
    /// Control type.
    /// </summary>
    /// <remarks>
    /// This property identifies the DataGridTextBoxColumn control type that is 
    /// supported by this binder. 
    /// </remarks>
    public override Type ControlType {
      get { return typeof(DataGridTextBoxColumn); }
    } // ControlType

    #endregion Control Type

    #region Base Class Overrides

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Uses the same text box scoring as TextBoxDataBinder and TextBoxViewColumnBinder, so a
      // field rates equally for each.
      return GetStandardTextBoxFitness(pConverter);
    } // GetBaseFitness

    #endregion Base Class Overrides

    #region DataGridColumnBinder Overrides
    public override DataGridColumnStyle CreateColumnStyle() {
      return new DataGridTextBoxColumn();
    } // CreateColumnStyle

    public override void BindColumn(DataGridColumnStyle pColumnStyle, ViewDescriptor pViewDescriptor) {
      // do basics
      base.BindColumn(pColumnStyle, pViewDescriptor);
      // configure additional attributes
      DataGridTextBoxColumn lColumn = (DataGridTextBoxColumn)pColumnStyle;
      IDataConverter lConverter = pViewDescriptor.DataConverter;
      // Only the first matching converter kind applies: text limits the input length, while
      // numeric and date converters set the display format.
      if (lConverter is TextConverter) {
        lColumn.TextBox.MaxLength = ((TextConverter)lConverter).MaxLength;
      } else if (lConverter is NumericConverter) {
        lColumn.Format = ((NumericConverter)lConverter).FormatString;
      } else if (lConverter is DateConverter) {
        lColumn.Format = ((DateConverter)lConverter).FormatString;
      }
    } // BindColumn
    #endregion DataGridColumnBinder Overrides
  } // TextBoxColumnBinder
}

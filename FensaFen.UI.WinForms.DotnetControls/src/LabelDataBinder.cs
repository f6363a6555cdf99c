using System;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>Label</b> control to a <b>DataView</b>.
  /// </summary>
  /// <remarks>
  /// This binder is used exclusively for read-only controls, since the Label control
  /// is read-only. This binder will support binding with a minimum fitness of 40, 
  /// unless the data may be edited in which case the minimum fitness is 30.
  /// </remarks>
  public class LabelDataBinder : ControlDataBinder {
    #region Binding Property Name

    /// <summary>
    /// Binding property name.
    /// </summary>
    /// <remarks>
    /// This property identifies the Label property that is databound, <c>Text</c>.
    /// </remarks>
    public override string BindingPropertyName {
      get { return "Text"; }
    } // BindingPropertyName

    #endregion Binding Property Name

    #region Control Type

    /// <summary>
    /// Control type.
    /// </summary>
    /// <remarks>
    /// This property identifies the Label control type that is supported by this binder.
    /// </remarks>
    public override Type ControlType {
      get { return typeof(Label); }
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
      // Editable data lowers the score from 40 to 30, because a Label can only display the value
      // and binders that allow editing can then rank above it.
      double lFitness = pConverter.IsEditable ? UIFitness.Low : UIFitness.ModeratelyLow;
      // supports only string, DateTime, bool type, and numeric data
      if ((pConverter.DataType != typeof(string))
        && (pConverter.DataType != typeof(DateTime))
        && (pConverter.DataType != typeof(Boolean))
        && !(pConverter is NumericConverter))
        return UIFitness.None;
      // Reached only for string, DateTime, bool or numeric-converter data; every other type has
      // already returned 0.
      return lFitness;
    } // GetBaseFitness

    /// <summary>
    /// Set the edit mode of the Label control.
    /// </summary>
    /// <param name="pControl">The bound label control.</param>
    /// <param name="pEditability">The editability.</param>
    /// <remarks>
    /// Label does not support <c>ReadOnly</c> so this method
    /// does not support this function.
    /// </remarks>
    protected override void SetControlEditability(Control pControl,
      Editability pEditability) {
    } // SetControlEditability

    #endregion Base Class Overrides
  } // LabelDataBinder
}

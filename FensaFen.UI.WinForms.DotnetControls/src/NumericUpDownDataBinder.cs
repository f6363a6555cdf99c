using System;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>NumericUpDown</b> control to a Data view.
  /// </summary>
  /// <remarks>
  /// NumericUpDownDataBinder binds to the NumericUpDown.Text property. If a
  /// NumericRangeConverter is used, the maximum and minimum of the control are set
  /// from the converter's range.
  /// </remarks>
  public class NumericUpDownDataBinder : ControlDataBinder {
    #region Binding Property Name

    /// <summary>
    /// Binding property name.
    /// </summary>
    /// <remarks>
    /// This property identifies the NumericUpDown property that is databound.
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
    /// This property identifies the NumericUpDown control type that is supported by this binder.
    /// </remarks>
    public override Type ControlType {
      get { return typeof(NumericUpDown); }
    } // ControlType

    #endregion Control Type

    #region ControlDataBinder Overrides

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // supports only numeric converters
      if (!(pConverter is NumericConverter))
        return UIFitness.None;
      // Any NumericConverter scores 50; other converters score 0.
      return UIFitness.Moderate;
    } // GetBaseFitness


    /// <summary>
    /// Initialize a NumericUpDown control based on a descriptor.
    /// </summary>
    /// <param name="pControl">Control to initialize.</param>
    /// <param name="pDescriptor">ViewDescriptor with control configuration.</param>
    /// <remarks>
    /// Normal control creation involves only creating a new instance of a control and
    /// initializing it based on attributes in the descriptor. NumericUpDown additionally
    /// takes its maximum and minimum from a NumericRangeConverter.
    /// </remarks>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      // do base functionality
      base.InitializeControl(pControl, pDescriptor);
      // configure the control with the max and min values
      if (pDescriptor.DataConverter is NumericRangeConverter) {
        // Maximum is set before Minimum; NumericUpDown lowers Minimum when a new Maximum falls
        // below it, so a range of -10 to -5 first moves Minimum from 0 to -5, then sets it to -10.
        // Bounds beyond the decimal range throw OverflowException in Convert.ToDecimal.
        NumericRangeConverter lRange = pDescriptor.DataConverter as NumericRangeConverter;
        (pControl as NumericUpDown).Maximum = Convert.ToDecimal(lRange.MaxValue);
        (pControl as NumericUpDown).Minimum = Convert.ToDecimal(lRange.MinValue);
      }
    } // InitializeControl
    #endregion ControlDataBinder Overrides
  } // NumericUpDownDataBinder
}

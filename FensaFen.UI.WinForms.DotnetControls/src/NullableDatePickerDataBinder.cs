using System;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>NullableDatePicker</b> control to a data element.
  /// </summary>
  /// <remarks>
  /// The data binder only supports binding to DateTime fields. The format string of a
  /// DateConverter, if used, is transferred to the control.
  /// </remarks>
  public class NullableDatePickerDataBinder : ControlDataBinder {
    #region Binding Property Name

    /// <summary>
    /// Binding property name.
    /// </summary>
    /// <remarks>
    /// This property identifies the property that is databound.
    /// </remarks>
    public override string BindingPropertyName {
      // Value accepts null, a DateTime or a date string, so an empty field binds without a
      // placeholder date.
      get { return "Value"; }
    } // BindingPropertyName

    #endregion Binding Property Name

    #region Control Type

    /// <summary>
    /// Control type.
    /// </summary>
    /// <remarks>
    /// This property identifies the NullableDatePicker control type that is supported by this binder.
    /// </remarks>
    public override Type ControlType {
      get { return typeof(NullableDatePicker); }
    } // ControlType

    /// <summary>
    /// Return or set the preferred control type.
    /// </summary>
    /// <value>The preferred control type.</value>
    /// <returns>The preferred control type.</returns>
    /// <remarks>
    /// This property scopes the preferred control type to always be the specific Control
    /// type for this binder.
    /// </remarks>
    public override Type PreferredControlType {
      // Always returns NullableDatePicker; the value stored by the setter is never read back here,
      // so created controls are always this type.
      get { return ControlType; }
      set { base.PreferredControlType = value; }
    } // PreferredControlType

    #endregion Control Type

    #region ControlDataBinder Overrides

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // supports only DateTime type
      if (pConverter.DataType != typeof(DateTime))
        return UIFitness.None;
      // DateTime data scores 60 whatever the converter class; all other types score 0.
      return UIFitness.ModeratelyHigh;
    } // GetBaseFitness


    /// <summary>
    /// Initialize a NullableDatePicker control based on a descriptor.
    /// </summary>
    /// <param name="pControl">Control to initialize.</param>
    /// <param name="pDescriptor">ViewDescriptor with control configuration.</param>
    /// <remarks>
    /// Normal control creation simply creates a new instance and initializes it based
    /// on the available attributes in the descriptor. NullableDatePicker requires a little
    /// extra work, since it needs to get the DateConverter and transfer it's 
    /// FormatString property to the control.
    /// </remarks>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      // do base functionality
      base.InitializeControl(pControl, pDescriptor);
      // configure the control with the format string
      NullableDatePicker lControl = (NullableDatePicker)pControl;
      // A converter that is not a DateConverter leaves the picker's default "d" format in place.
      DateConverter lConverter = pDescriptor.DataConverter as DateConverter;
      if (lConverter != null) {
        // The picker uses this format only for values set after this point.
        lControl.FormatString = lConverter.FormatString;
      } // if
    } // InitializeControl
    #endregion ControlDataBinder Overrides
  } // NullableDatePickerDataBinder
}

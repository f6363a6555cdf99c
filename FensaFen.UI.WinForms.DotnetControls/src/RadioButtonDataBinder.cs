using System;
using System.Drawing;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>RadioButton</b> control to a <b>DataView</b>.
  /// </summary>
  /// <remarks>
  /// A RadioButton is checked when the bound value equals its Tag. When parsed, the
  /// bound value becomes the Tag of the checked RadioButton within the same container.
  /// </remarks>
  public class RadioButtonDataBinder : ControlDataBinder {
    #region Control Type

    /// <summary>
    /// Control type.
    /// </summary>
    /// <remarks>
    /// This property identifies the RadioButton control type that is supported by this binder.
    /// </remarks>
    public override Type ControlType {
      get { return typeof(RadioButton); }
    } // ControlType

    #endregion Control Type

    #region Binding Property Name

    /// <summary>
    /// Binding property name.
    /// </summary>
    /// <remarks>
    /// This property identifies the RadioButton property that is databound, <c>Checked</c>.
    /// </remarks>
    public override string BindingPropertyName {
      get { return "Checked"; }
    } // BindingPropertyName

    #endregion Binding Property Name

    #region Base Overrides

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // images are not supported
      if (pConverter.DataType.IsAssignableFrom(typeof(Image)))
        return UIFitness.None;
      // if we get here we should be able to support it, even though
      // this will be one of the last resort binders if nothing else
      // appeared closer when resolving a non-bool type to a radio control.
      return UIFitness.Minimum;
    } // GetBaseFitness

    /// <summary>
    /// Handler for binding parse event. Converts data to a form used by the control
    /// data provider.
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
    /// <remarks>
    /// The value becomes the Tag of this RadioButton if it is checked, otherwise the
    /// Tag of the checked RadioButton within the same container.
    /// </remarks>
    /// <exception cref="Exception">Thrown if unable to find checked radio button.</exception>
    protected override void ParseHandler(object pSender, ConvertEventArgs pArgs) {
      // Each radio button has its own binding; a checked button supplies its own Tag.
      RadioButton lRadio = (RadioButton)((Binding)pSender).Control;
      if ((bool)pArgs.Value) {
        pArgs.Value = lRadio.Tag;
        return;
      } // if
      // When this button is unchecked, the value comes from whichever sibling is checked, so the
      // field still gets the group's selection.
      foreach (Control lTest in lRadio.Parent.Controls) {
        // An exact type check, so controls derived from RadioButton are skipped.
        if (lTest.GetType() == typeof(RadioButton)) {
          RadioButton lTestButton = (RadioButton)lTest;
          if (lTestButton.Checked) {
            pArgs.Value = lTestButton.Tag;
            return;
          } // if
        } // if
      } // foreach
      // Thrown when no sibling of exactly type RadioButton is checked, for example when every
      // button in the group is cleared.
      throw new Exception("Failed to find a checked radiobutton control "
        + "within the container group to bind the source data");
    } // ParseHandler
 
    /// <summary>
    /// Handler for binding format event. This happens when data is coming into a field
    /// from a external source and needs to be formatted for the control.
    /// </summary>
    /// <param name="pSender"></param>
    /// <param name="pArgs"></param>
    /// <remarks>
    /// The value is formatted to true if it matches the Tag of the RadioButton,
    /// otherwise to false.
    /// </remarks>
    protected override void FormatHandler(object pSender, ConvertEventArgs pArgs) {
      RadioButton lRadio = (RadioButton)((FensaFenBinding)pSender).Control;
      // Null, DBNull and a button without a Tag always show as unchecked.
      if ((pArgs.Value == null) || (pArgs.Value == DBNull.Value)) {
        pArgs.Value = false;
        return;
      } // if
      if (lRadio.Tag == null) {
        pArgs.Value = false;
        return;
      } // if
      // Matches by Equals, or by ToString when both are IConvertible, so a field value of 2 as an
      // int checks a button whose Tag is the string "2".
      pArgs.Value = 
        ((object.Equals(pArgs.Value,lRadio.Tag)) ||
        ((pArgs.Value is IConvertible) && 
        (lRadio.Tag is IConvertible) &&
        (pArgs.Value.ToString() == lRadio.Tag.ToString())));
    } // FormatHandler
    #endregion Base Overrides
  } // RadioButtonDataBinder
}

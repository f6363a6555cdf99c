using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>TextBox</b> control to a <b>DataView</b>.
  /// </summary>
  /// <remarks>
  /// Supports any TextBoxBase control; new controls are created as TextBox.
  /// </remarks>
  public class TextBoxDataBinder : ControlDataBinder {
    #region Binding Property Name

    /// <summary>
    /// Binding property name.
    /// </summary>
    /// <remarks>
    /// This property identifies the TextBox property that is databound, <c>Text</c>.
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
    /// This property identifies the TextBox control type that is supported by this binder.
    /// </remarks>
    public override Type ControlType {
      // Matches any TextBoxBase, including RichTextBox and MaskedTextBox, while new controls are
      // created as TextBox.
      get { return typeof(TextBoxBase); }
    } // ControlType


    /// <summary>
    /// Create instances of TextBox for us.
    /// </summary>
    public override Type PreferredControlType {
      // The value stored by the setter is never read back here, so TextBox is always the type
      // created.
      get { return typeof(TextBox); }
      set {
        base.PreferredControlType = value;
      } // set
    } // PreferredControlType

    #endregion Control Type

    #region Base Class Overrides

    /// <summary>
    /// Calculates the fitness of this binder for the DataConverter type provided.
    /// </summary>
    /// <remarks>
    /// Refer to ControlDataBinder.GetFitness on how fitness is used.
    /// </remarks>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return GetStandardTextBoxFitness(pConverter);
    } // GetBaseFitness


    /// <summary>
    /// Initialize a control based on a descriptor.
    /// </summary>
    /// <param name="pControl">Control to initialize.</param>
    /// <param name="pDescriptor">ViewDescriptor with control configuration.</param>
    /// <remarks>
    /// Normally this method configures a control based on the available attributes
    /// in the ViewDescriptor. TextBoxDataBinder extends the basic behavior to configure
    /// MaxLength of the textbox based on what's configured in the text converter,
    /// if supported.
    /// </remarks>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      IDataConverter lDescriptor = pDescriptor.DataConverter;
      // Only a TextConverter sets MaxLength; with any other converter the control keeps its own
      // limit.
      if (lDescriptor is TextConverter) {
        ((TextBoxBase)pControl).MaxLength = ((TextConverter)lDescriptor).MaxLength;
      }
    } // InitializeControl

    /// <summary>
    /// Enables control access based on an editability.
    /// </summary>
    /// <param name="pControl">The control to setup.</param>
    /// <param name="pEditability">The new editability.</param>
    protected override void SetControlEditability(Control pControl, Editability pEditability) {
      var textBox = (TextBoxBase)pControl;
      // ReadOnly keeps the text selectable and focusable, while Disabled blocks both; any other
      // editability clears both flags.
      textBox.ReadOnly = pEditability == Editability.ReadOnly;
      textBox.Enabled = pEditability != Editability.Disabled;
    } // SetControlEditability
    #endregion Base Class Overrides
  } // TextBoxDataBinder
}

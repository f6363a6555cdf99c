using System;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls {
  /// <summary>
  /// Class that supports the binding of a <b>ListBox</b> control to a <b>DataView</b>.
  /// </summary>
  /// <remarks>
  /// ListBoxDataBinder only supports a ListConverter; for any other converter its
  /// fitness is 0.
  /// </remarks>
  public class ListBoxDataBinder : ControlDataBinder {
    #region Binding Property Name

    /// <summary>
    /// Binding property name.
    /// </summary>
    /// <remarks>
    /// This property identifies the ListBox property that is databound, <c>SelectedValue</c>.
    /// </remarks>
    public override string BindingPropertyName {
      get { return "SelectedValue"; }
    } // BindingPropertyName

    #endregion Binding Property Name

    #region Control Type

    /// <summary>
    /// Support listboxes.
    /// </summary>
    /// <remarks>
    /// This property identifies the ListBox control type that is supported by this binder.
    /// </remarks>
    public override System.Type ControlType {
      get { return typeof(ListBox); }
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
      // supports only the ListConverter
      if (!(pConverter is ListConverter))
        return UIFitness.None;
      // Only a ListConverter scores 60; any other converter has already returned 0.
      return UIFitness.ModeratelyHigh;
    } // GetBaseFitness

    /// <summary>
    /// Initialize a control based on a descriptor.
    /// </summary>
    /// <param name="pControl">Control to initialize.</param>
    /// <param name="pDescriptor">ViewDescriptor with control configuration.</param>
    /// <remarks>
    /// Normally this method configures a control based on the available attributes
    /// in the ViewDescriptor. ListBoxDataBinder calls the base method first and then
    /// sets the list, display member and value member from the ListConverter.
    /// </remarks>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      // do base class functionality
      base.InitializeControl(pControl, pDescriptor);
      // get control and converter and do our own initialization
      ListConverter lConverter = (ListConverter)pDescriptor.DataConverter;
      // The descriptor's converter is cast to ListConverter without a check, so it must be one, as
      // the fitness score requires; any other converter throws InvalidCastException here.
      ListBox lControl = (ListBox)pControl;
      // Turned off before the data source is assigned, so the items keep the order of the
      // converter's list.
      lControl.Sorted = false;
      lControl.DataSource = lConverter.List;
      // These pick which property of each list item is shown and which becomes SelectedValue, the
      // bound property.
      lControl.DisplayMember = lConverter.DisplayMember;
      lControl.ValueMember = lConverter.ValueMember;
    } // InitializeControl
    #endregion ControlDataBinder Overrides
  } // ListBoxDataBinder
}

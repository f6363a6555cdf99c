/*
 * Binds a CheckBox, choosing during initialization whether the binding goes through CheckState or
 * Checked. InitializeControl runs the base setup and then InitializeThreeState, which sets the
 * ThreeState flag and writes mBindingPropertyName. BindingPropertyName reads that field, so its
 * answer reflects the last control this instance initialized, and it falls back to CheckState
 * before any.
 */
namespace FensaFen.UI.WinForms.DotnetControls {

using System;
using System.Windows.Forms;

public class CheckBoxDataBinder : ControlDataBinder {
#region Properties - Overridden - Public

  /// <summary>
  /// Empty until InitializeThreeState runs. It is shared by every control this binder instance
  /// initializes.
  /// </summary>
  private string mBindingPropertyName = "";

  public override System.Type ControlType {
    get {
      return typeof(CheckBox);
    }
  }

  /// <summary>
  /// Name of the bindable property of this control; used for "adhoc" bindings. 
  /// </summary>
  public override string BindingPropertyName {
    get {
      if (mBindingPropertyName.Length == 0) {
        return "CheckState";
      }
      return mBindingPropertyName;
    }
  }
#endregion 
#region Methods: Overridden: Public

  protected override double GetBaseFitness(IDataConverter pConverter) {
    return GetStandardCheckBoxFitness(pConverter);
  }

  public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
    base.InitializeControl(pControl, pDescriptor);
    InitializeThreeState(pControl, pDescriptor);
  }

#endregion
#region Methods: Private

  private void InitializeThreeState(Control pControl, ViewDescriptor pDescriptor) {
    CheckBox checkBox = (CheckBox)(pControl);
    IDataConverter userSpecifiedConverter = pDescriptor.UserSpecifiedConverter;
    IDataConverter dataConverter = pDescriptor.DataConverter;

    // Without a user-chosen converter, the box's ThreeState setting is left untouched and
    // CheckState is bound.
    if (userSpecifiedConverter == null) {
      mBindingPropertyName = "CheckState";

      return;

    }

    if (dataConverter is ThreeStateBooleanConverter) {
      ThreeStateBooleanConverter threeStateConverter = (ThreeStateBooleanConverter)(dataConverter);
      // Three states are offered only when the converter asks for them and is not read-only. For
      // example, ThreeState true with Editability.ReadOnly gives a two-state box that is still
      // bound through CheckState.
      checkBox.ThreeState = ((threeStateConverter.Editability != Editability.ReadOnly) && threeStateConverter.ThreeState);
      mBindingPropertyName = "CheckState";

    } else {
      // Any other converter binds the plain Boolean Checked property with two states.
      checkBox.ThreeState = false;
      mBindingPropertyName = "Checked";
    }


  }

#endregion
}
}

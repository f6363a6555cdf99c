namespace FensaFen.UI.WinForms {
  using System;
  using System.Windows.Forms;
  using System.Collections;
  using System.Collections.Generic;

  /// <summary>Interface that classes which are used to configure controls implement.</summary>
  /// <remarks>
  /// <p>An CanConfigureControl must also be referenced by a UIValueItemsBinder.  
  /// Non-control specific features of CanConfigureControls (e.g. retrieving a list of
  /// values, display text and underlying values for enum types)
  /// can be implemented in the UIValueItemsBinder
  /// and control specific features (e.g. assigning a list to an item container type control)
  /// of CanConfigureControls will be implemented in a IControlConfigurator.</p>
  /// <p>(This class contains two things that will likely change in future releases - 
  /// consider this an early preview.)</p>
  /// <p>
  /// <see cref="UIValueItemsBinder">UIValueItemsBinder</see>
  /// </p>
  /// </remarks>
  public interface IControlConfigurator {

    /// <summary>Gets the label control that's preferred for use by this configurator.</summary>
    Type PreferredLabelType { get; }

    /// <summary>Determines whether this control can be configured with this class.</summary>
    /// <param name="pControlType">The Type of <see cref="Control" /> to configure.</param>
    /// <returns>true if the control can be configured with this configurator.</returns>
    /// <remarks>
    /// <para>Individual assembly UIValueItemsBinders ask each of their configurators whether a given control
    /// is a valid control that they can configure. The configurator should answer based
    /// upon whether it has the capability of configuring this control in any way, since the
    /// actual decision as to which configurator to use is made on the basis of assembly proximity.
    /// For example, both ValueList and ComboBox can configure a list control property, but the
    /// one that is actually used will be from the control's or value type's assembly.</para>
    /// </remarks>
    bool CanConfigureControl(Type pControlType);

    /// <summary>Configures the specified <see cref="Control" />.</summary>
    /// <param name="pControl">The <see cref="Control" /> to configure.</param>
    /// <param name="pDataType">The underlying <see cref="Type" /> of value the <see cref="Control" /> will display and edit.</param>
    /// <remarks>
    /// <para>Implementing this method allows the IControlConfigurator
    /// to control many of the properties of <see cref="Control" />s and their
    /// constituent components. For example, <see cref="UIMaskedText" /> expects
    /// some form of IControlConfigurator that handles date times to configure
    /// its mask. The default IControlConfigurator handles many types, including
    /// values that existing system controls are not able to handle.</para>
    /// </remarks>
    void ConfigureControl(Control pControl, Type pDataType);

    /// <summary>Determines whether the specified Type is one that this class uses as a list bound control.</summary>
    /// <param name="pControlType">The Type of control to configure.</param>
    /// <returns>True if the control is one of the control types that this configurator recognizes as a list bound control.</returns>
    bool IsListControlType(Type pControlType);

    /// <summary>Gets a list of the assemblies that are named as configurators by this IControlConfigurator</summary>
    /// <param name="pControlType">The type of control to configure.</param>
    IList GetAssemblyReferenceNames(Type pControlType);

    /// <summary>Configures the specified label.</summary>
    /// <param name="pLabel">The label control to configure.</param>
    void ConfigureLabel(Control pLabel);    

    /// <summary>Whether the assembly references named by this configurator are added as specific-version references.</summary>
    bool UseSpecificVersionReference { get; }
  }
}

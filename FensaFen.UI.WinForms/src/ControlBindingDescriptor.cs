/*
 * Pairs a specific Control with a ViewDescriptor. The constructors either take a ViewDescriptor or
 * build one from a type, property path and optional converter, defaulting to OnValidation updates.
 * A refresh, which the base class triggers when the view descriptor or its converter reports a
 * property change or the update mode changes, resolves the binder for the control and
 * reinitializes the control through it. It then pushes the update mode into the control's existing
 * Binding and re-reads the value.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.Util;

namespace FensaFen.UI.WinForms {

  ///<summary>
  /// NOT Documented
  ///</summary>
  [TypeConverter("FensaFen.UI.WinForms.Design.ControlBindingDescriptorTypeConverter, FensaFen.UI.WinForms.Design")]
  public class ControlBindingDescriptor : BindingDescriptor {

    #region Fields

    private Control mControl;

    #endregion

    #region Properties

    ///<summary>
    /// NOT Documented
    ///</summary>
    public Control Control { get { return mControl; } }
    #endregion
    #region CTors

    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlBindingDescriptor(Control pControl, ViewDescriptor pViewDescriptor) : this(pControl, pViewDescriptor, DataSourceUpdateMode.OnValidation) { }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlBindingDescriptor(Control pControl, ViewDescriptor pViewDescriptor, DataSourceUpdateMode pDataSourceUpdateMode) : base(pViewDescriptor, pDataSourceUpdateMode) {
      if (pControl == null) throw new ArgumentNullException();
      mControl = pControl;
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlBindingDescriptor(Control pControl, Type pObjectType, string pPropertyPath) : this(pControl, pObjectType, pPropertyPath, null, DataSourceUpdateMode.OnValidation) { }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlBindingDescriptor(Control pControl, Type pObjectType, string pPropertyPath, DataSourceUpdateMode pDataSourceUpdateMode) : this(pControl, pObjectType, pPropertyPath, null, pDataSourceUpdateMode) { }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlBindingDescriptor(Control pControl, Type pObjectType, string pPropertyPath, IDataConverter pConverter) : this(pControl, pObjectType, pPropertyPath, pConverter, DataSourceUpdateMode.OnValidation) { }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlBindingDescriptor(Control pControl, Type pObjectType, string pPropertyPath, IDataConverter pConverter, DataSourceUpdateMode pDataSourceUpdateMode) : this(pControl, new ViewDescriptor(pObjectType, pPropertyPath, pConverter), pDataSourceUpdateMode) { }

    #endregion

    #region Methods

    /// <summary>
    /// NOT Documented
    /// </summary>
    protected override void RefreshCore() {
      // The runtime type is used, so a subclassed control resolves through the binder matching its
      // own or its nearest base type's assembly.
      Type type = Control.GetType();
      ControlDataBinder binder = ControlBinderMap.Instance.GetDataBinder(type);
      binder.InitializeControl(Control, this.ViewDescriptor);
      // Looked up by the binder's BindingPropertyName. When the control has no such binding yet,
      // only InitializeControl takes effect.
      Binding binding = mControl.DataBindings[binder.BindingPropertyName];
      if (binding != null) {
        binding.DataSourceUpdateMode = DataSourceUpdateMode;
        // Pulls the current data source value back into the control, so a converter or mode change
        // shows at once.
        binding.ReadValue();
      }
    }
    #endregion

  }
}

/*
 * A singleton registry mapping control types to ControlDataBinder binders, seeded with the binders
 * of one built-in assembly. When a control comes from an assembly not among the loaded control
 * assemblies, the registered control suites are searched for one listing that assembly. The search
 * walks up the control's base types, and the first matching suite's binders assembly is loaded
 * before the lookup. Editing controls hosted in a DataGridView never get a binder.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

using FensaFen.Util;

namespace FensaFen.UI.WinForms {

  ///<summary>
  /// NOT Documented
  ///</summary>
  public class ControlBinderMap : UIDataBinderMap {

    private static readonly ControlBinderMap msInstance = new ControlBinderMap();
    ///<summary>
    /// NOT Documented
    ///</summary>
    public static ControlBinderMap Instance { get { return ControlBinderMap.msInstance; } }
    ///<summary>
    /// NOT Documented
    ///</summary>
    private ControlBinderMap() {
      UpdateMap("FensaFen.UI.WinForms.DotnetControls", typeof(ControlDataBinder));
    }

    /// <summary>
    /// Example: a control subclassed in an application assembly matches no suite, so its base
    /// type's assembly is tried next. The walk stops at the first match or after System.Object,
    /// whose BaseType is null.
    /// </summary>
    private void LoadControlSuite(Type pControlType) {
      string candidateAssemblyName = pControlType.Assembly.GetName().Name;
      foreach (ControlSuite item in ControlSuite.AllSuites) {
        ArrayList list = ArrayList.Adapter(item.SupportedAssemblyNames);
        if (list.Contains(candidateAssemblyName)) {
          UpdateMap(item.BindersAssembly, typeof(ControlDataBinder));
          return;
        }
      }
      if (pControlType.BaseType != null)
        LoadControlSuite(pControlType.BaseType);
      else
        return;
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlDataBinder GetDataBinder(IDataConverter pConverter) {
      return (ControlDataBinder) GetBinder(pConverter);
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlDataBinder GetDataBinder(Type pControlType) {
      if (!GetControlAssemblies().Contains(pControlType.Assembly))
        LoadControlSuite(pControlType);
      return (ControlDataBinder) GetBinder(pControlType);
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public ControlDataBinder GetDataBinderOfType(Type pBinderType) {
      return (ControlDataBinder) GetBinderOfType(pBinderType);
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    public override IUIBinder GetBinder(Type pType) {
      // Returning null leaves DataGridView editing controls to their grid rather than binding them
      // individually.
      if (typeof(IDataGridViewEditingControl).IsAssignableFrom(pType))
        return null;
      return base.GetBinder(pType);
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public void MarkPreferredAssembly(Assembly pAssembly) {
      AdjustBinderFitness(pAssembly, UIFitness.PreferredAssemblyWeight);
    }
  }

}

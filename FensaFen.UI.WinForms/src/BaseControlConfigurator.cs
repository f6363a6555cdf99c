using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using FensaFen.Util;

namespace FensaFen.UI.WinForms {

  ///<summary>
  /// NOT Documented
  ///</summary>
  public class BaseControlConfigurator : IControlConfigurator {

    private static BaseControlConfigurator msInstance = new BaseControlConfigurator();
    ///<summary>
    /// NOT Documented
    ///</summary>
    public virtual System.Type PreferredLabelType { get { return typeof(Label); } }
    ///<summary>
    /// NOT Documented
    ///</summary>  
    public static BaseControlConfigurator Instance { get { return BaseControlConfigurator.msInstance; } }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public virtual bool CanConfigureControl(System.Type pControlType) {
      // Abstract types cannot be created, so they are never offered. Forms are excluded because
      // they are top-level windows, not child controls.
      if (pControlType.IsAbstract) return false;
      if (typeof(Form).IsAssignableFrom(pControlType)) return false;
      if (typeof(Control).IsAssignableFrom(pControlType)) {
        // A control whose ToolboxItem attribute names no item type, as ToolboxItem(false) produces,
        // is rejected. Control types without the attribute pass.
        ToolboxItemAttribute item = (ToolboxItemAttribute) ReflectionFns.GetAttribute(pControlType, typeof(ToolboxItemAttribute));
        if (item != null) {
          if (String.IsNullOrEmpty(item.ToolboxItemTypeName))
            return false;
        }
      }
      return true;
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public virtual bool IsListControlType(System.Type pControlType) {
      return false;
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public virtual void ConfigureControl(Control pControl, Type pDataType) {
      // Width is always forced to 150. Height becomes 21 only when it is still zero, so a control
      // with its own height keeps it.
      pControl.Width = 150;
      if (pControl.Height == 0)
        pControl.Height = 21;
      // Image and byte-array data get a 128x128 box, which overrides both values set above.
      if (typeof(Image).IsAssignableFrom(pDataType) || pDataType == typeof(Byte[]))
        pControl.Size = new Size(128, 128);
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public virtual IList GetAssemblyReferenceNames(Type pControlType) {
      ArrayList list = new ArrayList();
      list.Add(GetType().Assembly.GetName().Name);
      return list;
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public virtual void ConfigureLabel(Control pLabel) {
      pLabel.Width = 100;
      pLabel.Height = 21;
    }
    ///<summary>
    /// References are added with their specific version, as AddReferenceToCurrentProject does by default.
    ///</summary>
    public virtual bool UseSpecificVersionReference { get { return true; } }
  }

}

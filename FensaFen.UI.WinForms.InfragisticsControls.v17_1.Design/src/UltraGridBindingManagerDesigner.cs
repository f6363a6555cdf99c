/*
 * Design-time designer for the UltraGrid binding manager: it warns on construction unless the
 * UltraGrid assembly came from the GAC, opens the UltraGrid configuration form for its component,
 * and turns binding declarations into UltraGridBindingDescriptor objects.
 */
using System;
using FensaFen.UI.WinForms.Design;
using FensaFen.UI.WinForms;
using FensaFen.Util;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Shared;
using System.Windows.Forms;
using System.Reflection;
namespace FensaFen.UI.WinForms.InfragisticsControls.Design {
  public class UltraGridBindingManagerDesigner : BindingManagerDesigner {


    public UltraGridBindingManagerDesigner() {
      CheckIfUsable();
    }

    private void CheckIfUsable() {
      bool gacOK = false;
      try {
        Assembly asm = typeof(UltraGrid).Assembly;
        gacOK = asm.GlobalAssemblyCache;
      } finally {
        if (!gacOK) {
          MessageBox.Show(null, "This component requires that the Infragistics UltraGrid and dependent assemblies are installed to the GAC.",
            "Dependent assembly not installed");
        }
      }
    }
    public UltraGridBindingManager Component {
      get { return (UltraGridBindingManager)base.Component; }
    }


    protected override BindingManagerConfigurationForm GetConfigurationForm() {
      return new UltraGridBindingManagerConfigurationForm(Component, this);
    }

    public override BindingDescriptor CreateBindingDescriptor(BindingDeclaration pDecl) {
      // The arguments follow the same order as the converter's five-value constructor list.
      return new UltraGridBindingDescriptor(pDecl.UIControlTitle, pDecl.DeclaringType, pDecl.PropertyPath, pDecl.Converter, pDecl.UIControlType);
    }
  }
}

/*
 * Provides the design-time designer for ControlBindingManager. It reports each bound control as an
 * associated component, puts an "Autopopulate Controls" verb at the top of the verb list, and
 * builds a ControlBindingDescriptor from each declaration. Its configuration form is
 * ControlBindingManagerConfigurationForm, which the verb opens on the Autopopulation tab.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel.Design;

namespace FensaFen.UI.WinForms.Design {

  public class ControlBindingManagerDesigner : BindingManagerDesigner {

    public ControlBindingManagerDesigner() {}
    public new ControlBindingManager Component {
      get { return (ControlBindingManager)base.Component; }
    }

    public override ICollection AssociatedComponents {
      get {
        // A new list is built on every call with one entry per descriptor, so a control bound
        // twice appears twice.
        IList cntrls = new ArrayList();
        foreach(ControlBindingDescriptor desc in this.Component.Descriptors){
          cntrls.Add(desc.Control);
        }
        return cntrls;
      }
    }

    public override DesignerVerbCollection Verbs {
      get {
        DesignerVerbCollection verbs = base.Verbs;
        verbs.Insert(0, new DesignerVerb("Autopopulate Controls", new EventHandler(this.AutopopulateControlsHandler)));
        return verbs;
      }
    }

    protected override BindingManagerConfigurationForm GetConfigurationForm() {
      return new ControlBindingManagerConfigurationForm(Component, this);
    }

    public override BindingDescriptor CreateBindingDescriptor(BindingDeclaration pDecl) {
      // The cast throws InvalidCastException if the declaration's UIControl is not a Control.
      return new ControlBindingDescriptor((Control)pDecl.UIControl, pDecl.DeclaringType, pDecl.PropertyPath, pDecl.Converter);
    }

    protected virtual void AutopopulateControlsHandler(object pSender, EventArgs pArgs){
      ControlBindingManagerConfigurationForm f = (ControlBindingManagerConfigurationForm)GetConfigurationForm();
      // Index 0 is the Autopopulation page, and setting it makes OnLoad skip its own tab choice.
      f.InitialTabIndex = 0;
      LaunchDesignerForm(f);
    }
  }
}

using System.Windows.Forms;

using DevExpress.XtraGrid;

using FensaFen.UI.WinForms.Design;

namespace FensaFen.UI.WinForms.DevExpressControls.Design
{
  /// <summary>
  /// Windows Forms designer class for a XtraGridBindingManager
  /// </summary>
  public class XtraGridBindingManagerDesigner : BindingManagerDesigner
  {

    public XtraGridBindingManagerDesigner()
    {
      // Runs for every designer instance, so the message can appear each time one is created.
      CheckIfUsable();
    }

    private void CheckIfUsable()
    {
      var installed = false;
      try
      {
        // If loading the grid type throws, installed stays false. The finally block shows the
        // message before the exception propagates.
        installed = typeof(GridControl).Assembly.GlobalAssemblyCache;
      }
      finally
      {
        if(!installed)
        {
          MessageBox.Show("This component requires that DevExpress XtraGrid be installed on this system.", "Dependent assembly not installed");
        } 
      }
    }

    /// <summary>
    /// The binding manager instance at design time.
    /// </summary>
    public new XtraGridBindingManager Component
    {
      get
      {
        return (XtraGridBindingManager)base.Component;
      }
    }

    protected override BindingManagerConfigurationForm GetConfigurationForm()
    {
      return new XtraGridBindingManagerConfigurationForm(this.Component, this);
    }

    /// <summary>
    /// Creates a XtraGridBindingDescriptor at design time
    /// </summary>
    /// <param name="pDecl">the declaration describing the binding</param>
    /// <returns>a new XtraGridBindingDescriptor instance</returns>
    public override BindingDescriptor CreateBindingDescriptor(BindingDeclaration pDecl)
    {
      // The argument order follows the five-parameter XtraGridBindingDescriptor constructor, with
      // the converter before the control type.
      return new XtraGridBindingDescriptor(pDecl.UIControlTitle, pDecl.DeclaringType, pDecl.PropertyPath, pDecl.Converter, pDecl.UIControlType);
    }

  }
}

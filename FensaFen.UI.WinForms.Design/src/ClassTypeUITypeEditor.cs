/*
 * Property-grid editor for Type-valued properties. It opens a modal TypeSelectionForm that lists
 * the project's referenced assemblies, preselects the current value, and returns the form's
 * selected type. Without a context instance, a provider, or the Windows Forms editor service, it
 * returns the value unchanged.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Summary description for ClassTypeUITypeEditor.
  /// </summary>
  internal class ClassTypeUITypeEditor : UITypeEditor {

		public ClassTypeUITypeEditor()
		{
		}

    public override object EditValue (ITypeDescriptorContext pContext,
                                      IServiceProvider pProvider,
                                      object pValue) {
      if ((pContext != null) && (pContext.Instance != null) && (pProvider != null)) {
        IWindowsFormsEditorService svc = (IWindowsFormsEditorService) pProvider.GetService (typeof(IWindowsFormsEditorService));
        if (svc != null) {
          TypeSelectionForm cf = new TypeSelectionForm();
          cf.Assemblies = BindingDesignFns.GetReferencedAssemblies();
          // The current value must be a Type or null for this cast.
          cf.SelectedType = (Type) pValue;

          svc.ShowDialog (cf);
          // The selection is read whatever way the dialog closed, because the return value of
          // ShowDialog is not checked.
          pValue = cf.SelectedType;
        }
      }
      return pValue;
    }
    /// <summary>
    /// Reports Modal only under the same context check that EditValue applies; otherwise the base
    /// style is used.
    /// </summary>
    public override UITypeEditorEditStyle GetEditStyle (ITypeDescriptorContext pContext) {
      if ((pContext != null) && (pContext.Instance != null)) {
        return UITypeEditorEditStyle.Modal;
      }
      else {
        return base.GetEditStyle (pContext);
      }
    }
  }
}

using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Designer support class for BindingManager
  /// </summary>
  public abstract class BindingManagerDesigner : System.ComponentModel.Design.ComponentDesigner, IServiceProvider {

    /// <summary>
    /// Construtor
    /// </summary>
    public BindingManagerDesigner() {
      GC.Collect();
      GC.WaitForPendingFinalizers();
      BindingDesignFns.RefreshAssemblies();
      FensaFen.Util.FensaFenConfig lConfig = FensaFen.Util.FensaFenConfig.Instance;
    }

    /// <summary>
    /// Dispose method
    /// </summary>
    /// <param name="pDisposing">True if Dispose is being called from user code</param>
    protected override void Dispose(bool pDisposing) {
      base.Dispose(pDisposing);
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Designer verb to be exposed in the right-click menu when pointing at a BindingManager
    /// </summary>
    public override DesignerVerbCollection Verbs {
      get {
        DesignerVerbCollection coll = new DesignerVerbCollection();
        coll.Add(new DesignerVerb(ConfigureText, new EventHandler(ConfigureBindingsHandler)));
        coll.Add(new DesignerVerb("About", new EventHandler(AboutHandler)));
        return coll;
      }
    }

    /// <summary>
    /// The BindingManager being designed
    /// </summary>
    public BindingManager Component {
      get {
        // A failed cast is reported as an exception, so callers never receive null.
        BindingManager lBinder = base.Component as BindingManager;
        if (lBinder == null) {
          throw new Exception("Binder could not be created. An assembly reference may be missing.");
        }
        // The binder is attached on first access to the root component being designed. The cast
        // throws if that root is not a Control.
        if (lBinder.ParentControl == null) {
          IDesignerHost lHost = (IDesignerHost)GetService(typeof(IDesignerHost));
          lBinder.ParentControl = (Control)(lHost.RootComponent);
        }
        return lBinder;
      }
    }

    /// <summary>
    /// A delegate to the DesignerHost's GetService method.
    /// </summary>
    /// <param name="pServiceType">The service type being requested</param>
    public object GetService(Type pServiceType) {
      // Makes the protected base GetService public, so the configuration form can fetch
      // IDesignerHost and IComponentChangeService.
      return base.GetService(pServiceType);
    }

    #region Protected Methods

    /// <summary>
    /// Text to be displayed when the ConfigureBindings verb is displayed
    /// </summary>
    protected internal virtual string ConfigureText {
      get { return "Configure Databindings"; }
    }

    /// <summary>
    /// Event handler fired when the Configure Bindings verb is clicked
    /// </summary>
    protected virtual void ConfigureBindingsHandler(object pSender, EventArgs pArgs) {
      if (!CheckBindingTypes()) {
        return;
      }
      BindingManagerConfigurationForm lForm = GetConfigurationForm();
      LaunchDesignerForm(lForm);
    }

    /// <summary>
    /// Launches the designer form
    /// </summary>
    /// <param name="pForm">The form to be launched</param>
    protected virtual void LaunchDesignerForm(BindingManagerConfigurationForm pForm) {
      DialogResult lResult = DialogResult.None;
      try {
        // An exception from the dialog is shown and leaves lResult as None, so nothing is stored.
        lResult = pForm.ShowDialog();
      }
      catch (Exception pError) {
        MessageBox.Show(pError.ToString());
      }
      // Basic references are added whatever the dialog result, and failures to add them are
      // ignored.
      AddBasicReferences();
      if (lResult == DialogResult.OK) {
        // BoundType must be set before CheckForRdbReferences, which tests Component.BoundType.
        Component.BoundType = pForm.BoundType;
        CheckForRdbReferences();
        PropertyDescriptor lDescr = TypeDescriptor.GetProperties(Component)["Descriptors"];
        // The Changing and Changed notifications let the design host record the Descriptors
        // change, Changing before it and Changed after. The old and new values are passed as null.
        RaiseComponentChanging(lDescr);
        IList lList = Component.Descriptors;
        // The descriptors are replaced as a whole, in the order of the form's Declarations.
        lList.Clear();
        foreach (BindingDeclaration lDec in pForm.Declarations) {
          BindingDescriptor lDesc = this.CreateBindingDescriptor(lDec);
          lDesc.SuspendRefresh();
          lDesc.DataConverter = lDec.Converter;
          lList.Add(lDesc);
        }
        RaiseComponentChanged(lDescr, null, null);
      }
    }

    /// <summary>
    /// Returns the configuration form. This method must be implemented by the designers or UI Binders
    /// who derive from this class
    /// </summary>
    /// <returns>The form to be used in the configuration UI</returns>
    protected abstract BindingManagerConfigurationForm GetConfigurationForm();

    /// <summary>
    /// Factory method to create BindingDescriptors. This must be implemented by the designers or
    /// UI Binders who derive from this class
    /// </summary>
    public abstract BindingDescriptor CreateBindingDescriptor(BindingDeclaration pDeclaration);

    private void AddBasicReferences() {
      try {
        BindingDesignFns.AddReferenceToCurrentProject("FensaFen.UI", true);
        BindingDesignFns.AddReferenceToCurrentProject("FensaFen.UI.WinForms", true);
        BindingDesignFns.AddReferenceToCurrentProject("FensaFen.Util", true);
      }
      catch {}
    }

    private void CheckForRdbReferences() {
      // Only Entity-derived types need the persistence references. A null BoundType gives false
      // here.
      if (typeof(FensaFen.Persistence.Entity).IsAssignableFrom(Component.BoundType)) {
        try {
          BindingDesignFns.AddReferenceToCurrentProject("FensaFen.Persistence", true);
          BindingDesignFns.AddReferenceToCurrentProject("FensaFen.Persistence.Rdb", true);
          BindingDesignFns.AddReferenceToCurrentProject("FensaFen.Rdb", true);
        }
        catch { }
      }
    }

    /// <summary>
    /// Checks to see if BindingSource item type and bound type match -- if not, offers the
    /// user the option of detaching the BindingSource or setting the bindingType to match
    /// </summary>
    /// <returns>False if the user cancels the add -- otherwise true</returns>
    private bool CheckBindingTypes() {
      Type lBoundType = Component.BoundType;
      Type lSourceType = Component.GetBindingSourceItemType(Component.BindingSource);
      // With no bound type there is nothing to compare, and the configuration form then asks for
      // one.
      if (lBoundType == null) {
        return true;
      }
      if (lSourceType == null) {
        // A source with no item type is pointed at the bound type.
        Component.BindingSource.DataSource = lBoundType;
        return true;
      }
      if (lSourceType.IsAssignableFrom(lBoundType)) {
        return true;
      }
      // Matching assembly-qualified names accept the same type loaded twice, which
      // IsAssignableFrom treats as distinct types.
      if (lSourceType.AssemblyQualifiedName == lBoundType.AssemblyQualifiedName) {
        return true;
      }
      BoundTypeMismatchForm lForm = new BoundTypeMismatchForm(Component, lBoundType, lSourceType);
      if (lForm.ShowDialog() != DialogResult.OK) {
        return false;
      }
      // Detaching keeps the descriptors and the bound type. Otherwise the descriptors are cleared
      // and the bound type follows the source item type.
      if (lForm.Detach) {
        Component.BindingSource = null;
      }
      else {
        Component.Descriptors.Clear();
        Component.BoundType = lSourceType;
      }
      return true;
    }

    /// <summary>
    /// Event Handler to show About Box
    /// </summary>
    protected void AboutHandler(object pSender, EventArgs pArgs) {
      Type lType = Component.GetType();
      MessageBox.Show(string.Format("{0}, Version={1}", lType.Name, lType.Assembly.GetName().Version), "About");
    }
    #endregion
  }
}

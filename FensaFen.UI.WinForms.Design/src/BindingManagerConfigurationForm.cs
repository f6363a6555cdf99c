/*
 * Provides a base dialog for configuring a BindingManager: the user picks a bound type, and its
 * properties appear in a tree from which they can be dragged into a binding control that a
 * subclass supplies. Changing BoundType updates the title, the labels and the tree, then clears
 * and rebuilds Declarations. Every change to that list sets Modified, which decides whether
 * closing without OK asks the user to save. When the dialog returns OK,
 * BindingManagerDesigner.LaunchDesignerForm reads BoundType and Declarations from it and rebuilds
 * the BindingManager's descriptors. Subclasses must override DataBinderMap and
 * CurrentBindingControl, because drag-and-drop calls them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Base class for forms used in configuration of BindingManagers
  /// </summary>
  public class BindingManagerConfigurationForm : System.Windows.Forms.Form, TreeViewPropertyManager.IOwner {
    private System.ComponentModel.Container components = null;
    private BindingManagerDesigner mDesigner;
    private BindingManager mBinder;
    /// <summary>
    /// Created only by the two-argument constructor, so it stays null after the parameterless one;
    /// OnBoundTypeChanged checks for that null.
    /// </summary>
    private FensaFen.Util.BindableList<BindingDeclaration> mDeclarations;
    /// <summary>
    /// Set by any ListChanged on the declarations and read in OnClosing to decide whether to ask
    /// about saving.
    /// </summary>
    private bool mModified = false;
    private Type mBoundType = null;

    /// <summary>
    /// Follows the Show All Properties check box, which starts unchecked, so the tree begins
    /// filtered.
    /// </summary>
    private bool mShowAllProperties = false;
    /// <summary>
    /// Stays null until the two-argument constructor creates it, which is why the BoundType setter
    /// and OnBoundTypeChanged check it.
    /// </summary>
    private TreeViewPropertyManager mTreeViewPropertyManager = null;
    #region Constructors

    /// <summary>
    /// Default construtor
    /// </summary>
    public BindingManagerConfigurationForm() {
      // Runs first, so the controls exist before the other constructor wires events and hands
      // mTreeView to the tree manager.
      InitializeComponent();

      // Hook up thread exception handler.
      Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
    }

    /// <summary>
    /// Contructs a configuration form for a given <see cref="BindingManager"/>
    /// </summary>
    /// <param name="pBinder">The BindingManager which is being configured</param>
    /// <param name="pDesigner">The BindingManagerDesigner which activated the configuration form</param>
    public BindingManagerConfigurationForm(BindingManager pBinder, BindingManagerDesigner pDesigner) : this() {
      // Designer must be set before BoundType, because OnBoundTypeChanged builds the title through
      // GetFormTitle, which reads mDesigner.ConfigureText.
      Designer = pDesigner;
      Binder = pBinder;
      // This runs before mDeclarations and the tree manager exist, so any OnBoundTypeChanged call
      // here returns before touching the list. If Binder.BoundType is null, the setter returns at
      // once and the title and button keep their InitializeComponent text.
      BoundType = Binder.BoundType;
      mDeclarations = new FensaFen.Util.BindableList<BindingDeclaration>();
      mDeclarations.ListChanged += new System.ComponentModel.ListChangedEventHandler(DeclarationsChangedHandler);
      // The tree manager gets the bound type now, because it did not exist when BoundType was set
      // just above.
      mTreeViewPropertyManager = new TreeViewPropertyManager(this, mTreeView, BoundType);
      mShowAllCheckBox.CheckedChanged += new EventHandler(ShowAllCheckBoxChangedHandler);
      mChangeTypeButton.Click += new EventHandler(ChangeTypeButtonClickHandler);
    }
    #endregion

    #region Public & Protected Properties
    /// <summary>
    /// The type being configured, whose properties provide the pool of available
    /// data sources
    /// </summary>
    public virtual Type BoundType {
      get { return mBoundType; }
      set {
        // Setting the same type again does nothing, so declarations are only cleared on a real
        // change.
        if (mBoundType == value) {
          return;
        }
        mBoundType = value;
        if (mTreeViewPropertyManager != null) {
          mTreeViewPropertyManager.DeclaringType = value;
        }
        OnBoundTypeChanged();
      }
    }

    /// <summary>
    /// BindingDeclarations making up the binding scheme to be configured
    /// </summary>
    public FensaFen.Util.BindableList<BindingDeclaration> Declarations {
      get { return mDeclarations; }
    }

    /// <summary>
    /// The DataBinderMap to be used in conjunction with this collection of BindingDeclarations
    /// </summary>
    protected virtual UIDataBinderMap DataBinderMap {
      get {
        // The base getter always throws. ConvertForDragDrop calls it when a property is dragged,
        // so every concrete subclass must override it.
        throw new NotImplementedException("You must implement the DataBinderMap property in subclasses of BindingManagerConfiguration form");
      }
    }

    /// <summary>
    /// The current UI control in the form (if any) -- generally either Simple or Grid
    /// </summary>
    protected virtual BindingControl CurrentBindingControl {
      get {
        // The base getter always throws. DragDropped calls it after a drop, so subclasses must
        // override it.
        throw new NotImplementedException("You must implement the CurrentBindingControl property in subclasses of BindingManagerConfiguration form");
      }
    }
    #endregion

    #region Protected Methods
    /// <summary>
    /// Function called when the BoundType property is changed, in order to perform 
    /// subclass-specific actions.
    /// </summary>
    protected virtual void OnBoundTypeChanged() {
      this.Text = GetFormTitle();
      if (BoundType != null) {
        mBoundTypeDataLabel.Text = BoundType.Name;
        mNamespaceDataLabel.Text = BoundType.Namespace;
        mChangeTypeButton.Text = "Change Type";
        if (mTreeViewPropertyManager != null) {
          mTreeViewPropertyManager.DeclaringType = BoundType;
        }
      }
      else {
        mBoundTypeDataLabel.Text = string.Empty;
        mNamespaceDataLabel.Text = string.Empty;
        mChangeTypeButton.Text = "Set Type";
      }
      // Declarations is null while the constructor is still assigning BoundType, before the list
      // is created.
      if (Declarations == null) {
        return;
      }
      // The list is emptied before ResetDeclarations runs, so a type change leaves no declarations
      // from the previous type.
      Declarations.Clear();
      ResetDeclarations();
    }

    /// <summary>
    /// Function called when the contents of the Declarations collection is changed
    /// </summary>
    /// <param name="pArgs">The arguments in the ListChanged notification</param>
    protected virtual void OnDeclarationsChanged(ListChangedEventArgs pArgs) {
      mModified = true;
    }
    #endregion

    #region Private Methods

    private bool ShowAllProperties {
      get { return mShowAllProperties; }
      set {
        if (mShowAllProperties == value) {
          return;
        }
        mShowAllProperties = value;
        // Only the check box handler sets this, and that handler is hooked up in the same
        // constructor that creates the tree manager, so the manager is not null here.
        mTreeViewPropertyManager.FilterLevel = mShowAllProperties ? PropertyFilterLevel.None : PropertyFilterLevel.FensaFenOnly;
      }
    }

    /// <summary>
    /// Keeps a declaration if it has no UI control, if it is not bound, or if ControlBinderMap has
    /// a binder for its control's type. It drops only bound declarations whose control type has no
    /// binder.
    /// </summary>
    private bool IsBindableDeclaration(BindingDeclaration pDecl) {
      if (pDecl.UIControl == null) {
        return true;
      }
      if (!pDecl.Bound) {
        return true;
      }
      IUIBinder lBinder = ControlBinderMap.Instance.GetBinder(pDecl.UIControlType);
      return (lBinder != null);
    }

    private PropertyDescriptorCollection GetProperties(Type pType) {
      return TypeDescriptor.GetProperties(pType);
    }

    private void ShowChangeTypeDialog() {
      TypeSelectionForm lDialog = new TypeSelectionForm();
      lDialog.ProjectName = BindingDesignFns.GetCurrentProject().Name;
      lDialog.Assemblies = BindingDesignFns.GetReferencedAssemblies();
      lDialog.SelectedType = this.BoundType;
      if (lDialog.ShowDialog(this) == DialogResult.OK) {
        // The warning appears only when at least one declaration is bound, and its default button
        // is No.
        if (AnyDeclarationsBound()) {
          DialogResult lResult = MessageBox.Show(this, "Changing the bound type will cause all bindings to be cleared.\nDo you wish to contine?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
          if (lResult != DialogResult.Yes) {
            return;
          }
        }
        // The form's setter clears the declarations. The next lines change the BindingManager
        // itself at once: they clear its descriptors, set its type and detach its BindingSource,
        // whatever result the form is later closed with.
        BoundType = lDialog.SelectedType;
        mBinder.Descriptors.Clear();
        mBinder.BoundType = lDialog.SelectedType;
        mBinder.BindingSource = null;
      }
    }

    private bool AnyDeclarationsBound() {
      foreach (BindingDeclaration lDecl in Declarations) {
        if (lDecl.Bound) {
          return true;
        }
      }
      return false;
    }

    private void DeclarationsChangedHandler(object pSender, ListChangedEventArgs pArgs) {
      OnDeclarationsChanged(pArgs);
    }

    private void ShowAllCheckBoxChangedHandler(object pSender, EventArgs pArgs) {
      CheckBox lSender = (CheckBox)pSender;
      ShowAllProperties = lSender.Checked;
    }

    private void ChangeTypeButtonClickHandler(object pSender, EventArgs pArgs) {
      ShowChangeTypeDialog();
    }

    private void Application_ThreadException(object sender, ThreadExceptionEventArgs e) {
      MessageBox.Show(e.Exception.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    #endregion

    #region TreeViewPropertyManager Implementations

    /// <summary>
    /// Selecting a tree item does nothing in this form.
    /// </summary>
    void TreeViewPropertyManager.IOwner.SelectItem(string pPropertyPath) {
      // do nothing
    }

    void TreeViewPropertyManager.IOwner.DragDropped(DragEventArgs pArgs) {
      // A drop is handed to the subclass's current binding control.
      CurrentBindingControl.RemoveDragDroppedItem(pArgs);
    }

    object TreeViewPropertyManager.IOwner.ConvertForDragDrop(string pPropertyPath) {
      // Dragging a tree node yields a new declaration for that property path on the current bound
      // type, with the subclass's DataBinderMap attached.
      BindingDeclaration lDecl = new BindingDeclaration(BoundType, pPropertyPath);
      lDecl.DataBinderMap = this.DataBinderMap;
      return lDecl;
    }

    #endregion

    #region Protected Properties

    /// <summary>
    /// Indicates whether the BindingDeclarations or other configuration settings
    /// of this form have changed, since it was opened
    /// </summary>
    protected bool Modified {
      get { return mModified; }
      set { mModified = value; }
    }

    /// <summary>
    /// The BindingManager being configured
    /// </summary>
    protected BindingManager Binder {
      get { return mBinder; }
      set { mBinder = value; }
    }

    /// <summary>
    /// The BindingManagerDesigner which activated this form
    /// </summary>
    protected BindingManagerDesigner Designer {
      get { return mDesigner; }
      set { mDesigner = value; }
    }

    /// <summary>
    /// The Control being designed (e.g. the form, user control, etc. which
    /// the binder is targeted at)
    /// </summary>
    protected Control Designee {
      // Returns the control the BindingManager is attached to, or null when no Binder has been
      // set.
      get {
        if (Binder == null) {
          return null;
        }
        return Binder.ParentControl;
      }
    }

    /// <summary>
    /// The IDesignerHost service provider for the Designee, from which other services
    /// may be acquired
    /// </summary>
    protected System.ComponentModel.Design.IDesignerHost DesignerHost {
      // Both service properties return null when the form was built without a designer. Otherwise
      // they ask the designer's GetService for the service.
      get {
        if (Designer == null) {
          return null;
        }
        return (System.ComponentModel.Design.IDesignerHost)Designer.GetService(typeof(System.ComponentModel.Design.IDesignerHost));
      }
    }

    /// <summary>
    /// The IComponentChangeService service provider for the designee, which
    /// encapsulates the designee Control's undo/redo ability
    /// </summary>
    protected System.ComponentModel.Design.IComponentChangeService ComponentChangeService {
      get {
        if (Designer == null) {
          return null;
        }
        return (System.ComponentModel.Design.IComponentChangeService)Designer.GetService(typeof(System.ComponentModel.Design.IComponentChangeService));
      }
    }

    /// <summary>
    /// PropertyDescriptor of the Designee control's Controls collection
    /// </summary>
    protected PropertyDescriptor DesigneeControlsDescriptor {
      get {
        // Looks up the Designee's Controls property by name through TypeDescriptor.
        return TypeDescriptor.GetProperties(Designee)["Controls"];
      }
    }

    #endregion

    #region Protected Methods
    /// <summary>
    /// Generates the form title from the configurationText and boundType name
    /// </summary>
    protected string GetFormTitle() {
      // For example, with the default ConfigureText "Configure Databindings" and a bound type
      // named Customer, the title is "Configure Databindings for Customer"; with no bound type it
      // is just the verb text.
      string lConfigureText = mDesigner.ConfigureText;
      if (BoundType != null) {
        lConfigureText = lConfigureText + " for " + BoundType.Name;
      }
      return lConfigureText;
    }

    /// <summary>
    /// Removes all existing declarations from the Declarations collection and resets declarations
    /// to correspond to BindingDescriptors
    /// </summary>
    protected void ResetDeclarations() {
      // Declarations can't be reset unless we are bound to some type.
      if (BoundType == null) {
        // With no bound type there are no properties to declare against, so the list is left as it
        // is.
        return;
      }

      List<BindingDeclaration> lNewDecs = new List<BindingDeclaration>();
      PropertyDescriptorCollection lSourceProps = GetProperties(BoundType);
      // Bindable controls are taken from the Designee. A kept declaration whose control is no
      // longer among them keeps its entry but loses its UIControl.
      List<Control> lBindableControls = BindingDesignFns.GetBindableControls(Designee);
      foreach (BindingDeclaration lDec in Declarations) {
        if (IsBindableDeclaration(lDec)) {
          lNewDecs.Add(lDec);
          Control lUIControl = lDec.UIControl as Control;
          if (lUIControl != null) {
            if (!lBindableControls.Contains(lUIControl)) {
              lDec.UIControl = null;
            }
          }
        }
      }
      // Clear the declarations to force UIControls to be disposed of,
      // then re-add back non-bindable ones which we want to keep around because
      // they have DataPropertyPath values.
      Declarations.Clear();
      Declarations.AddRange(lNewDecs);
    }

    #endregion

    #region Event Overrides
    /// <summary>
    /// Implementation of the BindingManagerConfigurationForm's OnClosing event
    /// </summary>
    protected override void OnClosing(CancelEventArgs pArgs) {

      // Move focus away from any control currently being edited, so its Leave event will fire
      // and any changes will be recorded.
      mChangeTypeButton.Focus();
      // A handler run by base.OnClosing may already have set Cancel; the checks below still run.
      base.OnClosing(pArgs);

      // If result is not "OK" then return.  Otherwise, check to see if anything was changed.
      if (DialogResult == DialogResult.OK) {
        // Only a close without OK can prompt, and only when a type is set and something was
        // modified.
        return;
      }
      if (BoundType == null) {
        return;
      }
      if (!Modified) {
        return;
      }
      // The default button is Cancel. Yes turns the close into OK, so the designer applies the
      // declarations; No closes and discards them; Cancel keeps the form open.
      DialogResult lResult = MessageBox.Show(this, "Save changes?", "Changes not saved", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
      if (lResult == DialogResult.Yes) {
        DialogResult = DialogResult.OK;
      }
      else if (lResult == DialogResult.Cancel) {
        pArgs.Cancel = true;
      }
    }

    /// <summary>
    /// Event fired when the form is loaded.  Propts the user to select a bound type.
    /// </summary>
    protected override void OnLoad(EventArgs pArgs) {
      base.OnLoad(pArgs);
      // At run time, a form opened with no bound type asks for one straight away, and closes if
      // the user still chooses none. In the Visual Studio designer this is skipped.
      if ((BoundType == null) && !DesignMode) {
        ShowChangeTypeDialog();
        if (BoundType == null) {
          this.Close();
        }
      }
    }
    #endregion
    #region Windows Form Designer generated code
    private System.Windows.Forms.Label mBoundTypeLabel;
    private System.Windows.Forms.Button mOkButton;
    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.CheckBox mShowAllCheckBox;
    private System.Windows.Forms.Label mBoundTypeDataLabel;
    private System.Windows.Forms.Label mNamespaceDataLabel;
    private System.Windows.Forms.Button mChangeTypeButton;
    private System.Windows.Forms.Label mNamespaceLabel;
    /// <summary>
    /// These controls are protected so that subclasses can place their binding control in the
    /// right-hand panel and change the titles.
    /// </summary>
    protected System.Windows.Forms.SplitContainer mSplitContainer;
    protected System.Windows.Forms.TreeView mTreeView;
    private System.Windows.Forms.Panel mPropertiesPanel;
    private System.Windows.Forms.Panel mGridTitlePanel;
    protected System.Windows.Forms.Label mPropertiesLabel;
    protected System.Windows.Forms.Panel mRightGridPanel;
    protected System.Windows.Forms.Label mGridTitleLabel;


    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        // Application.ThreadException is a static event, so the handler must be removed here or
        // the application keeps a reference to this form. A new delegate with the same target and
        // method removes the one added in the constructor.
        Application.ThreadException -= new ThreadExceptionEventHandler(Application_ThreadException);
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BindingManagerConfigurationForm));
      this.mBoundTypeLabel = new System.Windows.Forms.Label();
      this.mOkButton = new System.Windows.Forms.Button();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.mShowAllCheckBox = new System.Windows.Forms.CheckBox();
      this.mBoundTypeDataLabel = new System.Windows.Forms.Label();
      this.mNamespaceLabel = new System.Windows.Forms.Label();
      this.mNamespaceDataLabel = new System.Windows.Forms.Label();
      this.mChangeTypeButton = new System.Windows.Forms.Button();
      this.mSplitContainer = new System.Windows.Forms.SplitContainer();
      this.mTreeView = new System.Windows.Forms.TreeView();
      this.mPropertiesPanel = new System.Windows.Forms.Panel();
      this.mPropertiesLabel = new System.Windows.Forms.Label();
      this.mRightGridPanel = new System.Windows.Forms.Panel();
      this.mGridTitlePanel = new System.Windows.Forms.Panel();
      this.mGridTitleLabel = new System.Windows.Forms.Label();
      this.mSplitContainer.Panel1.SuspendLayout();
      this.mSplitContainer.Panel2.SuspendLayout();
      this.mSplitContainer.SuspendLayout();
      this.mPropertiesPanel.SuspendLayout();
      this.mGridTitlePanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // mBoundTypeLabel
      // 
      this.mBoundTypeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mBoundTypeLabel.Location = new System.Drawing.Point(12, 9);
      this.mBoundTypeLabel.Name = "mBoundTypeLabel";
      this.mBoundTypeLabel.Size = new System.Drawing.Size(80, 23);
      this.mBoundTypeLabel.TabIndex = 0;
      this.mBoundTypeLabel.Text = "Bound Type";
      this.mBoundTypeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mOkButton
      // 
      this.mOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(499, 433);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(75, 23);
      this.mOkButton.TabIndex = 10;
      this.mOkButton.Text = "Ok";
      // 
      // mCancelButton
      // 
      this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(580, 433);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(75, 23);
      this.mCancelButton.TabIndex = 11;
      this.mCancelButton.Text = "Cancel";
      // 
      // mShowAllCheckBox
      // 
      this.mShowAllCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mShowAllCheckBox.Location = new System.Drawing.Point(8, 432);
      this.mShowAllCheckBox.Name = "mShowAllCheckBox";
      this.mShowAllCheckBox.Size = new System.Drawing.Size(144, 24);
      this.mShowAllCheckBox.TabIndex = 13;
      this.mShowAllCheckBox.Text = "Show All Properties";
      // 
      // mBoundTypeDataLabel
      // 
      this.mBoundTypeDataLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.mBoundTypeDataLabel.Location = new System.Drawing.Point(88, 8);
      this.mBoundTypeDataLabel.Name = "mBoundTypeDataLabel";
      this.mBoundTypeDataLabel.Size = new System.Drawing.Size(152, 23);
      this.mBoundTypeDataLabel.TabIndex = 15;
      this.mBoundTypeDataLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mNamespaceLabel
      // 
      this.mNamespaceLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mNamespaceLabel.Location = new System.Drawing.Point(264, 8);
      this.mNamespaceLabel.Name = "mNamespaceLabel";
      this.mNamespaceLabel.Size = new System.Drawing.Size(80, 23);
      this.mNamespaceLabel.TabIndex = 16;
      this.mNamespaceLabel.Text = "Namespace";
      this.mNamespaceLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mNamespaceDataLabel
      // 
      this.mNamespaceDataLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.mNamespaceDataLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.mNamespaceDataLabel.Location = new System.Drawing.Point(344, 8);
      this.mNamespaceDataLabel.Name = "mNamespaceDataLabel";
      this.mNamespaceDataLabel.Size = new System.Drawing.Size(200, 23);
      this.mNamespaceDataLabel.TabIndex = 17;
      this.mNamespaceDataLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mChangeTypeButton
      // 
      this.mChangeTypeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.mChangeTypeButton.Location = new System.Drawing.Point(560, 8);
      this.mChangeTypeButton.Name = "mChangeTypeButton";
      this.mChangeTypeButton.Size = new System.Drawing.Size(96, 23);
      this.mChangeTypeButton.TabIndex = 18;
      this.mChangeTypeButton.Text = "Set Type";
      // 
      // mSplitContainer
      // 
      this.mSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mSplitContainer.Location = new System.Drawing.Point(9, 50);
      this.mSplitContainer.Name = "mSplitContainer";
      // 
      // mSplitContainer.Panel1
      // 
      this.mSplitContainer.Panel1.Controls.Add(this.mTreeView);
      this.mSplitContainer.Panel1.Controls.Add(this.mPropertiesPanel);
      // 
      // mSplitContainer.Panel2
      // 
      this.mSplitContainer.Panel2.Controls.Add(this.mRightGridPanel);
      this.mSplitContainer.Panel2.Controls.Add(this.mGridTitlePanel);
      this.mSplitContainer.Size = new System.Drawing.Size(647, 376);
      this.mSplitContainer.SplitterDistance = 160;
      this.mSplitContainer.TabIndex = 20;
      this.mSplitContainer.Text = "splitContainer1";
      // 
      // mTreeView
      // 
      this.mTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mTreeView.Location = new System.Drawing.Point(0, 20);
      this.mTreeView.Name = "mTreeView";
      this.mTreeView.Size = new System.Drawing.Size(160, 356);
      this.mTreeView.TabIndex = 2;
      // 
      // mPropertiesPanel
      // 
      this.mPropertiesPanel.Controls.Add(this.mPropertiesLabel);
      this.mPropertiesPanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.mPropertiesPanel.Location = new System.Drawing.Point(0, 0);
      this.mPropertiesPanel.Name = "mPropertiesPanel";
      this.mPropertiesPanel.Size = new System.Drawing.Size(160, 20);
      this.mPropertiesPanel.TabIndex = 1;
      // 
      // mPropertiesLabel
      // 
      this.mPropertiesLabel.AutoSize = true;
      this.mPropertiesLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mPropertiesLabel.Location = new System.Drawing.Point(3, 0);
      this.mPropertiesLabel.Name = "mPropertiesLabel";
      this.mPropertiesLabel.Size = new System.Drawing.Size(64, 13);
      this.mPropertiesLabel.TabIndex = 0;
      this.mPropertiesLabel.Text = "Properties";
      // 
      // mRightGridPanel
      // 
      this.mRightGridPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mRightGridPanel.Location = new System.Drawing.Point(0, 20);
      this.mRightGridPanel.Name = "mRightGridPanel";
      this.mRightGridPanel.Size = new System.Drawing.Size(483, 356);
      this.mRightGridPanel.TabIndex = 2;
      // 
      // mGridTitlePanel
      // 
      this.mGridTitlePanel.Controls.Add(this.mGridTitleLabel);
      this.mGridTitlePanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.mGridTitlePanel.Location = new System.Drawing.Point(0, 0);
      this.mGridTitlePanel.Name = "mGridTitlePanel";
      this.mGridTitlePanel.Size = new System.Drawing.Size(483, 20);
      this.mGridTitlePanel.TabIndex = 1;
      // 
      // mGridTitleLabel
      // 
      this.mGridTitleLabel.AutoSize = true;
      this.mGridTitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mGridTitleLabel.Location = new System.Drawing.Point(0, 0);
      this.mGridTitleLabel.Name = "mGridTitleLabel";
      this.mGridTitleLabel.Size = new System.Drawing.Size(347, 13);
      this.mGridTitleLabel.TabIndex = 0;
      this.mGridTitleLabel.Text = "Drag properties here to configure autopopulation of controls";
      // 
      // BindingManagerConfigurationForm
      // 
      this.ClientSize = new System.Drawing.Size(664, 464);
      this.Controls.Add(this.mSplitContainer);
      this.Controls.Add(this.mBoundTypeDataLabel);
      this.Controls.Add(this.mNamespaceDataLabel);
      this.Controls.Add(this.mChangeTypeButton);
      this.Controls.Add(this.mNamespaceLabel);
      this.Controls.Add(this.mShowAllCheckBox);
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mOkButton);
      this.Controls.Add(this.mBoundTypeLabel);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new System.Drawing.Size(672, 498);
      this.Name = "BindingManagerConfigurationForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Binding Configuration";
      this.mSplitContainer.Panel1.ResumeLayout(false);
      this.mSplitContainer.Panel2.ResumeLayout(false);
      this.mSplitContainer.ResumeLayout(false);
      this.mPropertiesPanel.ResumeLayout(false);
      this.mPropertiesPanel.PerformLayout();
      this.mGridTitlePanel.ResumeLayout(false);
      this.mGridTitlePanel.PerformLayout();
      this.ResumeLayout(false);

    }
    #endregion
  }
}

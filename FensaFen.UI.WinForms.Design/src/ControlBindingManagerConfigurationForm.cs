/*
 * Provides the designer dialog for a ControlBindingManager. It shows two tabbed grids over the
 * single Declarations list inherited from the base form: one grid for autopopulating controls and
 * one for editing existing bindings. The constructor builds the layout, prepares the shared
 * ControlBinderMap, wires both grids to the same designee, designer, declarations and map, and
 * then loads the manager's current descriptors as declarations. OnLoad picks the opening tab. On
 * OK, OnClosing warns about unbound rows and runs autopopulation if any declaration asks for it.
 * OnClosed drops declarations that have no real Control.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.Design {
  public class ControlBindingManagerConfigurationForm : BindingManagerConfigurationForm {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private Container components = null;
    /// <summary>
    /// A value of -1 means no tab is forced, so OnLoad chooses the tab from the designee's
    /// children; any other value is used directly as the tab index.
    /// </summary>
    private int mInitialTabIndex = -1;
    private TabControl mTabControl;
    private System.Windows.Forms.TabPage mAutopopTabPage;
    private System.Windows.Forms.TabPage mExistingBindingsTabPage;
    private AutopopControl mAutopopControl;
    private ExistingBindingsControl mExistingBindingsControl;
    private System.Windows.Forms.Button mPreferencesButton;
    private System.Windows.Forms.Button mNamingConventionsButton;

    #region Constructors /Dtor 

    public ControlBindingManagerConfigurationForm(ControlBindingManager pBinder, ControlBindingManagerDesigner pDesigner) : base(pBinder, pDesigner) {
      // must call InitializeComponent before we call InitilaizeForm
      // as InitializeComponent will change the ControlBinderMap object from the form to a new one.
      this.InitializeComponent(); 

      //// Now we can initialize the Control Binder Map and set a BinderFilter function
      BindingDesignFns.InitializeControlBinderMap();
      // ControlBinderMap.Instance is a shared singleton, so this filter applies to every user of
      // the map, not only this form.
      ControlBinderMap.Instance.IncludeBinderDelegate = new IncludeBinderDelegate(BindingDesignFns.IncludeBinder);

      // Now we can initialize the ExistingBindingsControl and AutopopControl
      this.mExistingBindingsControl.Designee = this.Binder.ParentControl;
      // Both grid controls get the same designee, designer, Declarations list and map, so they
      // work on one set of bindings.
      this.mExistingBindingsControl.Designer = this.Designer;
      this.mExistingBindingsControl.Declarations = this.Declarations;
      this.mExistingBindingsControl.DataBinderMap = ControlBinderMap.Instance;
      this.mAutopopControl.Designee = this.Binder.ParentControl;
      this.mAutopopControl.Designer = this.Designer;
      this.mAutopopControl.Declarations = this.Declarations;
      this.mAutopopControl.DataBinderMap = ControlBinderMap.Instance;

      this.mPreferencesButton.Click += new EventHandler(this.PreferencesButtonClickHandler);
      this.mNamingConventionsButton.Click += new EventHandler(this.NamingConventionsButtonClickHandler);

      //// Configure form with initial EXISTING bindings
      foreach (ControlBindingDescriptor desc in this.Binder.Descriptors) {
        // Descriptors whose control has no Parent are skipped. PropertyRoot is cast to Type, so a
        // non-Type root throws InvalidCastException here.
        BindingDeclaration d = new BindingDeclaration();
        if (desc.Control.Parent != null) {
          d.DataBinderMap = ControlBinderMap.Instance;
          d.DeclaringType = (Type)desc.ViewDescriptor.PropertyRoot;
          d.PropertyPath = desc.ViewDescriptor.PropertyPath;
          d.UIControl = desc.Control;
          d.Converter = desc.DataConverter;
          this.Declarations.Add(d);
        }
      }
      this.ResetDeclarations();
      // Cleared after seeding so that loading the existing bindings does not count as a user
      // change.
      this.Modified = false;
      // Sized only after the declarations are loaded, so the column widths fit the seeded data.
      this.mAutopopControl.GridAutoResize();
      this.mExistingBindingsControl.GridAutoResize();
    }

    #endregion

    #region Public Properties 

    /// <summary>
    /// ControlBindingManagerDesigner sets this to 0 before showing the form, which opens the
    /// Autopopulation page because InitializeComponent adds that page first.
    /// </summary>
    public int InitialTabIndex {
      get {
        return mInitialTabIndex;
      }
      set {
        this.mInitialTabIndex = value;
      }
    }

    #endregion

    #region Overwritting base methods 

    protected override UIDataBinderMap DataBinderMap {
      get { return ControlBinderMap.Instance; }
    }

    /// <summary>
    /// An explicit InitialTabIndex wins and returns early. Otherwise, if the designee has any
    /// bindable non-Label child, the Existing Bindings page opens; if not, the Autopopulation page
    /// opens.
    /// </summary>
    protected override void OnLoad(EventArgs pArgs) {
      base.OnLoad(pArgs);
      // this first condition is only for programmatic changes to InitialTabIndex property.
      if (this.InitialTabIndex != -1) {
        this.mTabControl.SelectedIndex = this.InitialTabIndex;
        return;
      }
      // we decide if form is for existing bindings or autopopulation
      if (ControlBindingManagerConfigurationForm.HasBindableControls(Designee)) {
        this.mTabControl.SelectedTab = this.mExistingBindingsTabPage;
      } else
        this.mTabControl.SelectedTab = this.mAutopopTabPage;
    }
    /// <summary>
    /// The BindingControl in the currently selected tab. 
    /// </summary>
    protected override BindingControl CurrentBindingControl {
      get {
        TabPage page = this.mTabControl.SelectedTab;
        if (page == this.mExistingBindingsTabPage) {
          return mExistingBindingsControl;
        } else if (page == this.mAutopopTabPage) {
          return mAutopopControl;
        }
        // Reached only when neither known page is selected, so callers must handle null.
        return null;
      }
    }
    protected override void OnClosing(CancelEventArgs pArgs) {
      // We force a lost focus event to avoid not updating binding entries that in the grid that
      // have not lost focus by the time OK button is pressed.
      this.mPreferencesButton.Focus();
      base.OnClosing(pArgs);

      // Nothing more runs if the close has already been cancelled.
      if (pArgs.Cancel) return;
      if (this.DialogResult == DialogResult.OK) {
        bool noBindings = false;
        bool autopop = false;
        // Autopopulation rows are never checked for Bound; noBindings is set only by a non-autopop
        // declaration with no control.
        foreach (BindingDeclaration d in this.Declarations) {
          if (d.IsAutopop) autopop = true;
          else
            if (!d.Bound)
            noBindings = true;
        }
        // Button2 makes "No" the default button, so pressing Enter keeps the form open. Answering
        // No cancels the close.
        if (noBindings &&
          MessageBox.Show(this, "Some bindings do not have controls specified.\nDo you still want to exit?",
          "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.No) {
          pArgs.Cancel = true;
          return;
        }

        if (autopop) {
          // The finally block resumes binding on both grids even if Autopopulate throws.
          try {
            // this prevents the every grid change creating a Undo/Redo row event.
            this.mAutopopControl.SuspendBinding(true);
            this.mExistingBindingsControl.SuspendBinding(true);
            this.mAutopopControl.Autopopulate();
          } finally {
            this.mAutopopControl.SuspendBinding(false);
            this.mExistingBindingsControl.SuspendBinding(false);
          }
        }
      }
    }

    protected override void OnClosed(EventArgs pArgs) {
      base.OnClosed(pArgs);
      //// Clean up the control side of Declaration table
      this.mExistingBindingsControl.Close();
      this.mAutopopControl.Close();
      if (this.Declarations != null) {
        // The "is Control" test is false for a null UIControl, so those declarations are removed
        // as well.
        foreach (BindingDeclaration d in new IterIsolate(this.Declarations))
          if (!(d.UIControl is Control))
            this.Declarations.Remove(d);
      }
    }

    #endregion

    #region Private methods 

    /// <summary>
    /// Only direct children are checked; controls nested inside panels are not. A Label never
    /// counts, even if the map has a binder for it.
    /// </summary>
    private static bool HasBindableControls(Control pContainer) {
      foreach (Control cntrl in pContainer.Controls) {
        if (!((cntrl is Label) || (ControlBinderMap.Instance.GetBinder(cntrl.GetType()) == null))) return true;
      }
      return false;
    }

    /// <summary>
    /// Unlike the close path, this handler calls ResetGrid on the existing-bindings grid before
    /// resuming binding. Because that runs in finally, it happens even when Autopopulate fails.
    /// </summary>
    private void AutopopulateButtonClickHandler(object pSender, EventArgs pArgs) {
      // autopopulate existing and autopop tables with values in Declarations 
      try {
        // this prevents the every grid change creating a Undo/Redo row event.
        this.mAutopopControl.SuspendBinding(true); 
        this.mExistingBindingsControl.SuspendBinding(true);

        this.mAutopopControl.Autopopulate();
      } finally {
        // DevNote: mExistingBindingsControl grid has changed in autopopulate function.
        this.mExistingBindingsControl.ResetGrid();
        this.mAutopopControl.SuspendBinding(false);
        this.mExistingBindingsControl.SuspendBinding(false);
      }
    }

    private void NamingConventionsButtonClickHandler(object pSender, EventArgs pArgs) {
      this.mAutopopControl.ChangeNamingConventions();
    }
    /// <summary>
    /// Initialize must run before the two property sets, because the SelectedControlSuites setter
    /// walks the list box that Initialize fills. Cancel leaves BindingDesignFns unchanged.
    /// </summary>
    protected void PreferencesButtonClickHandler(object pSender, EventArgs pArgs) {
      ControlSuiteForm form = new ControlSuiteForm();
      form.ControlSuiteControl.Initialize();
      form.ControlSuiteControl.PreferredControlSuite = BindingDesignFns.PreferredControlSuite;
      form.ControlSuiteControl.SelectedControlSuites = BindingDesignFns.SelectedControlSuites;
      if (form.ShowDialog(this) == DialogResult.OK) {
        BindingDesignFns.SelectedControlSuites = form.ControlSuiteControl.SelectedControlSuites;
        BindingDesignFns.PreferredControlSuite = form.ControlSuiteControl.PreferredControlSuite;
        // Called only after both settings have been written back, so the autopop grid sees the new
        // suites.
        this.mAutopopControl.ControlSuiteChange();
      }
    }


    #endregion Private Methods 


    #region Designer generated code
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The tab control is placed inside the base form's mRightGridPanel. The Autopopulation page is
    /// index 0 and Existing Bindings is index 1, which InitialTabIndex relies on.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ControlBindingManagerConfigurationForm));
      this.mTabControl = new System.Windows.Forms.TabControl();
      this.mAutopopTabPage = new System.Windows.Forms.TabPage();
      this.mAutopopControl = new FensaFen.UI.WinForms.Design.AutopopControl();
      this.mExistingBindingsTabPage = new System.Windows.Forms.TabPage();
      this.mExistingBindingsControl = new FensaFen.UI.WinForms.Design.ExistingBindingsControl();
      this.mPreferencesButton = new System.Windows.Forms.Button();
      this.mNamingConventionsButton = new System.Windows.Forms.Button();
      this.mSplitContainer.Panel1.SuspendLayout();
      this.mSplitContainer.Panel2.SuspendLayout();
      this.mSplitContainer.SuspendLayout();
      this.mRightGridPanel.SuspendLayout();
      this.mTabControl.SuspendLayout();
      this.mAutopopTabPage.SuspendLayout();
      this.mExistingBindingsTabPage.SuspendLayout();
      this.SuspendLayout();
      // 
      // mTreeView
      //
      this.mTreeView.LineColor = System.Drawing.Color.Black;
      // 
      // mRightGridPanel
      // 
      this.mRightGridPanel.Controls.Add(this.mTabControl);
      // 
      // mTabControl
      // 
      this.mTabControl.Controls.Add(this.mAutopopTabPage);
      this.mTabControl.Controls.Add(this.mExistingBindingsTabPage);
      this.mTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mTabControl.Location = new System.Drawing.Point(0, 0);
      this.mTabControl.Name = "mTabControl";
      this.mTabControl.SelectedIndex = 0;
      this.mTabControl.Size = new System.Drawing.Size(483, 356);
      this.mTabControl.TabIndex = 0;
      // 
      // mAutopopTabPage
      // 
      this.mAutopopTabPage.Controls.Add(this.mAutopopControl);
      this.mAutopopTabPage.Location = new System.Drawing.Point(4, 22);
      this.mAutopopTabPage.Name = "mAutopopTabPage";
      this.mAutopopTabPage.Padding = new System.Windows.Forms.Padding(3);
      this.mAutopopTabPage.Size = new System.Drawing.Size(475, 330);
      this.mAutopopTabPage.TabIndex = 0;
      this.mAutopopTabPage.Text = "Autopopulation";
      // 
      // mAutopopControl
      // 
      this.mAutopopControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mAutopopControl.Location = new System.Drawing.Point(3, 3);
      this.mAutopopControl.Name = "mAutopopControl";
      this.mAutopopControl.Size = new System.Drawing.Size(469, 324);
      this.mAutopopControl.TabIndex = 0;
      // 
      // mExistingBindingsTabPage
      // 
      this.mExistingBindingsTabPage.Controls.Add(this.mExistingBindingsControl);
      this.mExistingBindingsTabPage.Location = new System.Drawing.Point(4, 22);
      this.mExistingBindingsTabPage.Name = "mExistingBindingsTabPage";
      this.mExistingBindingsTabPage.Padding = new System.Windows.Forms.Padding(3);
      this.mExistingBindingsTabPage.Size = new System.Drawing.Size(475, 330);
      this.mExistingBindingsTabPage.TabIndex = 1;
      this.mExistingBindingsTabPage.Text = "Existing Bindings";
      // 
      // mExistingBindingsControl
      // 
      this.mExistingBindingsControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mExistingBindingsControl.Location = new System.Drawing.Point(3, 3);
      this.mExistingBindingsControl.Name = "mExistingBindingsControl";
      this.mExistingBindingsControl.Size = new System.Drawing.Size(469, 324);
      this.mExistingBindingsControl.TabIndex = 0;
      // 
      // mPreferencesButton
      // 
      this.mPreferencesButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
      this.mPreferencesButton.Location = new System.Drawing.Point(307, 432);
      this.mPreferencesButton.Name = "mPreferencesButton";
      this.mPreferencesButton.Size = new System.Drawing.Size(75, 23);
      this.mPreferencesButton.TabIndex = 22;
      this.mPreferencesButton.Text = "Preferences";
      // 
      // mNamingConventionsButton
      // 
      this.mNamingConventionsButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
      this.mNamingConventionsButton.Location = new System.Drawing.Point(177, 432);
      this.mNamingConventionsButton.Name = "mNamingConventionsButton";
      this.mNamingConventionsButton.Size = new System.Drawing.Size(121, 23);
      this.mNamingConventionsButton.TabIndex = 23;
      this.mNamingConventionsButton.Text = "Naming Conventions";
      // 
      // ControlBindingManagerConfigurationForm
      // 
      this.ClientSize = new System.Drawing.Size(664, 464);
      this.Controls.Add(this.mPreferencesButton);
      this.Controls.Add(this.mNamingConventionsButton);
      this.Name = "ControlBindingManagerConfigurationForm";
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Controls.SetChildIndex(this.mNamingConventionsButton, 0);
      this.Controls.SetChildIndex(this.mPreferencesButton, 0);
      this.Controls.SetChildIndex(this.mSplitContainer, 0);
      this.mSplitContainer.Panel1.ResumeLayout(false);
      this.mSplitContainer.Panel2.ResumeLayout(false);
      this.mSplitContainer.ResumeLayout(false);
      this.mRightGridPanel.ResumeLayout(false);
      this.mTabControl.ResumeLayout(false);
      this.mAutopopTabPage.ResumeLayout(false);
      this.mExistingBindingsTabPage.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion Designer Generated Code
  }
}

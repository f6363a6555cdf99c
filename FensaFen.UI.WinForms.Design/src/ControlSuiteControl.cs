/*
 * Lets the user pick which control suites are included and which one is preferred. Initialize
 * fills the checked list from ControlSuite.AllSuites, locks the first entry as checked, and binds
 * the combo box to PreferredControlSuite through a ControlBindingManager whose list holds only
 * usable suites. The check handler keeps the first entry checked, refuses unusable suites, and
 * falls back to ControlSuite.Dotnet when the preferred suite is unchecked. Choosing a preferred
 * suite checks it automatically. Initialize must be called before the properties are set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using FensaFen.UI.WinForms.Design;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.Design {
  [ToolboxItem(false)]
  public class ControlSuiteControl : UserControl {
    #region Declarations

    private System.Windows.Forms.Label mPreferredSuiteLabel;
    private System.ComponentModel.Container components = null;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.CheckedListBox mIncludeCheckedListBox;
    /// <summary>
    /// Backing field for PreferredControlSuite; the combo box reads and writes it through mCbm.
    /// </summary>
    private ControlSuite mPreferredControlSuite;
    private System.Windows.Forms.ComboBox mPreferredSuiteComboBox;
    private ControlBindingManager mCbm;

    #endregion Declarations

    #region Constructor

    public ControlSuiteControl() {
      this.InitializeComponent();
    }

    #endregion

    //----------------------------------------------------------------------
    #region Public Methods

    public void Initialize(){
      mIncludeCheckedListBox.Items.AddRange(ControlSuite.AllSuites);
      // Assumes AllSuites is not empty. This check runs before ItemCheckedHandler is attached, so
      // it does not go through that handler.
      mIncludeCheckedListBox.SetItemCheckState(0, CheckState.Checked);

      mCbm = new ControlBindingManager(this);
      // The combo box list is read-only and holds only usable suites, shown by DisplayName.
      ListConverter cvtr = new ListConverter(typeof(ControlSuite), Editability.ReadOnly);
      cvtr.DisplayMember = "DisplayName";
      foreach(ControlSuite suite in ControlSuite.AllSuites){
        if (suite.IsUsable) cvtr.List.Add(suite);
      }
      mCbm.Descriptors.Add(mPreferredSuiteComboBox, "PreferredControlSuite", cvtr);

      mIncludeCheckedListBox.ItemCheck += new ItemCheckEventHandler(ItemCheckedHandler);
      mPreferredSuiteComboBox.SelectedIndexChanged += new EventHandler(PreferredSuiteSelectIndexHandler);

    }

    #endregion

    //----------------------------------------------------------------------
    #region Public Properties

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ControlSuite PreferredControlSuite {
      get { return mPreferredControlSuite; }
      set {
        // An equal value returns early; otherwise the new suite is also checked in the list.
        if (mPreferredControlSuite == value) return;
        mPreferredControlSuite = value;
        this.InsureSuiteIncluded(value);
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<ControlSuite> SelectedControlSuites {
      // Returns suites in list order, built fresh on each get.
      get {
        List<ControlSuite> suites = new List<ControlSuite>();
        foreach(ControlSuite suite in mIncludeCheckedListBox.CheckedItems){
          suites.Add(suite);
        }
        return suites;
      }
      // The setter only checks items and never unchecks them; suites not in the list are ignored.
      // Each check raises ItemCheck, so an unusable suite is refused with a warning. A null value
      // throws.
      set {
        for(int indx=0; indx<mIncludeCheckedListBox.Items.Count; indx++){
          ControlSuite cs = (ControlSuite)mIncludeCheckedListBox.Items[indx];
          if(value.Contains(cs)){
            mIncludeCheckedListBox.SetItemCheckState(indx, CheckState.Checked);
          }
        }
        // Example: value holds only suite A while the preferred suite is B. B stays unchecked, so
        // the preferred suite falls back to Dotnet.
        if(mIncludeCheckedListBox.CheckedItems.IndexOf(this.PreferredControlSuite) < 0){
          this.PreferredControlSuite = ControlSuite.Dotnet;
        }
      }
    }

    #endregion

    //----------------------------------------------------------------------
    #region Event Handlers

    private void InsureSuiteIncluded(ControlSuite pSuite) {
      // A suite not found in the list, including null, gives -1 and nothing changes.
      int index = mIncludeCheckedListBox.Items.IndexOf(pSuite);
      if (index >= 0 && !mIncludeCheckedListBox.GetItemChecked(index)) {
        mIncludeCheckedListBox.SetItemCheckState(index, CheckState.Checked);
      }
    }

    private void ItemCheckedHandler(object pSender, ItemCheckEventArgs pEventArgs) {
      ControlSuite newSuite = (ControlSuite)mIncludeCheckedListBox.Items[pEventArgs.Index];
      // Forces the first entry back to checked whatever the user did, so it can never be cleared.
      if (pEventArgs.Index == 0) pEventArgs.NewValue = CheckState.Checked;
      if (pEventArgs.NewValue == CheckState.Unchecked) {
        if (this.mPreferredControlSuite == newSuite) {
          // Writes the field directly, skipping the setter, and then refreshes the currency
          // manager so the bound combo box picks up the fallback.
          this.mPreferredControlSuite = ControlSuite.Dotnet;
          this.mCbm.CurrencyManager.Refresh();
        }
      } else {
        if (!newSuite.IsUsable) {
          // An unusable suite is kept unchecked and the user is told why.
          pEventArgs.NewValue = CheckState.Unchecked;

          string msg = "The '{0}' suite cannot be loaded.\n";
          msg += "Please check that this control suite has actually been installed on this machine.";
          msg = string.Format(msg, newSuite.DisplayName);
          MessageBox.Show(this, msg, "Unable to load suite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
      }
    }

    private void PreferredSuiteSelectIndexHandler(object sender, EventArgs e) {
      // When nothing is selected, SelectedItem is null, IndexOf returns -1, and nothing is
      // checked.
      this.InsureSuiteIncluded((ControlSuite)this.mPreferredSuiteComboBox.SelectedItem);
    }

    #endregion

    //----------------------------------------------------------------------

    #region Overwritting methods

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
    #endregion

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.mPreferredSuiteLabel = new System.Windows.Forms.Label();
      this.mIncludeCheckedListBox = new System.Windows.Forms.CheckedListBox();
      this.label1 = new System.Windows.Forms.Label();
      this.mPreferredSuiteComboBox = new System.Windows.Forms.ComboBox();
      this.SuspendLayout();
      // 
      // mPreferredSuiteLabel
      // 
      this.mPreferredSuiteLabel.Location = new System.Drawing.Point(8, 152);
      this.mPreferredSuiteLabel.Name = "mPreferredSuiteLabel";
      this.mPreferredSuiteLabel.Size = new System.Drawing.Size(120, 18);
      this.mPreferredSuiteLabel.TabIndex = 3;
      this.mPreferredSuiteLabel.Text = "Preferred Control Suite";
      // 
      // mIncludeCheckedListBox
      // 
      this.mIncludeCheckedListBox.FormattingEnabled = true;
      this.mIncludeCheckedListBox.Location = new System.Drawing.Point(8, 40);
      this.mIncludeCheckedListBox.Name = "mIncludeCheckedListBox";
      this.mIncludeCheckedListBox.Size = new System.Drawing.Size(344, 89);
      this.mIncludeCheckedListBox.TabIndex = 7;
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(8, 16);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(136, 24);
      this.label1.TabIndex = 8;
      this.label1.Text = "Included Control Suites";
      // 
      // mPreferredSuiteComboBox
      // 
      this.mPreferredSuiteComboBox.FormattingEnabled = true;
      this.mPreferredSuiteComboBox.Location = new System.Drawing.Point(125, 149);
      this.mPreferredSuiteComboBox.Name = "mPreferredSuiteComboBox";
      this.mPreferredSuiteComboBox.Size = new System.Drawing.Size(227, 21);
      this.mPreferredSuiteComboBox.TabIndex = 9;
      // 
      // ControlSuiteControl
      // 
      this.Controls.Add(this.mPreferredSuiteComboBox);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.mIncludeCheckedListBox);
      this.Controls.Add(this.mPreferredSuiteLabel);
      this.Name = "ControlSuiteControl";
      this.Size = new System.Drawing.Size(368, 192);
      this.ResumeLayout(false);

    }
    #endregion

  }
}

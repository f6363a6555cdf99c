/*
 * Shows a modal dialog with three radio buttons that choose whether table schemas, relation
 * schemas, or neither are validated and updated, and writes the choice back to the OrmRoot passed
 * in. InitializeAndShow is the only way to create it, because the constructor is private. It loads
 * stored options on first use, preselects the matching button, and saves only when the user picks
 * a different button. Its return value tells the caller whether the options were changed or set up
 * for the first time.
 */
namespace FensaFen.DevTools.Orm {
  using System;
  using System.Windows.Forms;

  public class DbOptionsDialog : Form
  {
    #region ctor and initialization

    /// <summary>
    /// Private so that callers must go through InitializeAndShow, which sets the radio state before
    /// showing the form.
    /// </summary>
    private DbOptionsDialog() {
      InitializeComponent();
    }

    /// <summary>
    /// Ctor static method that takes care of first time initialization. 
    /// </summary>
    /// <param name="pParentWindow">Parent Window</param>
    /// <param name="pRoot">DevTools Root Object</param>
    /// <returns>true if the options were changed or initialized for the first time, false otherwise</returns>
    public static bool InitializeAndShow(IWin32Window pParentWindow, OrmRoot pRoot) {
      DbOptionsDialog inst = new DbOptionsDialog();
      RadioButton onCheckedRadioButton;
      // True when the options have not yet been loaded, despite its name; it triggers the fetch
      // below and also forces a true result.
      bool wasSchemaOptionsInitialized = !pRoot.SchemaOptionsInitialized;
      if (wasSchemaOptionsInitialized) {
        OrmHelper.Instance.FetchUISchemaOptions(pRoot);
      }

      // The two flags map onto three buttons. A relation-only setting (table false, relation true)
      // falls to the last branch, shows as do-not-update, and is written back as both false.
      if (pRoot.ShouldUpdateTableSchemas & pRoot.ShouldUpdateRelationSchemas) {
        onCheckedRadioButton = inst.mUpdateBothlRadioButton;
      } else if (pRoot.ShouldUpdateTableSchemas) {
        onCheckedRadioButton = inst.mUpdateTableOnlyRadioButton;
      } else {
        onCheckedRadioButton = inst.mDoNotUpdateRadioButton;
      }
      onCheckedRadioButton.Checked = true;

      inst.ShowDialog(pParentWindow);

      // Note that radio button controls are 'mutually exclusive' so only one of these will ever be true.
      if (inst.mUpdateBothlRadioButton.Checked) {
        pRoot.ShouldUpdateTableSchemas = true;
        pRoot.ShouldUpdateRelationSchemas = true;
      } else if (inst.mUpdateTableOnlyRadioButton.Checked) {
        pRoot.ShouldUpdateTableSchemas = true;
        pRoot.ShouldUpdateRelationSchemas = false;
      } else {
        pRoot.ShouldUpdateTableSchemas = false;
        pRoot.ShouldUpdateRelationSchemas = false;
      }

      // True only when the button checked before showing is no longer checked, meaning the user
      // changed the choice. For example, both flags false preselects do-not-update; choosing
      // table-only then sets table true and relation false, and this is true, so the options are
      // saved.
      bool isDialogDisplayed = !onCheckedRadioButton.Checked;
      if (isDialogDisplayed) {
        OrmHelper.Instance.SaveUISchemaOptions(pRoot);
      }
      pRoot.SchemaOptionsInitialized = true;
      
      // Non-short-circuit OR; both operands are already computed booleans.
      return isDialogDisplayed | wasSchemaOptionsInitialized;
    }

    #endregion

    #region Dispose

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
    #endregion

    #region Windows Form Designer generated code
    
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DbOptionsDialog));
      this.mOkButton = new System.Windows.Forms.Button();
      this.mUpdateBothlRadioButton = new System.Windows.Forms.RadioButton();
      this.mDoNotUpdateRadioButton = new System.Windows.Forms.RadioButton();
      this.mUpdateTableOnlyRadioButton = new System.Windows.Forms.RadioButton();
      this.SuspendLayout();
      // 
      // mOkButton
      // 
      this.mOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(206, 108);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(70, 24);
      this.mOkButton.TabIndex = 1;
      this.mOkButton.Text = "&Ok";
      // 
      // mUpdateBothlRadioButton
      // 
      this.mUpdateBothlRadioButton.AutoSize = true;
      this.mUpdateBothlRadioButton.Location = new System.Drawing.Point(26, 24);
      this.mUpdateBothlRadioButton.Name = "mUpdateBothlRadioButton";
      this.mUpdateBothlRadioButton.Size = new System.Drawing.Size(412, 17);
      this.mUpdateBothlRadioButton.TabIndex = 8;
      this.mUpdateBothlRadioButton.Text = "Validate and update mappings from both data source object and relation schemas.";
      // 
      // mDoNotUpdateRadioButton
      // 
      this.mDoNotUpdateRadioButton.AutoSize = true;
      this.mDoNotUpdateRadioButton.Location = new System.Drawing.Point(26, 74);
      this.mDoNotUpdateRadioButton.Name = "mDoNotUpdateRadioButton";
      this.mDoNotUpdateRadioButton.Size = new System.Drawing.Size(220, 17);
      this.mDoNotUpdateRadioButton.TabIndex = 9;
      this.mDoNotUpdateRadioButton.Text = "Do not validate mappings - Allow all edits.";
      // 
      // mUpdateTableOnlyRadioButton
      // 
      this.mUpdateTableOnlyRadioButton.AutoSize = true;
      this.mUpdateTableOnlyRadioButton.Location = new System.Drawing.Point(26, 49);
      this.mUpdateTableOnlyRadioButton.Name = "mUpdateTableOnlyRadioButton";
      this.mUpdateTableOnlyRadioButton.Size = new System.Drawing.Size(352, 17);
      this.mUpdateTableOnlyRadioButton.TabIndex = 10;
      this.mUpdateTableOnlyRadioButton.Text = "Validate and update mappings from data source object schemas only.";
      // 
      // DbOptionsDialog
      // 
      this.AcceptButton = this.mOkButton;
      this.AutoSize = true;
      this.ClientSize = new System.Drawing.Size(475, 154);
      this.ControlBox = false;
      this.Controls.Add(this.mUpdateTableOnlyRadioButton);
      this.Controls.Add(this.mDoNotUpdateRadioButton);
      this.Controls.Add(this.mUpdateBothlRadioButton);
      this.Controls.Add(this.mOkButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "DbOptionsDialog";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Schema Update Options";
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
    #region Fields
    
    /// <summary>
    /// Container for designer components; disposed in Dispose when not null.
    /// </summary>
    private System.ComponentModel.Container components;
    private System.Windows.Forms.Button mOkButton;
    private System.Windows.Forms.RadioButton mDoNotUpdateRadioButton;
    private System.Windows.Forms.RadioButton mUpdateTableOnlyRadioButton;
    private System.Windows.Forms.RadioButton mUpdateBothlRadioButton;
    #endregion

  }
}

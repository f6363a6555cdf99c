/*
 * Modal dialog shown when a binding manager's configured descriptor type differs from the type of
 * the objects in its datasource, so the user can choose what happens next. The caller passes the
 * manager and both types to the three-argument constructor, and OnLoad builds the message from
 * them. After the dialog closes, the caller reads its DialogResult and the Detach flag. Detach and
 * Clear both close with OK and differ only in Detach. Exit closes with Cancel and leaves Detach at
 * whatever value it already had.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Summary description for BoundTypeMismatchForm.
  /// </summary>
  public class BoundTypeMismatchForm : System.Windows.Forms.Form {
    private System.Windows.Forms.Label mMismatchLabel;
    private System.Windows.Forms.Button mDetachButton;
    private System.Windows.Forms.Button mClearButton;
    private System.Windows.Forms.Button mExitButton;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    private BindingManager mBindingManager;
    private Type mDescriptorType;
    private Type mDataSourceType;
    /// <summary>
    /// Defaults to true, and only the Clear button sets it to false; it is meaningful only when the
    /// dialog returned OK.
    /// </summary>
    private bool mDetach = true;

    public BoundTypeMismatchForm() {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }
    /// <summary>
    /// The parameterless constructor runs first, so the controls exist before the fields are
    /// stored. Either type may be null. The manager must be non-null and sited, because OnLoad
    /// reads mBindingManager.Site.Name.
    /// </summary>
    public BoundTypeMismatchForm(BindingManager pBindingManager,
                                 Type pDescriptorType,
                                 Type pDataSourceType) : this() {
      mBindingManager = pBindingManager;
      mDescriptorType = pDescriptorType;
      mDataSourceType = pDataSourceType;
    }
    public bool Detach {
      get {
        return mDetach;
      }
    }

    protected override void OnLoad(EventArgs pArgs) {
      base.OnLoad (pArgs);

      // A null type is shown as the text "null", so the message can still be built without reading
      // Name on a null Type.
      string descriptorTypeName = mDescriptorType == null ? "null" : mDescriptorType.Name;
      string dataSourceTypeName = mDataSourceType == null ? "null" : mDataSourceType.Name;

      // Placeholder {0}, the manager's site name, appears three times in the text, while {1} and
      // {2} are the descriptor and datasource type names.
      mMismatchLabel.Text = String.Format("The {0} was configured with bindings for type {1}, but the datasource contains objects of type {2}.  This can occur when two binding managers share the same datasource and one of them changes its bound type.\n\n" +
                                          "Would you like to detach the datasource from {0}, clear the bindings on {0}, or exit the designer?",
                                          mBindingManager.Site.Name,
                                          descriptorTypeName,
                                          dataSourceTypeName);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if(components != null) {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.mMismatchLabel = new System.Windows.Forms.Label();
      this.mDetachButton = new System.Windows.Forms.Button();
      this.mClearButton = new System.Windows.Forms.Button();
      this.mExitButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // mMismatchLabel
      // 
      this.mMismatchLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mMismatchLabel.Location = new System.Drawing.Point(8, 8);
      this.mMismatchLabel.Name = "mMismatchLabel";
      this.mMismatchLabel.Size = new System.Drawing.Size(424, 88);
      this.mMismatchLabel.TabIndex = 0;
      // 
      // mDetachButton
      // 
      this.mDetachButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.mDetachButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mDetachButton.Location = new System.Drawing.Point(8, 104);
      this.mDetachButton.Name = "mDetachButton";
      this.mDetachButton.Size = new System.Drawing.Size(136, 23);
      this.mDetachButton.TabIndex = 1;
      this.mDetachButton.Text = "Detach Datasource";
      this.mDetachButton.Click += new System.EventHandler(this.mDetachButton_Click);
      // 
      // mClearButton
      // 
      this.mClearButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.mClearButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mClearButton.Location = new System.Drawing.Point(152, 104);
      this.mClearButton.Name = "mClearButton";
      this.mClearButton.Size = new System.Drawing.Size(136, 23);
      this.mClearButton.TabIndex = 2;
      this.mClearButton.Text = "Clear Bindings";
      this.mClearButton.Click += new System.EventHandler(this.mClearButton_Click);
      // 
      // mExitButton
      // 
      this.mExitButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.mExitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mExitButton.Location = new System.Drawing.Point(296, 104);
      this.mExitButton.Name = "mExitButton";
      this.mExitButton.Size = new System.Drawing.Size(136, 23);
      this.mExitButton.TabIndex = 3;
      this.mExitButton.Text = "Exit Designer";
      // 
      // BoundTypeMismatchForm
      // 
      this.ClientSize = new System.Drawing.Size(442, 136);
      this.ControlBox = false;
      this.Controls.Add(this.mExitButton);
      this.Controls.Add(this.mClearButton);
      this.Controls.Add(this.mDetachButton);
      this.Controls.Add(this.mMismatchLabel);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "BoundTypeMismatchForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Bound Type Mismatch";
      this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// The flag is recorded in the click handler, before the OK result ends ShowDialog, so the
    /// caller sees it once the dialog returns.
    /// </summary>
    private void mDetachButton_Click(object sender, EventArgs e) {
      mDetach = true;
    }

    private void mClearButton_Click(object sender, EventArgs e) {
      mDetach = false;
    }
  }
}

/*
 * Edits OrmRoot verification settings through data-bound group boxes and a checkbox. The
 * constructor builds the controls and hooks the change handler, and Initialize must then be called
 * with the root, which applies the authorization check, tags the radio buttons and binds them.
 * When the caller is not authorized for the verification engine, GenerateVerifierAttributes is
 * forced to false and its group box is disabled. Turning code generation off disables the
 * dependent group boxes.
 */
namespace FensaFen.DevTools.Orm  {
  using System;
  using System.Windows.Forms;

  using FensaFen.UI;
  using FensaFen.UI.WinForms;
  using FensaFen.Util;

  public class VerificationOptionsDialog : Form {

    #region ctor and initialization

    public VerificationOptionsDialog() {
      InitializeComponent();
      InitializeEvents();
    }

    /// <summary>
    /// Both buttons get the same handler, but it acts only when the sender is the Off button.
    /// </summary>
    public void InitializeEvents() {
      mCodeGenerationOffRadioButton.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
      mCodeGenerationOnRadioButton.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
    }

    /// <summary>
    /// Clears GenerateVerifierAttributes before the bindings are created, so an unauthorized user
    /// sees it as false. A null root skips the clearing but is still bound.
    /// </summary>
    public void Initialize(OrmRoot pRoot) {
      mRoot = pRoot;
      if (mRoot != null && !IsAuthorizedForVerification) {
        mRoot.GenerateVerifierAttributes = false; 
      }

      InitializeControls();
      InitializeBindings();
    }

    /// <summary>
    /// The Tag values pair each radio button with a bool or a SetterGenerationOption value, within
    /// the same group boxes that InitializeBindings registers.
    /// </summary>
    private void InitializeControls() {
      mCodeGenerationOffRadioButton.Tag = false;
      mCodeGenerationOnRadioButton.Tag = true;

      mGenerateBeforeSetRadioButton.Tag = SetterGenerationOption.BeforeSetValue;
      mGenerateAfterSetRadioButton.Tag = SetterGenerationOption.AfterSetValue;
      mGenerateBothRadioButton.Tag = SetterGenerationOption.Both;
      mGenerateNeitherRadioButton.Tag = SetterGenerationOption.Neither;

      if (!IsAuthorizedForVerification) {
        mVerifierAttributesGroupBox.Enabled = false;
      }
    }

    /// <summary>
    /// Descriptors name OrmRoot properties by string, so renaming a property there breaks the
    /// binding without a compile error. DataSource is assigned after all descriptors are added.
    /// </summary>
    private void InitializeBindings() {
      ControlBindingManager bm = new ControlBindingManager(typeof(OrmRoot));

      bm.Descriptors.AddGroup(mCodeGenerationGroupBox, new ViewDescriptor(typeof(OrmRoot), "EnableDefaultVerification"));
      bm.Descriptors.Add(mGeneratePredefinedAttributesCheckBox, "GenerateVerifierAttributes");
      bm.Descriptors.AddGroup(mSetterGenerationOptionGroupBox, new ViewDescriptor(typeof(OrmRoot),"SetterGenerationOption"));
      bm.BindingSource.DataSource = mRoot;
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Checking one radio button unchecks the other, so the handler fires for both; reacting to the
    /// Off button alone covers every change. The verifier group stays disabled when unauthorized.
    /// </summary>
    private void RadioButton_CheckedChanged(object sender, EventArgs e) {
      RadioButton rb = sender as RadioButton;
      if (rb != null) {
        if (rb.Equals(mCodeGenerationOffRadioButton)) {
          if (IsAuthorizedForVerification) {
            mVerifierAttributesGroupBox.Enabled = !(mCodeGenerationOffRadioButton.Checked);
          }
          mSetterGenerationOptionGroupBox.Enabled = !(mCodeGenerationOffRadioButton.Checked);
        }
      }
    }

    #endregion

    #region private properties 

    /// <summary>
    /// Queries AuthHelper on every access rather than caching the result.
    /// </summary>
    private static bool IsAuthorizedForVerification {
      get {
        return AuthHelper.IsAuthorizedFor(AuthorizationRight.VerificationEngine);
      }
    }

    #endregion

    #region Dispose

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
        // Drops the reference to the bound root when the form is disposed.
        mRoot = null;
      }
      base.Dispose(disposing);
    }
    #endregion

    #region Windows Form Designer generated code
    
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VerificationOptionsDialog));
      this.mCodeGenerationGroupBox = new System.Windows.Forms.GroupBox();
      this.mCodeGenerationOffRadioButton = new System.Windows.Forms.RadioButton();
      this.mCodeGenerationOnRadioButton = new System.Windows.Forms.RadioButton();
      this.mSetterGenerationOptionGroupBox = new System.Windows.Forms.GroupBox();
      this.mGenerateBeforeSetRadioButton = new System.Windows.Forms.RadioButton();
      this.mGenerateNeitherRadioButton = new System.Windows.Forms.RadioButton();
      this.mGenerateAfterSetRadioButton = new System.Windows.Forms.RadioButton();
      this.mGenerateBothRadioButton = new System.Windows.Forms.RadioButton();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.mOkButton = new System.Windows.Forms.Button();
      this.mVerifierAttributesGroupBox = new System.Windows.Forms.GroupBox();
      this.mGeneratePredefinedAttributesCheckBox = new System.Windows.Forms.CheckBox();
      this.mCodeGenerationGroupBox.SuspendLayout();
      this.mSetterGenerationOptionGroupBox.SuspendLayout();
      this.mVerifierAttributesGroupBox.SuspendLayout();
      this.SuspendLayout();
      // 
      // mCodeGenerationGroupBox
      // 
      this.mCodeGenerationGroupBox.Controls.Add(this.mCodeGenerationOffRadioButton);
      this.mCodeGenerationGroupBox.Controls.Add(this.mCodeGenerationOnRadioButton);
      this.mCodeGenerationGroupBox.Location = new System.Drawing.Point(29, 7);
      this.mCodeGenerationGroupBox.Name = "mCodeGenerationGroupBox";
      this.mCodeGenerationGroupBox.Size = new System.Drawing.Size(257, 62);
      this.mCodeGenerationGroupBox.TabIndex = 2;
      this.mCodeGenerationGroupBox.TabStop = false;
      this.mCodeGenerationGroupBox.Text = "Code Generation";
      // 
      // mCodeGenerationOffRadioButton
      // 
      this.mCodeGenerationOffRadioButton.AutoSize = true;
      this.mCodeGenerationOffRadioButton.Location = new System.Drawing.Point(27, 19);
      this.mCodeGenerationOffRadioButton.Name = "mCodeGenerationOffRadioButton";
      this.mCodeGenerationOffRadioButton.Size = new System.Drawing.Size(39, 17);
      this.mCodeGenerationOffRadioButton.TabIndex = 0;
      this.mCodeGenerationOffRadioButton.Text = "Off";
      // 
      // mCodeGenerationOnRadioButton
      // 
      this.mCodeGenerationOnRadioButton.AutoSize = true;
      this.mCodeGenerationOnRadioButton.Location = new System.Drawing.Point(27, 42);
      this.mCodeGenerationOnRadioButton.Name = "mCodeGenerationOnRadioButton";
      this.mCodeGenerationOnRadioButton.Size = new System.Drawing.Size(39, 17);
      this.mCodeGenerationOnRadioButton.TabIndex = 1;
      this.mCodeGenerationOnRadioButton.Text = "On";
      // 
      // mSetterGenerationOptionGroupBox
      // 
      this.mSetterGenerationOptionGroupBox.Controls.Add(this.mGenerateBeforeSetRadioButton);
      this.mSetterGenerationOptionGroupBox.Controls.Add(this.mGenerateNeitherRadioButton);
      this.mSetterGenerationOptionGroupBox.Controls.Add(this.mGenerateAfterSetRadioButton);
      this.mSetterGenerationOptionGroupBox.Controls.Add(this.mGenerateBothRadioButton);
      this.mSetterGenerationOptionGroupBox.Location = new System.Drawing.Point(29, 128);
      this.mSetterGenerationOptionGroupBox.Name = "mSetterGenerationOptionGroupBox";
      this.mSetterGenerationOptionGroupBox.Size = new System.Drawing.Size(257, 112);
      this.mSetterGenerationOptionGroupBox.TabIndex = 4;
      this.mSetterGenerationOptionGroupBox.TabStop = false;
      this.mSetterGenerationOptionGroupBox.Text = "Property Setter Options";
      // 
      // mGenerateBeforeSetRadioButton
      // 
      this.mGenerateBeforeSetRadioButton.AutoSize = true;
      this.mGenerateBeforeSetRadioButton.Location = new System.Drawing.Point(27, 18);
      this.mGenerateBeforeSetRadioButton.Name = "mGenerateBeforeSetRadioButton";
      this.mGenerateBeforeSetRadioButton.Size = new System.Drawing.Size(184, 17);
      this.mGenerateBeforeSetRadioButton.TabIndex = 1;
      this.mGenerateBeforeSetRadioButton.Text = "Generate BeforeSetValue method";
      // 
      // mGenerateNeitherRadioButton
      // 
      this.mGenerateNeitherRadioButton.AutoSize = true;
      this.mGenerateNeitherRadioButton.Location = new System.Drawing.Point(27, 87);
      this.mGenerateNeitherRadioButton.Name = "mGenerateNeitherRadioButton";
      this.mGenerateNeitherRadioButton.Size = new System.Drawing.Size(211, 17);
      this.mGenerateNeitherRadioButton.TabIndex = 0;
      this.mGenerateNeitherRadioButton.Text = "Neither (specify on a per-property basis)";
      // 
      // mGenerateAfterSetRadioButton
      // 
      this.mGenerateAfterSetRadioButton.AutoSize = true;
      this.mGenerateAfterSetRadioButton.Location = new System.Drawing.Point(27, 41);
      this.mGenerateAfterSetRadioButton.Name = "mGenerateAfterSetRadioButton";
      this.mGenerateAfterSetRadioButton.Size = new System.Drawing.Size(175, 17);
      this.mGenerateAfterSetRadioButton.TabIndex = 2;
      this.mGenerateAfterSetRadioButton.Text = "Generate AfterSetValue method";
      // 
      // mGenerateBothRadioButton
      // 
      this.mGenerateBothRadioButton.AutoSize = true;
      this.mGenerateBothRadioButton.Location = new System.Drawing.Point(27, 64);
      this.mGenerateBothRadioButton.Name = "mGenerateBothRadioButton";
      this.mGenerateBothRadioButton.Size = new System.Drawing.Size(47, 17);
      this.mGenerateBothRadioButton.TabIndex = 3;
      this.mGenerateBothRadioButton.Text = "Both";
      // 
      // mCancelButton
      // 
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(161, 250);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(70, 24);
      this.mCancelButton.TabIndex = 6;
      this.mCancelButton.Text = "&Cancel";
      // 
      // mOkButton
      // 
      this.mOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(84, 250);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(70, 24);
      this.mOkButton.TabIndex = 3;
      this.mOkButton.Text = "&Ok";
      // 
      // mVerifierAttributesGroupBox
      // 
      this.mVerifierAttributesGroupBox.Controls.Add(this.mGeneratePredefinedAttributesCheckBox);
      this.mVerifierAttributesGroupBox.Location = new System.Drawing.Point(29, 75);
      this.mVerifierAttributesGroupBox.Name = "mVerifierAttributesGroupBox";
      this.mVerifierAttributesGroupBox.Size = new System.Drawing.Size(257, 47);
      this.mVerifierAttributesGroupBox.TabIndex = 5;
      this.mVerifierAttributesGroupBox.TabStop = false;
      this.mVerifierAttributesGroupBox.Text = "Verifier Attributes";
      // 
      // mGeneratePredefinedAttributesCheckBox
      // 
      this.mGeneratePredefinedAttributesCheckBox.AutoSize = true;
      this.mGeneratePredefinedAttributesCheckBox.Location = new System.Drawing.Point(27, 20);
      this.mGeneratePredefinedAttributesCheckBox.Name = "mGeneratePredefinedAttributesCheckBox";
      this.mGeneratePredefinedAttributesCheckBox.Size = new System.Drawing.Size(162, 17);
      this.mGeneratePredefinedAttributesCheckBox.TabIndex = 0;
      this.mGeneratePredefinedAttributesCheckBox.Text = "Generate predefined verifiers";
      this.mGeneratePredefinedAttributesCheckBox.UseVisualStyleBackColor = true;
      // 
      // VerificationOptionsDialog
      // 
      this.AutoSize = true;
      this.ClientSize = new System.Drawing.Size(315, 286);
      this.ControlBox = false;
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mOkButton);
      this.Controls.Add(this.mVerifierAttributesGroupBox);
      this.Controls.Add(this.mSetterGenerationOptionGroupBox);
      this.Controls.Add(this.mCodeGenerationGroupBox);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "VerificationOptionsDialog";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Verification Options";
      this.mCodeGenerationGroupBox.ResumeLayout(false);
      this.mCodeGenerationGroupBox.PerformLayout();
      this.mSetterGenerationOptionGroupBox.ResumeLayout(false);
      this.mSetterGenerationOptionGroupBox.PerformLayout();
      this.mVerifierAttributesGroupBox.ResumeLayout(false);
      this.mVerifierAttributesGroupBox.PerformLayout();
      this.ResumeLayout(false);

    }

    #endregion
    #region Fields
    
    private System.ComponentModel.Container components;
    private System.Windows.Forms.GroupBox mCodeGenerationGroupBox;
    private System.Windows.Forms.RadioButton mCodeGenerationOffRadioButton;
    private System.Windows.Forms.RadioButton mCodeGenerationOnRadioButton;
    private System.Windows.Forms.GroupBox mSetterGenerationOptionGroupBox;
    private System.Windows.Forms.RadioButton mGenerateNeitherRadioButton;
    private System.Windows.Forms.RadioButton mGenerateBeforeSetRadioButton;
    private System.Windows.Forms.RadioButton mGenerateAfterSetRadioButton;
    private System.Windows.Forms.RadioButton mGenerateBothRadioButton;
    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.Button mOkButton;
    /// <summary>
    /// Root set by Initialize and used as the binding data source.
    /// </summary>
    private OrmRoot mRoot;
    private System.Windows.Forms.GroupBox mVerifierAttributesGroupBox;
    private System.Windows.Forms.CheckBox mGeneratePredefinedAttributesCheckBox;
    #endregion
  }
}

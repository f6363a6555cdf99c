/*
 * Shows a modal form that edits an OrmRoot's publishing option and published service name through
 * a ControlBindingManager. The constructor lays out the controls and attaches one shared
 * CheckedChanged handler to all three radio buttons. Initialize must then be called to supply the
 * root and set up the bindings. Choosing an option fills the name box with that option's default
 * name, and checking None disables the box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;
using FensaFen.Util;


namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// Modal dialog that edits the root's WebPublishing option and PublishedServiceName through data
  /// binding.
  /// </summary>
  public class WebPublishingOptionsDialog : Form {
    private Button mOkButton;
    private Container components = null;
    private OrmRoot mRoot;
    private TextBox mServiceNameTextBox;
    /// <summary>
    /// Initialize binds this panel, which holds all three radio buttons, to WebPublishing as one
    /// group.
    /// </summary>
    private Panel mOptionsPanel;
    private RadioButton mPublishWebServiceRadioButton;
    private RadioButton mPublishWcfServiceRadioButton;
    private RadioButton mNoPublishingRadioButton;
    private Label label1;

    public WebPublishingOptionsDialog() {
      InitializeComponent();
      InitializeEvents();
    }

    #region Public Methods
    /// <summary>
    /// The constructor already calls this, so calling it again would attach the handler a second
    /// time.
    /// </summary>
    public void InitializeEvents() {
      mNoPublishingRadioButton.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
      mPublishWcfServiceRadioButton.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
      mPublishWebServiceRadioButton.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
    }

    /// <summary>
    /// Call after construction and before showing; the radio handler reads mRoot and each button's
    /// Tag, so both are set before the data source is assigned.
    /// </summary>
    public void Initialize(OrmRoot pRoot) {
      mRoot = pRoot;

      // The handler unboxes Tag to PublishingOption, so a checked button without a Tag would
      // throw.
      mNoPublishingRadioButton.Tag = PublishingOption.None;
      mPublishWebServiceRadioButton.Tag = PublishingOption.WebService;
      mPublishWcfServiceRadioButton.Tag = PublishingOption.WcfService;

      // The descriptors are registered before the data source is assigned.
      var binder = new ControlBindingManager(typeof(OrmRoot));
      binder.Descriptors.AddGroup(mOptionsPanel, new ViewDescriptor(typeof(OrmRoot), "WebPublishing"));
      // OnPropertyChanged writes each text change to PublishedServiceName at once, so a default
      // name set by the radio handler also reaches the root.
      binder.Descriptors.Add(mServiceNameTextBox, "PublishedServiceName").DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

      binder.BindingSource.DataSource = mRoot;
      // The WCF option stays disabled unless IsNet30Installed returns true.
      mPublishWcfServiceRadioButton.Enabled = InternalFns.IsNet30Installed();
    }

    private void RadioButton_CheckedChanged(object sender, EventArgs e) {
      // Only the three radio buttons raise this handler, so the cast yields a button.
      var rb = sender as RadioButton;

      // CheckedChanged fires on both the button losing and the one gaining the check, so the None
      // button's own events keep the name box enabled state current.
      if (rb.Equals(mNoPublishingRadioButton)) 
        mServiceNameTextBox.Enabled = !mNoPublishingRadioButton.Checked;
      
      // Only the newly checked button proceeds; switching options overwrites any typed name with
      // that option's default.
      if (!rb.Checked) return;

      // For example, checking the WCF button passes WcfService, and the returned name replaces the
      // box's text.
      mServiceNameTextBox.Text = mRoot.GetDefaultServiceName((PublishingOption) rb.Tag);
    }


    #endregion


    #region Private Methods

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // Managed members are released only on an explicit Dispose, not from a finalizer.
      if( disposing )
      {
        if (components != null) 
        {
          components.Dispose();
        }
        // Drops the reference to the model so the disposed dialog does not keep it reachable.
        mRoot = null;
      }
      base.Dispose( disposing );
    }

    /// <summary>
    /// The OK button returns DialogResult.OK and is the AcceptButton, so Enter closes the form with
    /// OK. The form has no control box or cancel button.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebPublishingOptionsDialog));
      this.mOkButton = new System.Windows.Forms.Button();
      this.mServiceNameTextBox = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.mOptionsPanel = new System.Windows.Forms.Panel();
      this.mPublishWebServiceRadioButton = new System.Windows.Forms.RadioButton();
      this.mPublishWcfServiceRadioButton = new System.Windows.Forms.RadioButton();
      this.mNoPublishingRadioButton = new System.Windows.Forms.RadioButton();
      this.mOptionsPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // mOkButton
      // 
      this.mOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(115, 179);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(70, 24);
      this.mOkButton.TabIndex = 3;
      this.mOkButton.Text = "&Ok";
      // 
      // mServiceNameTextBox
      // 
      this.mServiceNameTextBox.Location = new System.Drawing.Point(115, 113);
      this.mServiceNameTextBox.Name = "mServiceNameTextBox";
      this.mServiceNameTextBox.Size = new System.Drawing.Size(161, 20);
      this.mServiceNameTextBox.TabIndex = 2;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(23, 116);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(74, 13);
      this.label1.TabIndex = 1;
      this.label1.Text = "Service Name";
      // 
      // mOptionsPanel
      // 
      this.mOptionsPanel.Controls.Add(this.mPublishWebServiceRadioButton);
      this.mOptionsPanel.Controls.Add(this.mPublishWcfServiceRadioButton);
      this.mOptionsPanel.Controls.Add(this.mNoPublishingRadioButton);
      this.mOptionsPanel.Location = new System.Drawing.Point(2, 7);
      this.mOptionsPanel.Name = "mOptionsPanel";
      this.mOptionsPanel.Size = new System.Drawing.Size(274, 100);
      this.mOptionsPanel.TabIndex = 0;
      // 
      // mPublishWebServiceRadioButton
      // 
      this.mPublishWebServiceRadioButton.AutoSize = true;
      this.mPublishWebServiceRadioButton.Location = new System.Drawing.Point(27, 42);
      this.mPublishWebServiceRadioButton.Name = "mPublishWebServiceRadioButton";
      this.mPublishWebServiceRadioButton.Size = new System.Drawing.Size(181, 17);
      this.mPublishWebServiceRadioButton.TabIndex = 1;
      this.mPublishWebServiceRadioButton.Text = "Publish as an ASMX web service";
      // 
      // mPublishWcfServiceRadioButton
      // 
      this.mPublishWcfServiceRadioButton.AutoSize = true;
      this.mPublishWcfServiceRadioButton.Location = new System.Drawing.Point(27, 67);
      this.mPublishWcfServiceRadioButton.Name = "mPublishWcfServiceRadioButton";
      this.mPublishWcfServiceRadioButton.Size = new System.Drawing.Size(146, 17);
      this.mPublishWcfServiceRadioButton.TabIndex = 2;
      this.mPublishWcfServiceRadioButton.Text = "Publish as a WCF service";
      // 
      // mNoPublishingRadioButton
      // 
      this.mNoPublishingRadioButton.AutoSize = true;
      this.mNoPublishingRadioButton.Location = new System.Drawing.Point(27, 17);
      this.mNoPublishingRadioButton.Name = "mNoPublishingRadioButton";
      this.mNoPublishingRadioButton.Size = new System.Drawing.Size(93, 17);
      this.mNoPublishingRadioButton.TabIndex = 0;
      this.mNoPublishingRadioButton.Text = "Do not publish";
      // 
      // WebPublishingOptionsDialog
      // 
      this.AcceptButton = this.mOkButton;
      this.AutoSize = true;
      this.ClientSize = new System.Drawing.Size(307, 215);
      this.ControlBox = false;
      this.Controls.Add(this.mOptionsPanel);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.mServiceNameTextBox);
      this.Controls.Add(this.mOkButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "WebPublishingOptionsDialog";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Web Publishing Options";
      this.mOptionsPanel.ResumeLayout(false);
      this.mOptionsPanel.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}

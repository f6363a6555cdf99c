/*
 * Lets a user edit a control-naming format string and choose lower or upper camel case, and shows
 * a sample name that BindingDesignFns.FormatDesignName builds for a "FirstName" property on a
 * TextBox. Both property setters and the Update Sample button refresh that sample. OnLoad binds
 * the format text box to FormatString through a ControlBindingManager and only then wires the
 * radio and key handlers, so setting properties before load still updates the preview.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.Util;

namespace FensaFen.UI.WinForms.Design
{
  [ToolboxItem(false)]
  public class NamingConventionControl : UserControl
  {
    private string mFormatString;
    private bool mUseLowerCamelCase;
    private Label mFormatStringLabel;
    private Panel mCasingPanel;
    private Label mSampleControlLabelBox;
    private Label mSampleControlLabel;
    private RadioButton mLowerCaseRadioButton;
    private RadioButton mUpperCaseRadioButton;
    private Label mParameterLabel;
    private Label label1;
    private Button mUpdateButton;
    private TextBox mFormatStringTextBox;
    private System.ComponentModel.Container components = null;

    public NamingConventionControl()
    {
      InitializeComponent();
      mUpdateButton.Click += new EventHandler(UpdateButtonClickHandler);
    }

    public string FormatString
    {
      get { return mFormatString; }
      set
      {
        // Returning early on an unchanged value keeps the sample from being rebuilt needlessly.
        if (mFormatString == value) return;
        mFormatString = value;
        UpdateDesignName();
      }
    }

    public bool UseLowerCamelCase
    {
      get { return mUseLowerCamelCase; }
      set 
      { 
        if (mUseLowerCamelCase == value) return;
        mUseLowerCamelCase = value;
        // Once loaded, setting Checked here raises RadioButtonCheckedChanged, which writes the
        // same value back; the equality check above ends that round trip.
        mLowerCaseRadioButton.Checked = mUseLowerCamelCase;
        UpdateDesignName();
      }
    }

    private void UpdateDesignName()
    {
      mSampleControlLabelBox.Text = BindingDesignFns.FormatDesignName("FirstName", typeof(TextBox), FormatString, UseLowerCamelCase);
    }

    /// <summary>
    /// Allow the user to preview the naming conventions.
    /// </summary>
    private void FormatStringKeyDownHandler(object pSender, KeyEventArgs pArgs)
    {
      // Return moves focus to the sample label and straight back, so the text box loses and
      // regains focus without the user leaving it.
      if (pArgs.KeyCode == Keys.Return)
      {
        mSampleControlLabelBox.Focus();
        ((Control)pSender).Focus();
      }
    }

    private void UpdateButtonClickHandler(object sender, EventArgs e)
    {
      UpdateDesignName();
    }

    private void RadioButtonCheckedChanged(object pSender, EventArgs pArgs)
    {
      RadioButton vRadioButton = (RadioButton)pSender;
      // Only the lower-case button is wired to this handler, so its Checked state maps directly
      // onto UseLowerCamelCase.
      UseLowerCamelCase = vRadioButton.Checked;
    }

    protected override void OnLoad(EventArgs pArgs)
    {
      base.OnLoad(pArgs);
      new ControlBindingManager(this).Descriptors.Add(mFormatStringTextBox, "FormatString");
      mLowerCaseRadioButton.CheckedChanged += new EventHandler(RadioButtonCheckedChanged);
      mFormatStringTextBox.KeyDown += new KeyEventHandler(FormatStringKeyDownHandler);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Control Designer Fns
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.mFormatStringLabel = new System.Windows.Forms.Label();
      this.mLowerCaseRadioButton = new System.Windows.Forms.RadioButton();
      this.mUpperCaseRadioButton = new System.Windows.Forms.RadioButton();
      this.mCasingPanel = new System.Windows.Forms.Panel();
      this.mSampleControlLabelBox = new System.Windows.Forms.Label();
      this.mSampleControlLabel = new System.Windows.Forms.Label();
      this.mParameterLabel = new System.Windows.Forms.Label();
      this.mUpdateButton = new System.Windows.Forms.Button();
      this.label1 = new System.Windows.Forms.Label();
      this.mFormatStringTextBox = new System.Windows.Forms.TextBox();
      this.mCasingPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // mFormatStringLabel
      // 
      this.mFormatStringLabel.Location = new System.Drawing.Point(8, 8);
      this.mFormatStringLabel.Name = "mFormatStringLabel";
      this.mFormatStringLabel.Size = new System.Drawing.Size(192, 23);
      this.mFormatStringLabel.TabIndex = 0;
      this.mFormatStringLabel.Text = "Naming Convention Format String";
      this.mFormatStringLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mLowerCaseRadioButton
      // 
      this.mLowerCaseRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mLowerCaseRadioButton.Location = new System.Drawing.Point(0, 0);
      this.mLowerCaseRadioButton.Name = "mLowerCaseRadioButton";
      this.mLowerCaseRadioButton.Size = new System.Drawing.Size(204, 24);
      this.mLowerCaseRadioButton.TabIndex = 2;
      this.mLowerCaseRadioButton.Tag = "true";
      this.mLowerCaseRadioButton.Text = "Lower Camel Case (e.g. firstName)";
      // 
      // mUpperCaseRadioButton
      // 
      this.mUpperCaseRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mUpperCaseRadioButton.Location = new System.Drawing.Point(0, 20);
      this.mUpperCaseRadioButton.Name = "mUpperCaseRadioButton";
      this.mUpperCaseRadioButton.Size = new System.Drawing.Size(204, 24);
      this.mUpperCaseRadioButton.TabIndex = 3;
      this.mUpperCaseRadioButton.Tag = "false";
      this.mUpperCaseRadioButton.Text = "Upper Camel Case (e.g. FirstName)";
      // 
      // mCasingPanel
      // 
      this.mCasingPanel.Controls.Add(this.mUpperCaseRadioButton);
      this.mCasingPanel.Controls.Add(this.mLowerCaseRadioButton);
      this.mCasingPanel.Location = new System.Drawing.Point(200, 64);
      this.mCasingPanel.Name = "mCasingPanel";
      this.mCasingPanel.Size = new System.Drawing.Size(208, 48);
      this.mCasingPanel.TabIndex = 1;
      // 
      // mSampleControlLabelBox
      // 
      this.mSampleControlLabelBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mSampleControlLabelBox.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.mSampleControlLabelBox.Location = new System.Drawing.Point(200, 128);
      this.mSampleControlLabelBox.Name = "mSampleControlLabelBox";
      this.mSampleControlLabelBox.Size = new System.Drawing.Size(208, 21);
      this.mSampleControlLabelBox.TabIndex = 5;
      this.mSampleControlLabelBox.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mSampleControlLabel
      // 
      this.mSampleControlLabel.Location = new System.Drawing.Point(8, 128);
      this.mSampleControlLabel.Name = "mSampleControlLabel";
      this.mSampleControlLabel.Size = new System.Drawing.Size(136, 23);
      this.mSampleControlLabel.TabIndex = 6;
      this.mSampleControlLabel.Text = "Sample Control Name";
      this.mSampleControlLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mParameterLabel
      // 
      this.mParameterLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.mParameterLabel.Location = new System.Drawing.Point(200, 32);
      this.mParameterLabel.Name = "mParameterLabel";
      this.mParameterLabel.Size = new System.Drawing.Size(216, 23);
      this.mParameterLabel.TabIndex = 9;
      this.mParameterLabel.Text = "( {0} - Property Name,  {1} - Control Type )";
      // 
      // mUpdateButton
      // 
      this.mUpdateButton.Location = new System.Drawing.Point(200, 152);
      this.mUpdateButton.Name = "mUpdateButton";
      this.mUpdateButton.Size = new System.Drawing.Size(112, 23);
      this.mUpdateButton.TabIndex = 10;
      this.mUpdateButton.Text = "Update Sample";
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(8, 64);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(120, 23);
      this.label1.TabIndex = 11;
      this.label1.Text = "Casing Convention";
      this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mFormatStringTextBox
      // 
      this.mFormatStringTextBox.Location = new System.Drawing.Point(200, 6);
      this.mFormatStringTextBox.Name = "mFormatStringTextBox";
      this.mFormatStringTextBox.Size = new System.Drawing.Size(204, 20);
      this.mFormatStringTextBox.TabIndex = 12;
      // 
      // NamingConventionControl
      // 
      this.Controls.Add(this.mFormatStringTextBox);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.mUpdateButton);
      this.Controls.Add(this.mParameterLabel);
      this.Controls.Add(this.mSampleControlLabel);
      this.Controls.Add(this.mCasingPanel);
      this.Controls.Add(this.mSampleControlLabelBox);
      this.Controls.Add(this.mFormatStringLabel);
      this.Name = "NamingConventionControl";
      this.Size = new System.Drawing.Size(416, 184);
      this.mCasingPanel.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}

/*
 * Checks generated names against reserved words and provides a shared wait window. The C# and VB
 * word lists are loaded from comma-separated text files embedded in the assembly that holds
 * OrmRoot, and a fixed list holds AdaptedPropertyDescriptor member names. IsReservedWord picks the
 * list by the language's Id. WaitWorkingForm keeps one static topmost window: ShowIt creates it,
 * SetMessage changes its caption, and CloseIt closes it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using FensaFen.DevTools.DTE;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  public static class UtilFns {
    public const string CodeGenKey = "codegen";

    private static List<string> msReservedCSharpWords;
    private static List<string> msReservedVbWords;

    public static List<string> ReservedAdaptedPropertyDescriptorNames {
      // These are the names of all of the AdaptedPropertyDescriptor propeties that are not also inherited from PropertyDescriptor.
      get { return msReservedAdaptedPropertyDescriptorNames; }
    }

    /// <summary>
    /// The file is read on first access and the parsed list is cached.
    /// </summary>
    public static List<string> ReservedCSharpWords {
      get {
        if (msReservedCSharpWords == null) {
          msReservedCSharpWords = GetReservedWords("ReservedWords_CSharp.txt", false);
        }
        return msReservedCSharpWords;
      }
    }

    public static List<string> ReservedVbWords {
      get {
        if (msReservedVbWords == null) {
          msReservedVbWords = GetReservedWords("ReservedWords_Vb.txt", true); // Note: Convert to upper
        }
        return msReservedVbWords;
      }
    }

    /// <summary>
    /// Id 2 selects the C# list and Id 0 the descriptor names; both checks are case-sensitive. For
    /// Id 1 both sides are upper-cased, so "end" and "END" are the same lookup. Any other Id
    /// returns false.
    /// </summary>
    public static bool IsReservedWord(DotNetLanguage pDotNetLanguage, string pReservedWord) {
      switch (pDotNetLanguage.Id) {
        case 2: return ReservedCSharpWords.Contains(pReservedWord);
        case 1: return ReservedVbWords.Contains(pReservedWord.ToUpper()); // Note: Must convert to upper.
        case 0: return ReservedAdaptedPropertyDescriptorNames.Contains(pReservedWord);
        default: return false;
      }
    }

    /// <summary>
    /// The text is split on commas only, so spaces or line breaks around an entry stay part of that
    /// word.
    /// </summary>
    private static List<string> GetReservedWords(string pEmbeddedFileName, bool pConvertToUpper) {
      string lFileContents = ReflectionFns.GetEmbeddedFile(typeof(OrmRoot).Assembly, pEmbeddedFileName);
      if (pConvertToUpper) lFileContents = lFileContents.ToUpper();
      return new List<string>(lFileContents.Split(','));
    }

    private static List<string> msReservedAdaptedPropertyDescriptorNames = new List<string>(new string[] {
      "AttributeArray",
      "Attributes",
      "Category",
      "ComponentType",
      "Converter",
      "Description",
      "DesignTimeOnly",
      "DisplayName",
      "IsBrowsable",
      "IsLocalizable",
      "IsReadOnly",
      "Name",
      "NameHashCode",
      "PropertyPath",
      "PropertyAdapter",
      "PropertyType",
      "SerializationVisibility",
      "SupportsChangeEvents"
    });
  }

  public class WaitWorkingForm : System.Windows.Forms.Form {
    private System.ComponentModel.Container components = null;
    private System.Windows.Forms.Label mLabel;
    private static WaitWorkingForm msForm;
    /// <summary>
    /// Does nothing while a form is already open. DoEvents lets the new form paint before the
    /// caller's long work holds the UI thread.
    /// </summary>
    public static void ShowIt() {
      if (msForm == null) {
        msForm = new WaitWorkingForm();
        msForm.TopMost = true;
        msForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        msForm.Show();
        System.Windows.Forms.Application.DoEvents();
      }
    }

    /// <summary>
    /// Creates the form if needed. The message goes into the window caption, not the label.
    /// </summary>
    public static void SetMessage(string pMessage) {
      ShowIt();
      msForm.Text = pMessage;
      System.Windows.Forms.Application.DoEvents();
    }

    /// <summary>
    /// Clearing the static field means the next ShowIt builds a new form.
    /// </summary>
    public static void CloseIt() {
      if (msForm != null) {
        msForm.Close();
        msForm = null;
      }
    }

    private WaitWorkingForm() {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The designer sets StartPosition to CenterParent, but ShowIt changes it to CenterScreen
    /// before showing the form.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaitWorkingForm));
      this.mLabel = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // mLabel
      // 
      this.mLabel.AutoSize = true;
      this.mLabel.Location = new System.Drawing.Point(89, 18);
      this.mLabel.Name = "mLabel";
      this.mLabel.Size = new System.Drawing.Size(67, 13);
      this.mLabel.TabIndex = 0;
      this.mLabel.Text = "Please Wait.";
      this.mLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // WaitWorkingForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(241, 53);
      this.ControlBox = false;
      this.Controls.Add(this.mLabel);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "WaitWorkingForm";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Working . . .";
      this.TopMost = true;
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}

using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using FensaFen.Util;

namespace FensaFen.DevTools.AssemblyBindingRedirect {
  /// <summary>
  /// A message box that also lists the binding redirects of a map from installed assembly names to
  /// the versions the control suites support: the assembly, the supported (old) version and the
  /// installed (new) version.
  /// </summary>
  public class AssemblyRedirectDialog : Form {

    public static DialogResult Show(string pText, string pCaption, MessageBoxButtons pButtons, MessageBoxIcon pIcon, OrderedHashMap pAssemblyRedirectMap) {
      // The dialog is disposed once it closes. Closing it from the title bar returns
      // DialogResult.Cancel.
      using (var dialog = new AssemblyRedirectDialog(pText, pCaption, pButtons, pIcon, pAssemblyRedirectMap)) {
        return dialog.ShowDialog();
      }
    }

    public AssemblyRedirectDialog(string pText, string pCaption, MessageBoxButtons pButtons, MessageBoxIcon pIcon, OrderedHashMap pAssemblyRedirectMap) {
      Text = pCaption;
      ClientSize = new Size(600, 380);
      StartPosition = FormStartPosition.CenterScreen;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;

      var icon = GetIcon(pIcon);
      // The text moves right of the 32 px icon when there is one. Width 530 with height 0 wraps
      // the text and lets the label grow downwards.
      var message = new Label { Text = pText, Location = new Point(icon == null ? 12 : 56, 12), AutoSize = true, MaximumSize = new Size(530, 0) };
      if (icon != null) Controls.Add(new PictureBox { Image = icon.ToBitmap(), Location = new Point(12, 12), Size = new Size(32, 32) });
      Controls.Add(message);

      mList = new ListView { View = View.Details, FullRowSelect = true, Location = new Point(12, 200), Size = new Size(576, 130), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
      mList.Columns.Add("Assembly", 300);
      mList.Columns.Add("Supported version", 130);
      mList.Columns.Add("Installed version", 130);
      // Rows follow the map's enumeration order. Keys must be AssemblyName or the cast throws, and
      // a null value or Version throws as well.
      foreach (DictionaryEntry entry in pAssemblyRedirectMap) {
        var installed = (AssemblyName)entry.Key;
        mList.Items.Add(new ListViewItem(new[] { installed.Name, entry.Value.ToString(), installed.Version.ToString() }));
      }
      Controls.Add(mList);

      var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 40 };
      foreach (var result in GetResults(pButtons)) {
        // The button text is the enum name, such as "OK" or "Yes".
        var button = new Button { Text = result.ToString(), DialogResult = result };
        buttons.Controls.Add(button);
        // The first result becomes the Enter button; with right-to-left flow it sits rightmost.
        if (AcceptButton == null) AcceptButton = button;
        // Each later No or Cancel overwrites the previous one, so YesNoCancel ends with Cancel on
        // Esc. With OK only, Esc also returns OK.
        if (result == DialogResult.No || result == DialogResult.Cancel || pButtons == MessageBoxButtons.OK) CancelButton = button;
      }
      Controls.Add(buttons);
    }

    /// <summary>The redirects shown.</summary>
    public ListView RedirectList { get { return mList; } }

    private static DialogResult[] GetResults(MessageBoxButtons pButtons) {
      // Listed right to left, the default button first.
      switch (pButtons) {
        case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
        case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
        case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
        case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
        case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
        // OK and any unlisted value give a single OK button.
        default: return new[] { DialogResult.OK };
      }
    }

    private static Icon GetIcon(MessageBoxIcon pIcon) {
      switch (pIcon) {
        case MessageBoxIcon.Question: return SystemIcons.Question;
        case MessageBoxIcon.Asterisk: return SystemIcons.Asterisk;
        case MessageBoxIcon.Exclamation: return SystemIcons.Exclamation;
        case MessageBoxIcon.Hand: return SystemIcons.Hand;
        // Information, Warning, Error and Stop share values with the cases above and map to the
        // same icons. None gives no icon.
        default: return null;
      }
    }

    private ListView mList;
  }
}

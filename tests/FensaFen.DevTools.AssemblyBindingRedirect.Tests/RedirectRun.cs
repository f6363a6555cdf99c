using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FensaFen.Tests;

namespace FensaFen.DevTools.AssemblyBindingRedirect.Tests {
  /// <summary>
  /// Child process of the tests: runs the tool's Main with the given arguments ("licensed" first puts
  /// the licence state a passed check leaves). Every dialog the tool shows is written to stdout as
  /// "kind|caption|text" and answered: the version conflict prompt with Yes, everything else closed.
  /// </summary>
  public static class RedirectRun {

    [STAThread]
    public static void Main(string[] pArgs) {
      var args = pArgs.ToList();
      if (args.Count > 0 && args[0] == "licensed") {
        ClassicLicenseState.SetLicensed();
        args.RemoveAt(0);
      }
      var answered = new HashSet<Form>();
      var timer = new Timer { Interval = 200 };
      timer.Tick += (s, e) => {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) {
          if (!form.Visible || !answered.Add(form)) continue;
          var dialog = form as AssemblyRedirectDialog;
          if (dialog != null) {
            var redirects = dialog.RedirectList.Items.Cast<ListViewItem>().Select(i => String.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text)));
            Console.WriteLine("dialog|" + form.Text + "|" + String.Join("; ", redirects));
            dialog.DialogResult = form.Text == "Version Conflict" ? DialogResult.Yes : DialogResult.OK;
          } else {
            var text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            Console.WriteLine("message|" + form.Text + "|" + (text == null ? "" : text.GetValue(form)));
            form.Close();
          }
        }
      };
      timer.Start();
      AssemblyBindingRedirect.Main(args.ToArray());
      timer.Stop();
    }
  }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace FensaFen.Install.Tests {
  /// <summary>
  /// Runs code that shows message boxes on this thread, answering each (OK) and returning their texts.
  /// </summary>
  internal static class MessageBoxes {
    public static List<string> Answer(Action pAction) {
      var texts = new List<string>();
      // A Windows Forms timer ticks on this thread, through the message loop that a modal box runs
      // while pAction waits.
      var timer = new Timer { Interval = 100 };
      timer.Tick += (s, e) => {
        // The open forms are copied to a list first, because closing a form removes it from
        // Application.OpenForms while the loop is still running.
        foreach (var form in new List<Form>(Application.OpenForms.Cast())) {
          // Only forms with a private msgbox_text field are answered and closed. Any other open
          // form is left alone.
          var textField = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
          if (textField == null) continue;
          texts.Add((string)textField.GetValue(form));
          form.Close();
        }
      };
      timer.Start();
      // The timer is disposed in finally, so it stops ticking even when pAction throws.
      try { pAction(); } finally { timer.Dispose(); }
      return texts;
    }

    private static IEnumerable<Form> Cast(this FormCollection pForms) {
      foreach (Form form in pForms) yield return form;
    }
  }
}

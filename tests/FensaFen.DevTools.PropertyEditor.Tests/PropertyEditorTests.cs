using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FensaFen.Util;
using Xunit;

namespace FensaFen.DevTools.PropertyEditor.Tests {
  public class PropertyEditorTests {

    [Fact]
    public void OpensChangesAndSavesAConfigFileAndAsksBeforeLosingChanges() {
      var file = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N") + ".ibconfig");
      // The file has one rdbKey, whose connection is checked after loading.
      File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<fensafen>\n  <probeAssemblyName>Sample.Model</probeAssemblyName>\n"
        + "  <rdbKey name=\"default\" databaseProduct=\"PostgreSql\">\n    <connection>Host=127.0.0.1</connection>\n  </rdbKey>\n</fensafen>\n");
      using (var form = new PropertyEditorForm()) {
        form.Show();
        // as Main does for a file argument
        typeof(PropertyEditorForm).GetMethod("LoadFromFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { file });
        var grid = form.Controls.OfType<PropertyGrid>().Single();
        var config = (FensaFenConfig)grid.SelectedObject;
        Assert.Equal("Host=127.0.0.1", config.RdbKeys.Cast<FensaFenConfig.XmlRdbKey>().Single().Connection);

        // The value is set through the property descriptor, as the grid does it.
        TypeDescriptor(config, "UseDTC").SetValue(config, true);
        MenuItem(form, "&File", "&Save").PerformClick();
        // Reading the file back proves Save wrote it.
        Assert.True(FensaFenConfig.DeserializeFromFile(file).UseDTC);

        var root = grid.SelectedGridItem;
        while (root.Parent != null) root = root.Parent;
        var remoting = Descendants(root).Single(i => i.Label == "Remoting");
        // Expanding fills GridItems with the nested properties.
        remoting.Expanded = true;
        var port = remoting.GridItems.Cast<GridItem>().Single(i => i.Label == "ServerPort");
        // The value goes to the nested Remoting object, not to config.
        port.PropertyDescriptor.SetValue(remoting.Value, 9100);
        MenuItem(form, "&File", "&Save").PerformClick();
        Assert.Equal(9100, FensaFenConfig.DeserializeFromFile(file).Remoting.ServerPort);

        TypeDescriptor(config, "LoginManagerRequired").SetValue(config, true);
        // The unsaved change makes Close ask; a closed box counts as no, so the form stays open
        // and the file keeps the old value.
        var asked = AnswerMessageBoxes(() => form.Close());
        Assert.Equal(new[] { "Lose changes" }, asked);
        Assert.False(form.IsDisposed);
        Assert.False(FensaFenConfig.DeserializeFromFile(file).LoginManagerRequired);

        MenuItem(form, "&File", "&Save").PerformClick();
        // After saving, Close asks nothing.
        Assert.Empty(AnswerMessageBoxes(() => form.Close()));
      }
    }

    private static System.ComponentModel.PropertyDescriptor TypeDescriptor(object pObject, string pName) {
      return System.ComponentModel.TypeDescriptor.GetProperties(pObject)[pName];
    }

    private static IEnumerable<GridItem> Descendants(GridItem pItem) {
      return pItem.GridItems.Cast<GridItem>().SelectMany(i => new[] { i }.Concat(Descendants(i)));
    }

    private static MenuItem MenuItem(Form pForm, string pMenu, string pItem) {
      return pForm.Menu.MenuItems.Cast<MenuItem>().Single(m => m.Text == pMenu).MenuItems.Cast<MenuItem>().Single(m => m.Text == pItem);
    }

    /// <summary>Runs the action, closing (so not confirming) every message box it shows; returns their captions.</summary>
    private static List<string> AnswerMessageBoxes(Action pAction) {
      var captions = new List<string>();
      // A WinForms Timer ticks on the UI thread, and the modal box's message loop runs those
      // ticks, so boxes close while pAction still waits.
      var timer = new Timer { Interval = 100 };
      timer.Tick += (s, e) => {
        // ToList copies the modal forms first, since closing one changes OpenForms.
        foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) {
          captions.Add(box.Text);
          box.Close();
        }
      };
      timer.Start();
      try {
        pAction();
      } finally {
        // Stopping in finally keeps the timer from closing boxes of later steps.
        timer.Stop();
      }
      return captions;
    }
  }
}

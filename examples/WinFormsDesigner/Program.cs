using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using FensaFen.UI.WinForms;

namespace WinFormsDesigner {
  public class Employee {
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public DateTime HireDate { get; set; }
    public bool Active { get; set; }
  }

  /// <summary>
  /// Usage: WinFormsDesigner.exe ["Configure Databindings" | "Autopopulate Controls"] [--shot shot.png]
  /// Puts a form with two text boxes on a design surface, adds a ControlBindingManager bound to Employee through
  /// the designer host and invokes the verb of its designer (by default "Configure Databindings"). With --shot,
  /// the dialog the verb opens is pictured and closed. Then prints the manager's descriptors.
  /// </summary>
  static class Program {
    [STAThread]
    static int Main(string[] args) {
      string verbText = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "Configure Databindings";
      int shot = Array.IndexOf(args, "--shot");

      var surface = new DesignSurface(typeof(Form));
      var host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
      // Controls take their site's name, as Control.Name does under the .NET Framework's designer.
      var changes = (IComponentChangeService)surface.GetService(typeof(IComponentChangeService));
      changes.ComponentAdded += (s, e) => { if (e.Component is Control) ((Control)e.Component).Name = e.Component.Site.Name; };
      var form = (Form)host.RootComponent;
      form.Text = "Employee form";
      var first = (TextBox)host.CreateComponent(typeof(TextBox), "firstNameTextBox");
      var last = (TextBox)host.CreateComponent(typeof(TextBox), "lastNameTextBox");
      first.Location = new Point(10, 10);
      last.Location = new Point(10, 40);
      form.Controls.Add(first);
      form.Controls.Add(last);

      var manager = (ControlBindingManager)host.CreateComponent(typeof(ControlBindingManager), "employeeBindingManager");
      manager.BoundType = typeof(Employee);
      var designer = host.GetDesigner(manager);

      var window = new Form { Text = "Designer host", ClientSize = new Size(500, 400) };
      var view = (Control)surface.View;
      view.Dock = DockStyle.Fill;
      window.Controls.Add(view);
      window.Shown += (s, e) => {
        if (shot >= 0) CloseDialogWithPicture(window, args[shot + 1]);
        foreach (DesignerVerb verb in designer.Verbs)
          if (verb.Text == verbText) verb.Invoke();
        foreach (ControlBindingDescriptor descriptor in manager.Descriptors)
          Console.WriteLine("{0} -> {1}", descriptor.Control.Name, descriptor.ViewDescriptor.PropertyPath);
        if (shot >= 0) window.Close();
      };
      Application.Run(window);
      return 0;
    }

    /// <summary>Once the verb's dialog is shown, saves a picture of it and cancels it.</summary>
    private static void CloseDialogWithPicture(Form pOwner, string pFileName) {
      var timer = new Timer { Interval = 1500 };
      timer.Tick += (s, e) => {
        Form dialog = null;
        foreach (Form open in Application.OpenForms)
          if (open != pOwner && open.Visible) dialog = open;
        if (dialog == null) return;
        timer.Stop();
        var area = dialog.Bounds;
        using (var bitmap = new Bitmap(area.Width, area.Height)) {
          using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
          bitmap.Save(pFileName, System.Drawing.Imaging.ImageFormat.Png);
        }
        Console.WriteLine("Pictured: " + dialog.Text);
        dialog.DialogResult = DialogResult.Cancel;
      };
      timer.Start();
    }
  }
}

/*
 * Binds one BindingSource over three in-memory employees to seven editors and a grid, so both
 * views follow the same current record. ControlBindingManager maps each editor to an Employee
 * property path through a converter that can limit length, range or choices, and
 * DataGridViewBindingManager does the same for grid columns. With --check-update the program
 * prints the update check and returns before any form exists; with --drive and a file path it
 * scripts an edit, screenshots the form and exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FensaFen.UI;
using FensaFen.UI.WinForms;
using FensaFen.UI.WinForms.Deployment;
using FensaFen.UI.WinForms.DotnetControls;

namespace ClassicWinFormsBinding {
  public class Address {
    public string City { get; set; }
  }

  public class Department {
    public Department(int pId, string pName) { Id = pId; Name = pName; }
    public int Id { get; set; }
    public string Name { get; set; }
  }

  public class Employee {
    public string FirstName { get; set; }
    public int DeptId { get; set; }
    /// <summary>
    /// Nullable so the three-state checkbox can show an unknown state, as for Bob.
    /// </summary>
    public bool? Active { get; set; }
    public DateTime HireDate { get; set; }
    /// <summary>
    /// Bob has no birth date, which is why the form uses a NullableDatePicker for this property.
    /// </summary>
    public DateTime? BirthDate { get; set; }
    public int Age { get; set; }
    public Address Address { get; set; }
  }

  /// <summary>
  /// Usage: ClassicWinFormsBinding.exe                      opens the bound form
  ///        ClassicWinFormsBinding.exe --drive shot.png     moves to the second employee, types a
  ///                                                        name that is too long, saves a picture, exits
  ///        ClassicWinFormsBinding.exe --check-update       asks AppUpdater whether the updateUrl of
  ///                                                        FensaFen.ibconfig holds a newer version
  /// </summary>
  static class Program {
    [STAThread]
    static int Main(string[] args) {
      if (args.Length > 0 && args[0] == "--check-update") {
        Console.WriteLine(AppUpdater.NewVersionAvailable() ? "A newer version is available." : "No newer version.");
        return 0;
      }

      var employees = new List<Employee> {
        new Employee { FirstName = "Ann", DeptId = 2, Active = true, HireDate = new DateTime(2010, 5, 1), BirthDate = new DateTime(1990, 1, 2), Age = 36, Address = new Address { City = "Oslo" } },
        new Employee { FirstName = "Bob", DeptId = 1, Active = null, HireDate = new DateTime(2012, 6, 7), Age = 41, Address = new Address { City = "Rome" } },
        new Employee { FirstName = "Cy", DeptId = 2, Active = false, HireDate = new DateTime(2020, 2, 3), BirthDate = new DateTime(2001, 3, 4), Age = 25, Address = new Address { City = "Lima" } },
      };
      var departments = new List<Department> { new Department(1, "Accounts"), new Department(2, "Sales") };

      var form = new Form { Text = "Employees", ClientSize = new Size(560, 420) };
      var source = new BindingSource();
      var name = new TextBox(); var dept = new ComboBox(); var active = new CheckBox { Text = "Active" };
      var hired = new DateTimePicker(); var birth = new NullableDatePicker(); var age = new NumericUpDown(); var city = new TextBox();
      // The checkbox carries its own caption, so its label is empty; labels and controls must stay
      // the same length and order.
      var labels = new[] { "Name", "Department", "", "Hired", "Born", "Age", "City" };
      var controls = new Control[] { name, dept, active, hired, birth, age, city };
      for (int i = 0; i < controls.Length; i++) {
        form.Controls.Add(new Label { Text = labels[i], Location = new Point(10, 14 + i * 28), AutoSize = true });
        // Row i sits at y = 10 + 28i, so city (i = 6) lands at 178, above the grid at 210.
        controls[i].Location = new Point(100, 10 + i * 28);
        controls[i].Width = 200;
        form.Controls.Add(controls[i]);
      }
      var grid = new DataGridView { Location = new Point(10, 210), Size = new Size(540, 200) };
      form.Controls.Add(grid);

      // Descriptors are added between BeginInit and EndInit, and the list is given to the source
      // only after EndInit.
      var manager = new ControlBindingManager(typeof(Employee));
      ((ISupportInitialize)manager).BeginInit();
      manager.BindingSource = source;
      // Required and at most 10 characters; the drive mode types 21 characters to break this
      // limit.
      manager.Descriptors.Add(name, "FirstName", new TextConverter(Editability.Required, 10));
      // DeptId holds a department Id while the combo works from the departments list with its Name
      // and Id members.
      manager.Descriptors.Add(dept, "DeptId", new ListConverter(departments, Editability.Optional, true, "Name", "Id"));
      manager.Descriptors.Add(active, "Active", new ThreeStateBooleanConverter { ThreeState = true });
      manager.Descriptors.Add(hired, "HireDate");
      manager.Descriptors.Add(birth, "BirthDate");
      // Accepts 18 to 70; all three sample ages fall inside.
      manager.Descriptors.Add(age, "Age", new NumericRangeConverter(typeof(int), Editability.Optional, null, 18, 70));
      // Built explicitly for the nested path Address.City, with a 20-character limit.
      manager.Descriptors.Add(new ControlBindingDescriptor(city, typeof(Employee), "Address.City", new TextConverter(20)));
      ((ISupportInitialize)manager).EndInit();
      source.DataSource = employees;

      // Shares the form's BindingSource, so the grid and the editors move together.
      var gridManager = new DataGridViewBindingManager(grid, source);
      gridManager.Descriptors.Add("Name", "FirstName", new TextConverter(10));
      gridManager.Descriptors.Add("Age", "Age", new NumericRangeConverter(typeof(int), Editability.Optional, null, 18, 70));
      gridManager.Descriptors.Add("Active", "Active");
      gridManager.Descriptors.Add("Hired", "HireDate", DataConverter.ReadOnlyDate);
      gridManager.Descriptors.Add("City", "Address.City", DataConverter.ReadOnlyField);

      // A bare --drive without a path opens the form normally.
      if (args.Length > 1 && args[0] == "--drive") {
        form.Shown += (s, e) => {
          // Position 1 is Bob.
          source.Position = 1;
          name.Text = "Bartholomew the Third";
          // Forces validation so the binding judges the typed name before the picture is taken.
          form.ValidateChildren();
          // Lets the error indicator paint before the screen is copied.
          Application.DoEvents();
          // CopyFromScreen reads screen pixels, so anything covering the form ends up in the
          // picture.
          var area = form.RectangleToScreen(form.ClientRectangle);
          using (var bitmap = new Bitmap(area.Width, area.Height)) {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
            bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
          }
          // Prints Bob's stored name and the binding's error text, showing whether the long name
          // was refused.
          Console.WriteLine("Name kept: " + employees[1].FirstName + "; error shown: "
            + ((FensaFenBinding)name.DataBindings["Text"]).ErrorProvider.GetError(name));
          Application.Exit();
        };
      }
      Application.Run(form);
      return 0;
    }
  }
}

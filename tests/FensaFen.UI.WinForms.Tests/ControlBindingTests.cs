using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.UI.WinForms.DotnetControls;
using Xunit;

namespace FensaFen.UI.WinForms.Tests {
  public class ControlBindingTests {

    [Fact]
    public void ControlBindingManagerBindsControlsAndRefusesBadInput() {
      // With the invariant culture, the expected texts such as "30" and the date values do not
      // depend on the machine's regional settings.
      Culture.Invariant();
      var employees = new List<Employee>(Employee.Two());
      var depts = new List<Department> { new Department(1, "Accounts"), new Department(2, "Sales") };
      using (var form = new Form()) {
        var name = new TextBox(); var dept = new ComboBox(); var active = new CheckBox();
        var hired = new DateTimePicker(); var age = new NumericUpDown(); var birth = new NullableDatePicker();
        var city = new TextBox();
        form.Controls.AddRange(new Control[] { name, dept, active, hired, age, birth, city });
        var source = new BindingSource();
        var manager = new ControlBindingManager(typeof(Employee));
        ((ISupportInitialize)manager).BeginInit();
        manager.BindingSource = source;
        // The limit is 5 characters: "Bea" is accepted and "Bartholomew" (11) is refused.
        manager.Descriptors.Add(name, "FirstName", new TextConverter(5));
        // The list shows Name and stores Id, so DeptId 2 is shown as "Sales".
        manager.Descriptors.Add(dept, "DeptId", new ListConverter(depts, Editability.Optional, true, "Name", "Id"));
        // ThreeState lets a null Active show as Indeterminate, which is Bob's case.
        manager.Descriptors.Add(active, "Active", new ThreeStateBooleanConverter { ThreeState = true });
        manager.Descriptors.Add(hired, "HireDate");
        // Accepted ages run from 0 to 120.
        manager.Descriptors.Add(age, "Age", new NumericRangeConverter(typeof(int), Editability.Optional, null, 0, 120));
        manager.Descriptors.Add(birth, "BirthDate");
        // This path goes through Address, and edits reach the nested object.
        manager.Descriptors.Add(new ControlBindingDescriptor(city, typeof(Employee), "Address.City", new TextConverter(40)));
        ((ISupportInitialize)manager).EndInit();
        source.DataSource = employees;
        form.Show();

        Assert.Equal("Ann", name.Text);
        Assert.Equal("Sales", dept.Text);
        Assert.Equal(CheckState.Checked, active.CheckState);
        Assert.Equal(new DateTime(2010, 5, 1), hired.Value);
        Assert.Equal("30", age.Text);
        Assert.Equal(new DateTime(1990, 1, 2), birth.Value);
        Assert.Equal("Oslo", city.Text);

        // Moving to position 1 refreshes every bound control with Bob's values.
        source.Position = 1;
        Assert.Equal("Bob", name.Text);
        Assert.Equal("Accounts", dept.Text);
        Assert.True(active.ThreeState);
        Assert.Equal(CheckState.Indeterminate, active.CheckState);
        Assert.Null(birth.Value);
        Assert.Equal("Rome", city.Text);

        // a good edit reaches the object, through the nested path too
        city.Text = "Pisa";
        name.Text = "Bea";
        // Edits reach the object only when validation runs. Until then the object keeps its old
        // values.
        form.ValidateChildren();
        Assert.Equal("Pisa", employees[1].Address.City);
        Assert.Equal("Bea", employees[1].FirstName);

        // a bad one shows the error and keeps the old value
        name.Text = "Bartholomew";
        form.ValidateChildren();
        Assert.Equal("Bea", employees[1].FirstName);
        var binding = (FensaFenBinding)name.DataBindings["Text"];
        // A refused value leaves a non-empty message on the binding's ErrorProvider for that
        // control.
        Assert.NotEqual("", binding.ErrorProvider.GetError(name));

        // removing a descriptor unbinds its control
        manager.Descriptors.Remove(city);
        Assert.Equal(0, city.DataBindings.Count);
      }
    }

    [Fact]
    public void BinderMapPicksTheFittestControlForAConverter() {
      // the .NET suite's binders load by name and version
      Assert.True(ControlSuite.Dotnet.IsUsable);
      var map = ControlBinderMap.Instance;
      Assert.IsType<ComboBoxDataBinder>(map.GetDataBinder(new ListConverter(typeof(DayOfWeek))));
      Assert.IsType<CheckBoxDataBinder>(map.GetDataBinder(DataConverter.OptionalBoolean));
      Assert.IsType<TextBoxDataBinder>(map.GetDataBinder(DataConverter.OptionalString));
      Assert.Equal(typeof(DateTimePicker), map.GetDataBinder(DataConverter.OptionalDate).ControlType);
      // Both control types get the same binder instance.
      Assert.Same(map.GetDataBinder(typeof(TextBox)), map.GetDataBinder(typeof(MaskedTextBox)));

      // an adjustment lets a less fit binder win, until the adjustments are reset
      map.AdjustBinderFitness(typeof(ListBoxDataBinder), 30);
      try {
        Assert.IsType<ListBoxDataBinder>(map.GetDataBinder(new ListConverter(typeof(DayOfWeek))));
      } finally {
        map.ResetAllBinderFitnesses();
      }
      Assert.IsType<ComboBoxDataBinder>(map.GetDataBinder(new ListConverter(typeof(DayOfWeek))));
    }
  }
}

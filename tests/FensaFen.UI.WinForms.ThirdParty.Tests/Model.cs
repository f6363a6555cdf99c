using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaFen.UI.WinForms.ThirdParty.Tests {
  public class Department {
    public Department(int pId, string pName) { Id = pId; Name = pName; }
    public int Id { get; set; }
    public string Name { get; set; }
  }

  /// <summary>
  /// Fixed data that the UI tests assert on.
  /// </summary>
  public class Employee {
    public string FirstName { get; set; }
    public int Age { get; set; }
    public int DeptId { get; set; }
    public bool? Active { get; set; }
    public DateTime HireDate { get; set; }
    public List<Employee> Reports { get; set; }

    /// <summary>
    /// Ann has DeptId 2 ("Sales"), Active true and one report; Bob has DeptId 1 ("Accounts"),
    /// Active null and no reports. Each call builds new objects, so edits made by one test never
    /// reach another.
    /// </summary>
    public static List<Employee> Two() {
      return new List<Employee> {
        new Employee { FirstName = "Ann", Age = 30, DeptId = 2, Active = true, HireDate = new DateTime(2010, 5, 1),
                       Reports = new List<Employee> { new Employee { FirstName = "Cid", Age = 20 } } },
        new Employee { FirstName = "Bob", Age = 40, DeptId = 1, Active = null, HireDate = new DateTime(2012, 6, 7),
                       Reports = new List<Employee>() },
      };
    }

    public static List<Department> Departments() {
      return new List<Department> { new Department(1, "Accounts"), new Department(2, "Sales") };
    }
  }

  static class Culture {
    /// <summary>
    /// Sets both cultures so that parsing, formatting and resource messages do not vary with the
    /// machine.
    /// </summary>
    public static void Invariant() {
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
    }
  }
}

using System;
using System.Globalization;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaFen.UI.WinForms.Tests {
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
    public int Age { get; set; }
    public int DeptId { get; set; }
    public bool? Active { get; set; }
    public DateTime HireDate { get; set; }
    public DateTime? BirthDate { get; set; }
    public Address Address { get; set; }

    /// <summary>
    /// Ann fills every field. Bob has a null Active and a null BirthDate, so the nullable display
    /// is exercised. The assertions depend on these exact values.
    /// </summary>
    public static Employee[] Two() {
      return new[] {
        new Employee { FirstName = "Ann", Age = 30, DeptId = 2, Active = true, HireDate = new DateTime(2010, 5, 1),
                       BirthDate = new DateTime(1990, 1, 2), Address = new Address { City = "Oslo" } },
        new Employee { FirstName = "Bob", Age = 40, DeptId = 1, Active = null, HireDate = new DateTime(2012, 6, 7),
                       BirthDate = null, Address = new Address { City = "Rome" } },
      };
    }
  }

  static class Culture {
    /// <summary>
    /// This sets the culture on the calling thread. Parallel test runs are turned off for the
    /// assembly, so tests do not race on this or on shared instances.
    /// </summary>
    public static void Invariant() {
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using FensaFen.UI;
using Xunit;

namespace FensaFen.UI.Tests {
  public class Department {
    public Department(int pId, string pName) { Id = pId; Name = pName; }
    public int Id { get; set; }
    public string Name { get; set; }
  }

  public class ConverterTests {
    public ConverterTests() {
      // Invariant culture keeps the number and date parsing below independent of the machine's
      // culture.
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void ConvertersParseFormatAndRefuseBadInput() {
      // "  abc " is 6 characters but passes the limit of 5 once trimmed. "abcdef" has 6 characters
      // and is refused.
      var text = new TextConverter(5) { TrimWhitespace = true };
      Assert.Equal("abc", text.Parse(typeof(string), "  abc "));
      Assert.Throws<ConverterException>(() => text.Parse(typeof(string), "abcdef"));

      // The range is 1 to 10, so 11 is above it. Spaces around the number are accepted.
      var number = new NumericRangeConverter(typeof(int), Editability.Optional, null, 1, 10);
      Assert.Equal(7, number.Parse(typeof(int), " 7 "));
      Assert.Equal("7", number.Format(typeof(string), 7));
      Assert.Throws<ConverterException>(() => number.Parse(typeof(int), "11"));

      var dates = new DateRangeConverter("yyyy-MM-dd") { MinDate = new DateTime(2000, 1, 1), MaxDate = new DateTime(2030, 12, 31) };
      Assert.Equal(new DateTime(2020, 2, 3), dates.Parse(typeof(DateTime), "2020-02-03"));
      Assert.Equal("2020-02-03", dates.Format(typeof(string), new DateTime(2020, 2, 3)));
      // 1999-12-31 is one day before MinDate.
      Assert.Throws<ConverterException>(() => dates.Parse(typeof(DateTime), "1999-12-31"));

      var regex = new RegexConverter("[A-Z]{2}[0-9]+");
      Assert.Equal("AB12", regex.Parse(typeof(string), "AB12"));
      // The pattern must match the whole text. "AB12x" contains a match but is refused.
      Assert.Throws<ConverterException>(() => regex.Parse(typeof(string), "AB12x"));

      var required = DataConverter.RequiredString;
      var ex = Assert.Throws<ConverterException>(() => required.Parse(typeof(string), ""));
      Assert.Equal(ConverterCategory.RequiredField, ex.Category);
    }

    [Fact]
    public void ListConverterMapsDisplayToValueAndSorts() {
      var depts = new List<Department> { new Department(2, "Sales"), new Department(1, "Accounts") };
      // Passing true sorts the caller's list in place, so depts[0] becomes Accounts. Name is
      // displayed and Id is the value.
      var list = new ListConverter(depts, Editability.Optional, true, "Name", "Id");
      Assert.Equal("Accounts", depts[0].Name);
      Assert.Equal(2, list.Parse(typeof(int), "Sales"));
      Assert.Equal("Accounts", list.Format(typeof(string), 1));

      var enums = new ListConverter(typeof(DayOfWeek));
      // The enum list has one entry for each of the 7 DayOfWeek members.
      Assert.Equal(7, enums.List.Count);
    }

    [Fact]
    public void ListConverterMapsDisplayToValueForAGeneralTargetType() {
      var depts = new List<Department> { new Department(2, "Sales"), new Department(1, "Accounts") };
      var list = new ListConverter(depts, Editability.Optional, false, "Name", "Id");
      Assert.Equal(2, list.Parse(typeof(object), "Sales"));
    }

    [Fact]
    public void DefaultConvertersFollowThePropertyType() {
      Assert.IsType<NumericConverter>(DataConverter.GetDefaultConverter(typeof(int?)));
      Assert.IsType<TextConverter>(DataConverter.GetDefaultConverter(typeof(string)));
      // A non-nullable bool has no empty value, and its default converter is Required.
      Assert.Equal(Editability.Required, DataConverter.GetDefaultConverter(typeof(bool)).Editability);
    }
  }
}

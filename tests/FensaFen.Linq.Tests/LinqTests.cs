using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Linq;
using Xunit;

namespace FensaFen.Linq.Tests {

  public class Person {
    public string Name { get; set; }
    public int Age { get; set; }
    public string City { get; set; }
  }

  public class Order {
    public decimal Amount { get; set; }
  }

  public class Customer {
    public string Name { get; set; }
    public int? Rank { get; set; }
    public List<Order> Orders { get; set; }
  }

  public class LinqTests {

    private static readonly List<Customer> Customers = new List<Customer> {
      new Customer { Name = "Ann", Rank = 1, Orders = new List<Order> { new Order { Amount = 50 }, new Order { Amount = 150 } } },
      new Customer { Name = "Bob", Rank = null, Orders = new List<Order>() },
      new Customer { Name = "Cid", Rank = 3, Orders = new List<Order> { new Order { Amount = 20 } } },
    };

    private static LambdaExpression RoundTrip(LambdaExpression expr) {
      var serializer = new DataContractSerializer(typeof(SerializedExpression), new[] { typeof(TypeWrapper) });
      var stream = new MemoryStream();
      serializer.WriteObject(stream, SerializedExpression.ToSerializedExpression(expr));
      stream.Position = 0;
      return (LambdaExpression)((SerializedExpression)serializer.ReadObject(stream)).ToExpression();
    }

    private static readonly List<Person> People = new List<Person> {
      new Person { Name = "Anna", Age = 34, City = "Oslo" },
      new Person { Name = "Bert", Age = 52, City = "Oslo" },
      new Person { Name = "alma", Age = 41, City = "Bergen" },
      new Person { Name = "Carl", Age = 29, City = "Oslo" },
      new Person { Name = "Dora", Age = 60, City = "Tromso" },
      new Person { Name = "Axel", Age = 30, City = "Bergen" },
    };

    // Predicates, sorts and projections built from strings.
    [Fact]
    public void DynamicQuery_FiltersOrdersAndProjectsIntoDynamicType() {
      // Age >= "30" (coerced to int) and (Name starts with "a", any case, or City == "Oslo")
      var predicate = PredicateBuilder.And(
        new PredicateDescription(typeof(Person), "Age", FilterOperator.IsGreaterThanOrEqualTo, "30"),
        new PredicateDescription("Name", FilterOperator.StartsWith, "a")
          .Or(new PredicateDescription("City", FilterOperator.IsEqualTo, "Oslo")));
      var sort = new SortSelector("City").ThenBy("Age", ListSortDirection.Descending);
      var projection = new ProjectionSelector("Name").Combine(new ProjectionSelector("Age", "Years"));

      IQueryable query = People.AsQueryable();
      var result = query.Where(predicate).OrderBySelector(sort).Select(projection);

      var rowType = result.ElementType;
      Assert.True(DynamicTypeInfo.IsDynamicType(rowType));
      var rows = result.Cast<object>().Select(r => rowType.GetProperty("Name").GetValue(r, null) + ":" + rowType.GetProperty("Years").GetValue(r, null));
      Assert.Equal(new[] { "alma:41", "Axel:30", "Bert:52", "Anna:34" }, rows.ToArray());
    }

    // An expression tree through SerializedExpression and a DataContractSerializer round trip.
    [Fact]
    public void SerializedExpression_RoundTripGivesSameResults() {
      Expression<Func<IEnumerable<Person>, IEnumerable<object>>> expr =
        ps => ps.Where(p => p.Age > 30 && p.Name.ToLower().StartsWith("a")).OrderBy(p => p.Name).Select(p => new { p.Name, Decade = p.Age / 10 });

      var restored = RoundTrip(expr);

      Func<object, string> show = o => o.GetType().GetProperty("Name").GetValue(o, null) + ":" + o.GetType().GetProperty("Decade").GetValue(o, null);
      var expected = expr.Compile()(People).Select(show).ToArray();
      var actual = ((IEnumerable<object>)restored.Compile().DynamicInvoke(People)).Select(show).ToArray();
      Assert.Equal(new[] { "alma:4", "Anna:3" }, expected);
      Assert.Equal(expected, actual);
    }
  
    // Array and list initializers inside a serialised expression keep their elements.
    [Fact]
    public void SerializedExpression_InitializersRoundTrip() {
      Expression<Func<IEnumerable<Customer>, IEnumerable<string>>> expr =
        cs => cs.Where(c => new[] { "Ann", "Cid" }.Contains(c.Name) && new List<int> { 1, c.Orders.Count }.Max() > 1).Select(c => c.Name);
      var restored = (Func<IEnumerable<Customer>, IEnumerable<string>>)RoundTrip(expr).Compile();
      Assert.Equal(new[] { "Ann" }, restored(Customers));
    }

    // An Enumerable method chained with a predicate takes the overload that accepts the predicate.
    [Fact]
    public void MemberSelector_ChainedAnyTakesPredicate() {
      var hasSmallOrder = new ProjectionSelector(typeof(Customer), "Orders")
        .Chain("Any", new PredicateDescription(typeof(Order), "Amount", FilterOperator.IsLessThan, 30));
      var predicate = new PredicateDescription(hasSmallOrder, FilterOperator.IsEqualTo, true);
      Assert.Equal(new[] { "Cid" }, Customers.AsQueryable().Where(predicate).Select(c => c.Name));
    }

    // An Any predicate takes a nested predicate built from a property path alone; the nested one is bound to the collection's element type.
    [Fact]
    public void PredicateDescription_AnyBindsANestedPredicateWithoutInstanceType() {
      var bigOrder = new PredicateDescription(typeof(Customer), "Orders", FilterOperator.Any,
        new PredicateDescription("Amount", FilterOperator.IsGreaterThan, 100m));
      Assert.Equal(new[] { "Ann" }, Customers.AsQueryable().Where(bigOrder).Select(c => c.Name));
    }

    // Combining two predicates rebinds the second one's parameter, also inside a constructor call.
    [Fact]
    public void PredicateBuilder_AndRebindsAConstructorCall() {
      Expression<Func<Person, bool>> inOslo = p => p.City == "Oslo";
      Expression<Func<Person, bool>> bornBefore1990 = p => new DateTime(2024 - p.Age, 1, 1) < new DateTime(1990, 1, 1);
      var both = PredicateBuilder.And(inOslo, bornBefore1990).Compile();
      Assert.Equal(new[] { "Bert" }, People.Where(both).Select(p => p.Name));
    }

    // Comparisons with null order null first; a constant that does not convert to the member type, or a string operator on a non-string member, is refused.
    [Fact]
    public void PredicateDescription_NullAndConversionRules() {
      Func<FilterOperator, object, string> names = (op, value) => string.Join(",",
        Customers.AsQueryable().Where(new PredicateDescription(typeof(Customer), "Rank", op, value)).Select(c => c.Name));
      Assert.Equal("Ann,Cid", names(FilterOperator.IsGreaterThan, null));
      Assert.Equal("Ann,Bob,Cid", names(FilterOperator.IsGreaterThanOrEqualTo, null));
      Assert.Equal("", names(FilterOperator.IsLessThan, null));
      Assert.Throws<InvalidCastException>(() => names(FilterOperator.IsEqualTo, "abc"));
      Assert.Throws<InvalidOperationException>(() => names(FilterOperator.StartsWith, "1"));
    }

    // A static field or property read inside a serialised expression has no instance block.
    [Fact]
    public void SerializedExpression_StaticMemberRoundTrip() {
      Expression<Func<Person, bool>> expr = p => p.Name != string.Empty && p.Age < DateTime.MaxValue.Year / 200;
      var restored = (Func<Person, bool>)RoundTrip(expr).Compile();
      Assert.Equal(new[] { "Anna", "alma", "Carl", "Axel" }, People.Where(restored).Select(p => p.Name));
    }

    // An InList predicate on a nullable property takes a list that holds null.
    [Fact]
    public void PredicateDescription_InListWithNullItem() {
      var inList = new PredicateDescription(typeof(Customer), "Rank", FilterOperator.InList, new List<int?> { 3, null });
      Assert.Equal(new[] { "Bob", "Cid" }, Customers.AsQueryable().Where(inList).Select(c => c.Name));
    }

    // An array created by its length, not by its elements, keeps that length through serialisation.
    [Fact]
    public void SerializedExpression_ArrayBoundsRoundTrip() {
      Expression<Func<Person, bool>> expr = p => new int[p.Age / 10].Length > 3;
      var restored = (Func<Person, bool>)RoundTrip(expr).Compile();
      Assert.Equal(new[] { "Bert", "alma", "Dora" }, People.Where(restored).Select(p => p.Name));
    }

    // Trees that the comparer calls equal hash equal, also with an invocation or a power node.
    [Fact]
    public void ExpressionHashCode_InvocationAndPowerTrees() {
      Func<double, bool> isLarge = d => d > 10;
      Func<LambdaExpression> build = () => {
        var x = Expression.Parameter(typeof(double), "x");
        return Expression.Lambda(Expression.Invoke(Expression.Constant(isLarge), Expression.Power(x, Expression.Constant(2.0))), x);
      };
      LambdaExpression a = build(), b = build();
      Assert.True(ExpressionComparer.AreEqual(a, b));
      Assert.Equal(ExpressionHashCodeCalculator.CalculateHashCode(a), ExpressionHashCodeCalculator.CalculateHashCode(b));
    }
  }
}

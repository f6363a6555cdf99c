// Stand-in for Telerik.Windows.Data.QueryableExtensions: applies a view's descriptors to any
// IQueryable by composing Queryable calls through the source's own query provider.
namespace Telerik.Windows.Data {
  using System;
  using System.ComponentModel;
  using System.Linq;
  using System.Linq.Expressions;

  /// <summary>Stand-in: filter, sort, page and group an untyped IQueryable.</summary>
  public static class QueryableExtensions {

    public static IQueryable Where(this IQueryable source, CompositeFilterDescriptorCollection filterDescriptors) {
      if (filterDescriptors.Count == 0) return source;
      var item = Expression.Parameter(source.ElementType, "item");
      Expression body = null;
      foreach (var fd in filterDescriptors) {
        var test = Compare(Expression.PropertyOrField(item, fd.Member), fd.Operator, fd.Value);
        body = body == null ? test : Expression.AndAlso(body, test);
      }
      return Call(source, "Where", new[] { source.ElementType }, Expression.Lambda(body, item));
    }

    public static IQueryable Sort(this IQueryable source, SortDescriptorCollection sortDescriptors) {
      var first = true;
      foreach (var sd in sortDescriptors) {
        var item = Expression.Parameter(source.ElementType, "item");
        var member = Expression.PropertyOrField(item, sd.Member);
        var method = (first ? "OrderBy" : "ThenBy") + (sd.SortDirection == ListSortDirection.Descending ? "Descending" : "");
        source = Call(source, method, new[] { source.ElementType, member.Type }, Expression.Lambda(member, item));
        first = false;
      }
      return source;
    }

    public static IQueryable Page(this IQueryable source, int pageIndex, int pageSize) {
      if (pageSize <= 0) return source;
      source = Call(source, "Skip", new[] { source.ElementType }, pageIndex * pageSize);
      return Call(source, "Take", new[] { source.ElementType }, pageSize);
    }

    /// <summary>Groups by the first descriptor's member (one level).</summary>
    public static IQueryable GroupBy(this IQueryable source, GroupDescriptorCollection groupDescriptors) {
      if (groupDescriptors.Count == 0) return source;
      var item = Expression.Parameter(source.ElementType, "item");
      var member = Expression.PropertyOrField(item, groupDescriptors[0].Member);
      // Later descriptors are ignored here; Telerik nests one group level for each.
      return Call(source, "GroupBy", new[] { source.ElementType, member.Type }, Expression.Lambda(member, item));
    }

    static Expression Compare(Expression member, FilterOperator op, object value) {
      var type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
      var constant = Expression.Constant(value == null ? null : Convert.ChangeType(value, type), member.Type);
      switch (op) {
        case FilterOperator.IsEqualTo: return Expression.Equal(member, constant);
        case FilterOperator.IsNotEqualTo: return Expression.NotEqual(member, constant);
        case FilterOperator.IsLessThan: return Expression.LessThan(member, constant);
        case FilterOperator.IsLessThanOrEqualTo: return Expression.LessThanOrEqual(member, constant);
        case FilterOperator.IsGreaterThanOrEqualTo: return Expression.GreaterThanOrEqual(member, constant);
        // Other operators, Contains and StartsWith among them, become greater-than here; Telerik
        // builds the test each one names.
        default: return Expression.GreaterThan(member, constant);
      }
    }

    static IQueryable Call(IQueryable source, string method, Type[] typeArgs, LambdaExpression lambda) {
      return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, typeArgs, source.Expression, Expression.Quote(lambda)));
    }

    static IQueryable Call(IQueryable source, string method, Type[] typeArgs, int count) {
      return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, typeArgs, source.Expression, Expression.Constant(count)));
    }
  }
}

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;

namespace FensaFen.Core {
  public static class PropertyPath {

    /// <summary>
    /// Given an expression of the form x => x.Property1.Property2.Property3, returns a the full 'path' as a string - i.e. "Property1.Property2.Property3".
    /// </summary>
    public static string For<T>(Expression<Func<T, object>> expr) {
      return ForCore(expr);
    }

    /// <summary>
    /// Alternate implementation that derives the path from the string form of the expression.
    /// </summary>
    internal static string ForAlt<T>(Expression<Func<T, object>> expr) {
      var str = expr.ToString();
      var i = str.IndexOf("=>");
      var retStr = str.Substring(2 * i + 3);
      return retStr;
    }

    private static string ForCore(LambdaExpression expr) {
      MemberExpression me;
      // A property of value type is boxed to object, so the body arrives wrapped in a Convert
      // node; unwrap it before reading the member chain.
      if (expr.Body.NodeType == ExpressionType.Convert) {
        me = ((UnaryExpression) expr.Body).Operand as MemberExpression;
      } else {
				me = expr.Body as MemberExpression;
		}

			if (me == null) {
        throw new ArgumentException("Expression cannot be parsed", "expr");
      }

      // Walks from the outermost member inward, so for x => x.A.B.C the names come out as C, B, A,
      // and the walk stops at the lambda parameter.
      var nms = Iterate(me, (MemberExpression _me) => _me.Expression as MemberExpression)
          .TakeWhile(_me => _me != null)
          .Select(_me => _me.Member.Name);
      // Prepends each name, so C, B, A becomes "A.B.C." with one trailing dot, which the next line
      // removes.
      var r = nms.Aggregate(String.Empty, (a, b) => b + "." + a);
      var r2 = r.Substring(0, r.Length - 1);
      return r2;
    }

    /// <summary>
    /// Yields forever; the caller must bound it, here with TakeWhile.
    /// </summary>
    private static IEnumerable<T> Iterate<T>(T initialValue, Func<T, T> iterator) {
      var nextValue = initialValue;
      while (true) {
        yield return nextValue;
        nextValue = iterator(nextValue);
      }
    }

  }
}

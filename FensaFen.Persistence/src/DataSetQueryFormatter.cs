/*
 * Turns a column name, an EntityQueryOp and a value into a filter string in the DataColumn
 * expression syntax used by DataTable.Select. FormatQueryClause branches on the operator. The
 * pattern operators escape wildcard characters and then add %. Between recurses into a GE and an
 * LE clause. In and the two null checks build their own forms, and every other operator joins the
 * column name, the operator's Value text and a formatted literal. The private FormatValue
 * overloads choose a literal form from the value's runtime type.
 */
using System;
using System.Data;
using System.Globalization;
using System.Collections;
using System.Data.SqlTypes;

namespace FensaFen.Persistence
{
  public class DataSetQueryFormatter
  {
    public static DataSetQueryFormatter Instance = new DataSetQueryFormatter();
    private DataSetQueryFormatter() {}

    private const string LikePercent = "%";
    private const string LikeUnderscore = "_";
    private const string ByteArrayNotSupportedExceptionMsg = "DataTable.Select() does not support byte array comparisons. RdbQuery cannot perform operations on byte arrays.  Use PassthruRdbQuery as an alternative.";
    private const string InvalidOperationExceptionMsg = "The EntityQueryClause.ColumnDataType property must be defined when using an '{0}'.";
    /// <summary>
    /// A clause that matches no row, returned for an empty In list so that no empty parentheses are
    /// written.
    /// </summary>
    private const string FalseClause = "(1 = 0)";


    public string FormatQueryClause(string pColumnName, EntityQueryOp pOperator, object pValue)
    {
      // Passes no column type, so the byte-array check never fires and IsNull or IsNotNull throw.
      return FormatQueryClause(pColumnName, (System.Type) null, pOperator, pValue);
    }

    public string FormatQueryClause(string pColumnName, System.Type pColumnDataType, EntityQueryOp pOperator, object pValue)
    {
      // Byte arrays are rejected before any operator is looked at.
      if (pColumnDataType == typeof (byte[]))
        throw new NotSupportedException(ByteArrayNotSupportedExceptionMsg);
    
      String s = string.Empty;

      if (pOperator == EntityQueryOp.StartsWith)
      {
        // Example: StartsWith with ab_c escapes to ab[_]c, then becomes the literal 'ab[_]c%'.
        s = EscapeLike((string)pValue);
        s = FormatValue(s + LikePercent);
      }
      else if (pOperator == EntityQueryOp.EndsWith)
      {
        s = EscapeLike((string)pValue);
        s = FormatValue(LikePercent + s);
      }
      else if (pOperator == EntityQueryOp.Contains)
      {
        s = EscapeLike((string)pValue);
        s = FormatValue(LikePercent + s + LikePercent);
      }
      else if (pOperator == EntityQueryOp.Like)
        s = FormatValue((string) pValue);
      else if (pOperator == EntityQueryOp.Between)
      {
        // The values are copied and sorted so that the smaller bound comes first; for {10, 3} this
        // gives a GE clause on 3 and an LE clause on 10. Only the first two elements are used, and
        // the elements must be mutually comparable for Sort.
        ArrayList values = new ArrayList((ICollection) pValue);
        values.Sort();
        return "(" + FormatQueryClause(pColumnName, pColumnDataType, EntityQueryOp.GE, values[0]) + " and " + 
          FormatQueryClause(pColumnName, pColumnDataType, EntityQueryOp.LE, values[1]) + ")";
      }
      else if (pOperator == EntityQueryOp.In)
      {
        // An empty collection yields FalseClause instead of an empty list.
        if (((ICollection) pValue).Count == 0)
          return FalseClause;
        s = FormatInClause((ICollection) pValue);
      }
      else if (pOperator == EntityQueryOp.IsNull)
      {
	// The column is converted to string, or to Guid for Guid columns, and IsNull substitutes the
	// text [null] for a null, which is then compared with the same text.
	string dataTypeName = "'System.String'";
        if (pColumnDataType == null)
          throw new InvalidOperationException("The EntityQueryClause.ColumnDataType property must be defined when using an '" + pOperator.DisplayName + "'.");

        if (pColumnDataType == typeof(Guid))
        {
          dataTypeName = "'System.Guid'";
        }
	string columnConvert = "Convert(" + pColumnName + ", " + dataTypeName + ")";
        return "IsNull(" + columnConvert + ", '[null]') = '[null]'";
      }
      else if (pOperator == EntityQueryOp.IsNotNull)
      {
	string dataTypeName = "'System.String'";
        if (pColumnDataType == null)
          throw new InvalidOperationException("The EntityQueryClause.ColumnDataType property must be defined when using an '" + pOperator.DisplayName + "'.");

        if (pColumnDataType == typeof(Guid))
        {
          dataTypeName = "'System.Guid'";
        }
	string columnConvert = "Convert(" + pColumnName + ", " + dataTypeName + ")";
        // Same expression as IsNull, negated with Not.
        return "Not IsNull(" + columnConvert + ", '[null]') = '[null]'";
      }
      else
        s = FormatValue(pValue);

      // No spaces are added here, so any spacing must come from the operator's Value text.
      return pColumnName + pOperator.Value + s;
    }

    private static string FormatInClause(ICollection pValues)
    {
      string[] values = new string[pValues.Count];

      int i = 0;
      foreach (object value in pValues)
        values[i++] = FormatValue(value);

      // Example: {"a", "b'c"} becomes ('a', 'b''c').
      return "(" + string.Join(", ", values) + ")";
    }

    private static string FormatValue(object pValue)
    {
      // The casts select the typed overloads at compile time; without them the call would recurse
      // back into this object overload.
      if (pValue is string)
        return FormatValue((string)pValue);
      if (pValue is DateTime)
        return FormatValue((DateTime)pValue);
      if (pValue is bool)
        return FormatValue((bool)pValue);
      if (pValue is Guid)
        return FormatValue((Guid)pValue);
      if (pValue is EntityColumn)
        return FormatValue((EntityColumn)pValue);

      // Invariant culture keeps the decimal point as '.', so 1.5 is written as 1.5 in every
      // locale.
      CultureInfo ci = CultureInfo.InvariantCulture;
      if (pValue is int)
        return Convert.ToString((int)pValue, ci);
      if (pValue is short)
        return Convert.ToString((short)pValue, ci);
      if (pValue is long)
        return Convert.ToString((long)pValue, ci);
      if (pValue is double)
        return Convert.ToString((double)pValue, ci);
      if (pValue is float)
        return Convert.ToString((float)pValue, ci);
      if (pValue is decimal)
        return Convert.ToString((decimal)pValue, ci);

      return pValue.ToString();
    }

    private static string FormatValue(Guid pValue)
    {
      // Guids are wrapped in a convert call so that they compare as Guid values rather than as
      // strings.
      return "convert('" + pValue.ToString() + "', System.Guid)";
    }

    /// <summary>
    /// Example: O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string FormatValue(string pValue)
    {
      // Escape every single quote character with a single quote - "'" -> "''"
      return "'" + pValue.Replace("'", "''") + "'";
    }


    private static string FormatValue(DateTime pValue)
    {
      // Format is based on the plugin's DateTimeFormatInfo.InvariantInfo
      // Refer to http://msdn.microsoft.com/library/en-us/cpref/html/frlrfSystemGlobalizationDateTimeFormatInfoClassTopic.asp
      if (pValue.TimeOfDay.Ticks == 0)
        return "'" + pValue.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo) + "'";
      // Ticks modulo TicksPerSecond is zero when there is no sub-second part, so the shorter
      // format loses nothing.
      if ((pValue.TimeOfDay.Ticks % TimeSpan.TicksPerSecond) == 0)
        return "'" + pValue.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo) + "'";
      // Seven fractional digits keep the full tick precision.
      return "'" + pValue.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", DateTimeFormatInfo.InvariantInfo) + "'";

    }

    private static string FormatValue(bool pValue)
    {
      // Booleans are written as true and false.
      return pValue ? "true" : "false";
    }

    /// <summary>
    /// Writes the bare column name, so the clause compares two columns instead of a column and a
    /// literal.
    /// </summary>
    private static string FormatValue(EntityColumn pColumn)
    {
      return pColumn.ColumnName;
    }

    /// <summary>
    /// '[' is replaced first; otherwise the brackets added by the later replacements would be
    /// escaped again. Example: 50% becomes 50[%].
    /// </summary>
    private static string EscapeLike(string pValue)
    {
      // escape the filter chars... '[' '%' '*' '_'
      return pValue
        .Replace("[", "[[]")
        .Replace(LikePercent, "[" + LikePercent + "]")
        .Replace("*", "[*]")
        .Replace(LikeUnderscore, "[" + LikeUnderscore + "]");
    }

  }
}

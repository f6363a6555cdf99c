using System;

namespace FensaFen.UI
{
  [System.ComponentModel.TypeConverter(typeof(ConverterTypeConverter))]
  public class BooleanConverter : DataConverter
  {
    /// <summary>
    /// Constructs a default BooleanConverter. Sets the 
    /// DataType = typeof(bool) and Editability = Optional.
    /// </summary>
    public BooleanConverter()
      : this(Editability.Optional)
    {
    }

    /// <summary>
    /// Constructs a BooleanConverter with the desired Editability.  
    /// By default, the DataType = typeof(bool).
    /// </summary>
    /// <param name="pEditability"></param>
    public BooleanConverter(Editability pEditability) : base(typeof(bool), pEditability) { }
    
    /// <summary>
    /// Parses pValue into the given type, specified by pDesiredType.
    /// </summary>
    /// <param name="pDesiredType">Target type for the parsed value.
    /// typeof(bool) is used if this parameter is typeof(object).
    /// Returns false if pValue is null and pDesiredType == typeof(bool).
    /// </param>
    /// <param name="pValue">Value to be parsed.</param>
    /// <returns>Parsed value as type of pDesiredType.</returns>
    protected override object ParseCore(Type pDesiredType, object pValue)
    {
      // A null value bound to a bool target becomes false so a check box never receives null.
      if (IsNull(pValue) && pDesiredType == typeof(bool)) return false;
      if (pDesiredType == typeof(object))
      {
        // For an untyped target null passes through unchanged, so a nullable column keeps its
        // null.
        if (IsNull(pValue)) return null;
        // An untyped target is treated as bool, so the base parse always has a concrete type.
        return base.ParseCore(typeof(bool), pValue);
      }
      else
        return base.ParseCore(pDesiredType, pValue);
    }

    /// <summary>
    /// Formats the given value to the given type.
    /// </summary>
    /// <param name="pDesiredType">Target type for the formatted value.
    /// typeof(bool) is used if this parameter is typeof(object).
    /// Returns false if pValue is null and pDesiredType == typeof(bool).</param>
    /// <param name="pValue">Value to be formatted.</param>
    /// <returns>Formatted value as type of pDesiredType.</returns>
    protected override object FormatCore(Type pDesiredType, object pValue)
    {
      // Mirrors ParseCore: null shown in a bool target appears as false.
      if (IsNull(pValue) && pDesiredType == typeof(bool))
        return false;
      if (pDesiredType == typeof(object))
      {
        // An untyped target keeps null rather than showing false, matching ParseCore.
        if (IsNull(pValue)) return null;
        return base.FormatCore(typeof(bool), pValue);
      }
      else
        return base.FormatCore(pDesiredType, pValue);
    }
  }
}

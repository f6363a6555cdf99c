using System;

namespace FensaFen.UI
{
  [System.ComponentModel.TypeConverter(typeof(ConverterTypeConverter))]
  public class DateConverter : DataConverter
  {
    /// <summary>
    /// The minimum date allowed by SQL Server.
    /// </summary>
    public static readonly DateTime MinSqlDate = new DateTime(1753, 1, 1);

    /// <summary>
    /// Set only by the constructors and FormatString; formatting strings reads it directly.
    /// </summary>
    private string mFormat;

    /// <summary>
    /// Constructs a default DateConverter.  Uses a FormatString of "d" and
    /// a Editability of Optional.
    /// </summary>
    public DateConverter()
      : this(Editability.Optional, "d")
    {
    }

    /// <summary>
    /// Constructs a DateConverter with the given FormatString.  
    /// </summary>
    /// <param name="pFormat">Format string.  Uses the ToString(string format)
    /// method in the DateTime struct.</param>
    public DateConverter(string pFormat)
      : this(Editability.Optional, pFormat)
    {
    }

    /// <summary>
    /// Constructs a DateConverter with the given Editability.  
    /// By default the FormatString is "d".
    /// </summary>
    /// <param name="pEditability"></param>
    public DateConverter(Editability pEditability)
      : this(pEditability, "d")
    {
    }

    /// <summary>
    /// Constructs a DateConverter with the given Editability and FormatString.
    /// </summary>
    /// <param name="pEditability">Initial editability</param>
    /// <param name="pFormat">Format string.  Uses the ToString(string format)
    /// method in the DateTime struct.</param>
    public DateConverter(Editability pEditability, string pFormat)
      : base(typeof(DateTime), pEditability)
    {
      mFormat = pFormat;
    }

    /// <summary>
    /// Format string used to format the date.
    /// </summary>
    /// <value>Default value = "d".</value>
    [System.ComponentModel.DefaultValue("d")]
    [System.ComponentModel.Description("Format string used to format the date.")]
    public string FormatString
    {
      get { return mFormat; }
      set
      {
        if (mFormat != value)
        {
          mFormat = value;
          OnPropertyChanged("FormatString");
        }
      }
    }

    protected override object ParseCore(Type pDesiredType, object pValue)
    {
      // Sentinel dates are turned into null before the base parse, so DateTime.MinValue is stored
      // as no value.
      pValue = ParseSentinelDates(pValue);

      return base.ParseCore(pDesiredType, pValue);
    }

    protected override void ValidateCore(object pValue)
    {
      base.ValidateCore(pValue);

      // Only dates at or before MinSqlDate are rejected, so exactly 1/1/1753 also fails although
      // the message says greater than.
      if (((pValue is DateTime) && (pValue != null)) || ((pValue is DateTime?)  && (pValue != null)))
        if ((DateTime)pValue <= DateConverter.MinSqlDate)
          throw new ConverterException("Date must be greater than " + DateConverter.MinSqlDate.ToShortDateString());
    }


    /// <summary>
    /// Formats the given value to the given type.
    /// </summary>
    /// <param name="pDesiredType">Target type for the formatted value.
    /// If this parameter is typeof(string), a null value is formatted as
    /// string.Empty and a date is formatted with FormatString.</param>
    /// <param name="pValue">Value to be formatted.</param>
    /// <returns>Formatted value as type of pDesiredType.</returns>
    protected override object FormatCore(Type pDesiredType, object pValue)
    {
      if (pDesiredType == typeof(string))
      {
        if (IsNull(pValue))
          return string.Empty;

        // Any other value bound to a string target falls through to the base formatter.
        if ((pValue is DateTime) || (pValue is DateTime?))
          return ((DateTime)pValue).ToString(mFormat);
      }
      return base.FormatCore(pDesiredType, pValue);
    }

    private object ParseSentinelDates(object pValue)
    {
      if (((pValue is DateTime) && (pValue != null)) || ((pValue is DateTime?) && (pValue != null)))
      {
        // DateTime.MinValue, the default of an unset DateTime, means empty.
        if (((DateTime)pValue) == DateTime.MinValue)
          pValue = null;
      }
      else if (pValue is string)
      {
        // Matches only the current culture's default ToString of MinValue, the text a bound empty
        // date shows.
        if (((string)pValue) == DateTime.MinValue.ToString())
          pValue = null;
      }
      return pValue;
    }

  }
}

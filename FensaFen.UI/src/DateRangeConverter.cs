/*
 * Adds an inclusive date-range check to the date converter. After the base validation, a DateTime
 * outside MinDate..MaxDate raises a BadData ConverterException. The bounds default to the base
 * class's minimum SQL date and the last day of year 9998. Each setter raises a property-change
 * notification only when the value actually differs.
 */
using System;

namespace FensaFen.UI
{
  [System.ComponentModel.TypeConverter(typeof(ConverterTypeConverter))]
  public class DateRangeConverter : DateConverter
  {
    private DateTime mMinDate = DateConverter.MinSqlDate;
    private DateTime mMaxDate = new DateTime(9998, 12, 31);

    /// <summary>
    /// Chains to the base parameterless constructor, so FormatString is "d" and Editability is
    /// Optional.
    /// </summary>
    public DateRangeConverter()
    {
    }

    public DateRangeConverter(string pFormat) : base(pFormat) { }
    public DateRangeConverter(Editability pEditability) : base(pEditability) { }
    public DateRangeConverter(Editability pEditability, string pFormat) : base(pEditability, pFormat) { }

    /// <summary>
    /// Minimum allowable date.
    /// </summary>
    /// <value>Default value = MinSqlDate (1/1/1753).</value>
    [System.ComponentModel.Description("Minimum allowable date.")]
    public DateTime MinDate
    {
      get { return mMinDate; }
      set
      {
        if (mMinDate != value)
        {
          mMinDate = value;
          OnPropertyChanged("MinDate");
        }
      }
    }

    /// <summary>
    /// Maximum allowable date.
    /// </summary>
    /// <value>Default value = 12/31/9998.</value>
    [System.ComponentModel.Description("Maximum allowable date.")]
    public DateTime MaxDate
    {
      get { return mMaxDate; }
      set
      {
        if (mMaxDate != value)
        {
          mMaxDate = value;
          OnPropertyChanged("MaxDate");
        }
      }
    }

    protected override void ValidateCore(object pValue)
    {
      // The base check already rejects any date on or before MinSqlDate. With the default MinDate,
      // a value equal to it fails there before reaching the range test below.
      base.ValidateCore(pValue);

      if (pValue is DateTime)
      {
        DateTime date = (DateTime)pValue;
        // Both bounds are inclusive: a date equal to MinDate or MaxDate passes.
        if (date < MinDate)
          throw new ConverterException("Value must be greater than or equal to " + MinDate.ToShortDateString(),
            ConverterCategory.BadData);
        if (date > MaxDate)
          throw new ConverterException("Value must be less than or equal to " + MaxDate.ToShortDateString(),
            ConverterCategory.BadData);
      }
    }
  }
}

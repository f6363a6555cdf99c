/*
 * Defines a placeholder converter typed as object that reports it can neither parse nor format.
 * ParseCore and FormatCore throw NotSupportedException if they are ever reached. The class is
 * sealed.
 */
using System;

namespace FensaFen.UI
{
  [System.ComponentModel.TypeConverter(typeof(ConverterTypeConverter))]
  public sealed class DefaultConverter : DataConverter
  {
    /// <summary>
    /// DataType = typeof(object)
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public override Type DataType
    {
      get { return base.DataType; }
    }

    /// <summary>
    /// CanParse = false
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public override bool CanParse
    {
      get { return false; }
    }

    /// <summary>
    /// CanFormat = false
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public override bool CanFormat
    {
      get { return false; }
    }

    /// <summary>
    /// Constructs a default DefaultConverter with Editability.Optional. 
    /// </summary>
    public DefaultConverter() : this(Editability.Optional) { }
    /// <summary>
    /// Passing typeof(object) here fixes DataType, because the overriding property only returns the
    /// base value.
    /// </summary>
    public DefaultConverter(Editability pEditability) : base(typeof(object), pEditability) { }

    protected override object ParseCore(Type pDesiredType, object pValue)
    {
      throw new NotSupportedException();
    }

    protected override object FormatCore(Type pDesiredType, object pValue)
    {
      throw new NotSupportedException();
    }
  }
}

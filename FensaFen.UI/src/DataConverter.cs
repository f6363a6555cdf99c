using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.Util;

namespace FensaFen.UI {
  #region ConverterException
  /// <summary>
  /// Exception class thrown by IDataConverters.
  /// </summary>
  [Serializable()]
  public class ConverterException : FensaFenException {
    private ConverterCategory mCategory;

    /// <summary>
    /// Reason for the ConverterException
    /// (default = ConvertCategory.BadData).
    /// </summary>
    public ConverterCategory Category {
      get { return mCategory; }
      set { mCategory = value; }
    }

    /// <summary>
    /// Constructs a ConverterException with ConverterCategory.BadData.
    /// </summary>
    /// <param name="pMessage">Error message.</param>
    public ConverterException (string pMessage)
      : this(ConverterCategory.BadData, pMessage) {}

    /// <summary>
    /// Constructs a ConverterException with ConverterCategory.BadData.
    /// using a composite format string and parameters.
    /// </summary>
    /// <param name="pMessage">Error message.</param>
    /// <param name="pMessageArgs">Error message arguments.</param>
    public ConverterException (string pMessage, params object[] pMessageArgs)
      : this(ConverterCategory.BadData, pMessage, pMessageArgs) {}

    /// <summary>
    /// Constructs a ConverterException with the specified category.
    /// </summary>
    /// <param name="pCategory">Converter category.</param>
    /// <param name="pMessage">Error message.</param>
    public ConverterException(ConverterCategory pCategory, string pMessage) : base(pMessage) { mCategory = pCategory; }

    /// <summary>
    /// Constructors a ConverterException with the specified category
    /// using a composite format string and parameters.
    /// </summary>
    /// <param name="pCategory">Converter category.</param>
    /// <param name="pMessage">Error message.</param>
    /// <param name="pMessageArgs">Error message arguments.</param>
    public ConverterException (ConverterCategory pCategory, string pMessage, params object[] pMessageArgs) : base(pMessage, pMessageArgs) { mCategory = pCategory; }
  }
  #endregion

  /// <summary>
  /// Provides a base implementation of an IDataConverter.
  /// </summary>
  [TypeConverter(typeof(ConverterTypeConverter))]
  public class DataConverter : IDataConverter, INotifyPropertyChanged, ICloneable {
    /// <summary>
    /// Occurs when the user changes the value in a surface control.
    /// Can be used to implement custom validation logic.
    /// </summary>
    public event EventHandler<ValidatingEventArgs> Validating;

    #region Fields
    /// <summary>
    /// The data type that this converter converts to/from.
    /// </summary>
    protected Type mDataType;

    private Editability mEditability;

    /// <exclude/>
    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Properties
    /// <summary>
    /// Whether the field's data is required.
    /// </summary>
    protected bool IsRequired { get { return mEditability == Editability.Required; } }

    #endregion

    #region Properties (public instance)

    /// <summary>
    /// Data type that this converter works with.
    /// </summary>
    [Description("Data type that this converter works with.")]
    public virtual Type DataType { get { return mDataType; } }

    /// <summary>
    /// Editability of the data field.
    /// </summary>
    [Description("Editability of the data field.")]
    [DefaultValue(Editability.Optional)]
    public virtual Editability Editability {
      get { return mEditability; }
      set {
        // PropertyChanged is raised only on an actual change. Assigning the same value again
        // notifies nobody.
        if (mEditability != value) {
          mEditability = value;
          OnPropertyChanged("Editability");
        }
      }
    }

    /// <summary>
    /// Whether the field's data is editable (i.e., Editability == Optional or
    /// Required).
    /// </summary>
    [Browsable(false)]
    public bool IsEditable { get { return EditabilityFns.IsEditable(Editability); } }

    /// <summary>
    /// Whether the converter provides support for parsing or converting a value.
    /// </summary>
    [Browsable(false)]
    public virtual bool CanParse { get { return true; } }

    /// <summary>
    /// Whether the converter provides support for formatting or converting a value.
    /// </summary>
    [Browsable(false)]
    public virtual bool CanFormat { get { return true; } }

    #endregion

    #region Properties (public static)
    /// <summary>
    /// Returns a converter for a optional string field.
    /// </summary>
    public static IDataConverter OptionalField {
      // Every static converter property builds a new instance on each get. Changing the
      // Editability of one returned converter never affects another caller.
      get { return new DataConverter(typeof(string), Editability.Optional); }
    }

    /// <summary>
    /// Returns a converter for a required string field.
    /// </summary>
    public static IDataConverter RequiredField {
      get { return new DataConverter(typeof(string), Editability.Required); }
    }

    /// <summary>
    /// Returns a converter for a ReadOnly string field.
    /// </summary>
    public static IDataConverter ReadOnlyField {
      get { return new DataConverter(typeof(string), Editability.ReadOnly); }
    }

    /// <summary>
    /// Returns a converter for a Disabled string field.
    /// </summary>
    public static IDataConverter DisabledField {
      get { return new DataConverter(typeof(string), Editability.Disabled); }
    }

    /// <summary>
    /// Returns a converter for a optional string.
    /// </summary>
    public static IDataConverter OptionalString { get { return new TextConverter(Editability.Optional); } }

    /// <summary>
    /// Returns a converter for a required string.
    /// </summary>
    public static IDataConverter RequiredString {get {return new TextConverter(Editability.Required);}}

    /// <summary>
    /// Returns a converter for a read-only string.
    /// </summary>
    public static IDataConverter ReadOnlyString {get {return new TextConverter(Editability.ReadOnly);}}

    /// <summary>
    /// Returns a converter for a disabled string.
    /// </summary>
    public static IDataConverter DisabledString {get {return new TextConverter(Editability.Disabled);}}

    /// <summary>
    /// Returns a converter for an optional DateTime.
    /// </summary>
    public static IDataConverter OptionalDate {get {return CreateDateConverter(Editability.Optional);}}
    /// <summary>
    /// Returns a converter for a required DateTime.
    /// </summary>
    public static IDataConverter RequiredDate {get {return CreateDateConverter(Editability.Required);}}
    /// <summary>
    /// Returns a converter for a read-only DateTime.
    /// </summary>
    public static IDataConverter ReadOnlyDate {get {return CreateDateConverter(Editability.ReadOnly);}}
    /// <summary>
    /// Returns a converter for a disabled DateTime.
    /// </summary>
    public static IDataConverter DisabledDate {get {return CreateDateConverter(Editability.Disabled);}}

    /// <summary>
    /// Returns a converter for an optional DateTime.
    /// </summary>
    public static IDataConverter OptionalDateTime {get {return CreateDateTimeConverter(Editability.Optional);}}
    /// <summary>
    /// Returns a converter for a required DateTime.
    /// </summary>
    public static IDataConverter RequiredDateTime {get {return CreateDateTimeConverter(Editability.Required);}}
    /// <summary>
    /// Returns a converter for a read-only DateTime.
    /// </summary>
    public static IDataConverter ReadOnlyDateTime {get {return CreateDateTimeConverter(Editability.ReadOnly);}}
    /// <summary>
    /// Returns a converter for a disabled DateTime.
    /// </summary>
    public static IDataConverter DisabledDateTime {get {return CreateDateTimeConverter(Editability.Disabled);}}

    /// <summary>
    /// Returns a converter for an optional integer.
    /// </summary>
    public static IDataConverter OptionalInteger { get { return CreateIntConverter(Editability.Optional, typeof(int)); } }
    /// <summary>
    /// Returns a converter for a required integer.
    /// </summary>
    public static IDataConverter RequiredInteger { get { return CreateIntConverter(Editability.Required, typeof(int)); } }
    /// <summary>
    /// Returns a converter for a read-only integer.
    /// </summary>
    public static IDataConverter ReadOnlyInteger { get { return CreateIntConverter(Editability.ReadOnly, typeof(int)); } }
    /// <summary>
    /// Returns a converter for a disabled integer.
    /// </summary>
    public static IDataConverter DisabledInteger { get { return CreateIntConverter(Editability.Disabled, typeof(int)); } }

    /// <summary>
    /// Returns a converter for an optional short.
    /// </summary>
    public static IDataConverter OptionalShort { get { return CreateIntConverter(Editability.Optional, typeof(short)); } }
    /// <summary>
    /// Returns a converter for a required short.
    /// </summary>
    public static IDataConverter RequiredShort { get { return CreateIntConverter(Editability.Required, typeof(short)); } }
    /// <summary>
    /// Returns a converter for a read-only short.
    /// </summary>
    public static IDataConverter ReadOnlyShort { get { return CreateIntConverter(Editability.ReadOnly, typeof(short)); } }
    /// <summary>
    /// Returns a converter for a disabled short.
    /// </summary>
    public static IDataConverter DisabledShort { get { return CreateIntConverter(Editability.Disabled, typeof(short)); } }

    /// <summary>
    /// Returns a converter for an optional long.
    /// </summary>
    public static IDataConverter OptionalLong { get { return CreateIntConverter(Editability.Optional, typeof(long)); } }
    /// <summary>
    /// Returns a converter for a required long.
    /// </summary>
    public static IDataConverter RequiredLong { get { return CreateIntConverter(Editability.Required, typeof(long)); } }
    /// <summary>
    /// Returns a converter for a read-only long.
    /// </summary>
    public static IDataConverter ReadOnlyLong { get { return CreateIntConverter(Editability.ReadOnly, typeof(long)); } }
    /// <summary>
    /// Returns a converter for a disabled long.
    /// </summary>
    public static IDataConverter DisabledLong { get { return CreateIntConverter(Editability.Disabled, typeof(long)); } }

    /// <summary>
    /// Returns a converter for an optional float.
    /// </summary>
    public static IDataConverter OptionalFloat { get { return CreateFloatConverter(Editability.Optional, typeof(float)); } }
    /// <summary>
    /// Returns a converter for a required float.
    /// </summary>
    public static IDataConverter RequiredFloat { get { return CreateFloatConverter(Editability.Required, typeof(float)); } }
    /// <summary>
    /// Returns a converter for a read-only float.
    /// </summary>
    public static IDataConverter ReadOnlyFloat { get { return CreateFloatConverter(Editability.ReadOnly, typeof(float)); } }
    /// <summary>
    /// Returns a converter for a disabled float.
    /// </summary>
    public static IDataConverter DisabledFloat { get { return CreateFloatConverter(Editability.Disabled, typeof(float)); } }

    /// <summary>
    /// Returns a converter for an optional double.
    /// </summary>
    public static IDataConverter OptionalDouble { get { return CreateFloatConverter(Editability.Optional, typeof(double)); } }
    /// <summary>
    /// Returns a converter for a required double.
    /// </summary>
    public static IDataConverter RequiredDouble { get { return CreateFloatConverter(Editability.Required, typeof(double)); } }
    /// <summary>
    /// Returns a converter for a read-only double.
    /// </summary>
    public static IDataConverter ReadOnlyDouble { get { return CreateFloatConverter(Editability.ReadOnly, typeof(double)); } }
    /// <summary>
    /// Returns a converter for a disabled double.
    /// </summary>
    public static IDataConverter DisabledDouble { get { return CreateFloatConverter(Editability.Disabled, typeof(double)); } }

    /// <summary>
    /// Returns a converter for an optional decimal.
    /// </summary>
    public static IDataConverter OptionalDecimal { get { return CreateDecimalConverter(Editability.Optional); } }
    /// <summary>
    /// Returns a converter for a required decimal.
    /// </summary>
    public static IDataConverter RequiredDecimal { get { return CreateDecimalConverter(Editability.Required); } }
    /// <summary>
    /// Returns a converter for a read-only decimal.
    /// </summary>
    public static IDataConverter ReadOnlyDecimal { get { return CreateDecimalConverter(Editability.ReadOnly); } }
    /// <summary>
    /// Returns a converter for a disabled decimal.
    /// </summary>
    public static IDataConverter DisabledDecimal { get { return CreateDecimalConverter(Editability.Disabled); } }

    /// <summary>
    /// Returns a converter for an optional currency.
    /// </summary>
    public static IDataConverter OptionalCurrency { get { return CreateCurrencyConverter(Editability.Optional); } }
    /// <summary>
    /// Returns a converter for a required currency.
    /// </summary>
    public static IDataConverter RequiredCurrency { get { return CreateCurrencyConverter(Editability.Required); } }
    /// <summary>
    /// Returns a converter for a read-only currency.
    /// </summary>
    public static IDataConverter ReadOnlyCurrency { get { return CreateCurrencyConverter(Editability.ReadOnly); } }
    /// <summary>
    /// Returns a converter for a disabled currency.
    /// </summary>
    public static IDataConverter DisabledCurrency { get { return CreateCurrencyConverter(Editability.Disabled); } }

    /// <summary>
    /// Returns a converter for an optional boolean.
    /// </summary>
    public static IDataConverter OptionalBoolean { get { return CreateBooleanConverter(Editability.Optional); } }
    /// <summary>
    /// Returns a converter for a required boolean.
    /// </summary>
    public static IDataConverter RequiredBoolean { get { return CreateBooleanConverter(Editability.Required); } }
    /// <summary>
    /// Returns a converter for a read-only boolean.
    /// </summary>
    public static IDataConverter ReadOnlyBoolean { get { return CreateBooleanConverter(Editability.ReadOnly); } }
    /// <summary>
    /// Returns a converter for a disabled boolean.
    /// </summary>
    public static IDataConverter DisabledBoolean { get { return CreateBooleanConverter(Editability.Disabled); } }

    /// <summary>
    /// Returns a converter for an optional Image.
    /// </summary>
    public static IDataConverter Image { get { return new DataConverter(typeof(Image), Editability.Optional); } }

    /// <summary>
    /// Returns a converter for a disabled Image.
    /// </summary>
    public static IDataConverter DisabledImage { get { return new DataConverter(typeof(Image), Editability.Disabled); } }
    #endregion

    #region Constructors

    /// <summary>
    /// Constructs a DataConverter that has an Editability of
    /// Optional.
    /// </summary>
    /// <overloads>Constructs a DataConverter.</overloads>
    /// <param name="pDataType">Data type.</param>
    public DataConverter (Type pDataType)
      : this (pDataType, Editability.Optional) {}

    /// <summary>
    /// Constructs a DataConverter with the specified Editability.
    /// </summary>
    /// <param name="pDataType">DataType.</param>
    /// <param name="pEditability">Editability.</param>
    public DataConverter (Type pDataType, Editability pEditability) {
      mDataType = pDataType;
      // Editability is set through the virtual property, so an override in a derived class runs
      // here, before the derived constructor body. No PropertyChanged subscriber can exist yet.
      Editability = pEditability;
    }

    /// <summary>
    /// Constructs a DataConverter for use by derived classes.
    /// </summary>
    protected DataConverter () {}

    #endregion

    #region IDataConverter implementation
    /// <summary>
    /// Converts the string into the specified type (e.g., when a control is bound
    /// to a property of an object instance).
    /// </summary>
    /// <param name="pDesiredType">Type to convert value to.</param>
    /// <param name="pValue">Value to convert.</param>
    public object Parse (Type pDesiredType, object pValue) {
      // Validation sees the converted value, not the raw input. ValidateCore runs first, then the
      // Validating handlers, and any exception from either propagates out of Parse.
      object value = ParseCore(pDesiredType, pValue);
      Validate(value);
      return value;
    }

    /// <summary>
    /// Core implementation of the Parse method. This method is called by the
    /// Parse method, which then validates the returned value.
    /// <para>
    /// You should not call this method directly from your application code. Instead
    /// call the Parse method. This method is intended to be overridden in
    /// derived classes to handle parsing custom types.
    /// </para>
    /// Derived class implementations can choose to perform some default handling
    /// when they do not understand the type, e.g.:
    /// <code>
    /// return base.ParseCore(pDesiredType, pValue);
    /// </code>
    /// Or they can just throw a NotSupportedException instead.
    /// <code>
    /// throw new NotSupportedException(
    ///     string.Format("Unable to convert Type:{0} to/from Type:{1}",
    ///                   pDesiredType.Name, mDataType.Name));
    /// </code>
    /// In either case, the method should take care to perform any error handling
    /// as described in the return value and exception information below.
    /// </summary>
    /// <param name="pDesiredType">Type that the returned value should be</param>
    /// <param name="pValue">Value to be converted</param>
    /// <returns>Converted value, which must be of the same type as pDesiredType</returns>
    protected virtual object ParseCore (Type pDesiredType, object pValue) {
      // The required check runs on the raw input before any conversion, so an empty string, null
      // or DBNull in a Required field throws a ConverterException with
      // ConverterCategory.RequiredField before the null handling below can turn it into
      // string.Empty or null.
      ValidateRequiredField(pValue);

      // IsNull also treats a zero-length string as null. Clearing a text box therefore yields
      // string.Empty for a string target, DBNull only when the input itself was DBNull and the
      // target is object, and null for every other target, including object targets fed an empty
      // string.
      if (IsNull(pValue)) {
        // Always handle null values
        if (pDesiredType == typeof(string)) {
          return string.Empty;
        } else if (pDesiredType == typeof(object) && pValue is DBNull) {
          return DBNull.Value;
        } else {
          return null;
        }
      }

      // Nullable targets are unwrapped so that, for example, text bound to an int? property goes
      // through ChangeType to int. The boxed int is accepted where int? is expected.
      Type targetType = TypeFns.GetTypeUnderlyingNullableType(pDesiredType);

      // Always handle IConvertible to IConvertible
      if (pValue is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType)) {
        try {
          // Convert.ChangeType uses the current culture. Any failure is swallowed, so malformed
          // text such as "abc" for an int falls through to the TypeConverter below, and it is that
          // converter's exception that reaches the caller.
          return System.Convert.ChangeType(pValue, targetType);
        } catch {
          // Ignore exception and fall through (unlikely to occur)
        }
      }

      //Try to use the framework to convert type
      TypeConverter converter = TypeDescriptor.GetConverter(targetType);
      // pValue cannot be null here, because every null and DBNull input has already returned
      // above.
      if (converter.CanConvertFrom(pValue.GetType())) {
        return converter.ConvertFrom(pValue);
      }

      // Final attempt: just give back the original value
      return pValue;
    }

    /// <summary>
    /// Converts a value into a string (e.g., when a control needs to set its display
    /// text).
    /// </summary>
    /// <param name="pDesiredType">Type to convert value to.</param>
    /// <param name="pValue">Value to convert.</param>
    public object Format (Type pDesiredType, object pValue) { return FormatCore(pDesiredType, pValue); }

    /// <summary>
    /// Core implementation of the Format method. This method is called by the
    /// Format method.
    /// <para>
    /// You should not call this method directly from your application code. Instead
    /// call the Format method. This method is intended to be overridden in
    /// derived classes to handle formatting of custom types.
    /// </para>
    /// Derived class implementations can choose to perform some default handling
    /// when they do not understand the type, e.g.:
    /// <code>
    /// return base.FormatCore(pDesiredType, pValue);
    /// </code>
    /// Or they can just throw a NotSupportedException instead.
    /// <code>
    /// throw new NotSupportedException(
    ///     string.Format("Unable to convert Type:{0} from Type:{1}",
    ///                   pDesiredType.Name, mDataType.Name));
    /// </code>
    /// In either case, the method should take care to perform any error handling as
    /// described in the return value and exception information below.
    /// </summary>
    /// <param name="pDesiredType">Type that the returned value should be</param>
    /// <param name="pValue">Value to be converted</param>
    /// <returns>Converted value, which must be of the same type as pDesiredType</returns>
    protected virtual object FormatCore (Type pDesiredType, object pValue) {
      // Formatting never applies the required-field check. DBNull and empty strings display as an
      // empty string, or as null for non-string targets.
      if (IsNull(pValue)) {
        // Always handle null values
        return pDesiredType == typeof(string) ? string.Empty : null;
      }

      // Always handle IConvertible to IConvertible
      if (pValue is IConvertible && typeof(IConvertible).IsAssignableFrom(pDesiredType)) {
        try {
          return System.Convert.ChangeType(pValue, pDesiredType);
        } catch {
          // Ignore exception and fall through (unlikely to occur)
        }
      }

      // First try target type conversion
      TypeConverter converter = TypeDescriptor.GetConverter(pDesiredType);
      if (converter.CanConvertFrom(pValue.GetType())) {
        return converter.ConvertFrom(pValue);
      }

      // Fall back to source type conversion
      converter = TypeDescriptor.GetConverter(pValue);
      if (converter.CanConvertTo(pDesiredType)) {
        return converter.ConvertTo(pValue, pDesiredType);
      }

      // Final attempt: just give back the original value
      return pValue;
    }
    #endregion

    #region ICloneable Members

    /// <summary>
    /// Clones this data converter.
    /// </summary>
    /// <returns><c>IDataConverter</c></returns>
    public virtual object Clone() { return base.MemberwiseClone(); }

    #endregion

    #region Public methods

    /// <summary>
    /// Initializes the converter, for the specified Class and PropertPath, setting;
    /// <br/><see cref="DataType"/>
    /// <br/><see cref="Editability"/><br/>
    /// <br/>according to the associated PropertyDescriptor for the specified field.
    /// </summary>
    /// <param name="pClassType">The class type containing the property</param>
    /// <param name="pPropertyPath">The property path of the field</param>
    public void InitializeFrom (Type pClassType, string pPropertyPath) {
      PropertyDescriptor descriptor = PropertyDescriptorFns.GetPropertyDescriptor(pClassType, pPropertyPath);
      // The descriptor is applied first, so the nested-path rule below only downgrades Optional or
      // Required to Disabled. A ReadOnly result from a read-only descriptor is kept.
      InitializeFrom(descriptor);

      // Nested property paths with objects that support IEditable have their editability
      // dictated by their internal state. If their related row is not editable they should be disabled.
      if (ViewDescriptor.IsNestedPropertyPath(pPropertyPath) && IsEditable) Editability = Editability.Disabled;
    }

    /// <summary>
    /// Initializes the converter, for the specified PropertyDescriptor, setting;
    /// <br/><see cref="DataType"/>
    /// <br/><see cref="Editability"/><br/>
    /// <br/>according to the specified PropertyDescriptor for the specified field.
    /// </summary>
    /// <param name="pDescriptor">The PropertyDescriptor for the field.</param>
    /// <exception cref="ArgumentNullException">If the specified PropertyDescriptor is null.</exception>
    public virtual void InitializeFrom (PropertyDescriptor pDescriptor) {
      // Both the Image/byte[] rule and the type lookup below need a descriptor, so null is
      // rejected up front.
      if (pDescriptor == null) throw new ArgumentNullException();

      // This check reads mDataType before the descriptor's type is applied below. The outcome
      // therefore depends on the type the converter was created with: Image and byte[] converters
      // become ReadOnly, and all others become Disabled. A writable descriptor leaves Editability
      // unchanged.
      if (pDescriptor.IsReadOnly) {
        if (mDataType == typeof(Image) || mDataType == typeof(byte[])) {
            Editability = Editability.ReadOnly;
        } else {
             Editability = Editability.Disabled;
        }
      }

      // Use the attribute where possible.
      Type dataType = DBDataTypeAttribute.GetPropertyType(pDescriptor);
      // The descriptor's type replaces DataType only when it cannot hold the current one. For
      // example, the shared Image converter created for a byte[] property has DataType Image;
      // Image is not assignable from byte[], so DataType becomes byte[]. A string converter whose
      // attribute type is object keeps string. A null mDataType, as left by the protected
      // constructor, is always replaced, because IsAssignableFrom(null) is false.
      if (!dataType.IsAssignableFrom(DataType)) mDataType = dataType;
    }
    #endregion

    #region Protected methods

    /// <summary>
    /// Called to indicate that a property of the DataConverter changed.
    /// </summary>
    /// <param name="pPropertyName">Name of a property of the DataConverter.</param>
    /// <exclude/>
    protected void OnPropertyChanged (string pPropertyName) { OnPropertyChanged(new PropertyChangedEventArgs(pPropertyName)); }

    /// <summary>
    /// Called to indicate that a property of the DataConverter changed.
    /// </summary>
    /// <param name="pArgs">Property changed arguments.</param>
    /// <exclude/>
    protected void OnPropertyChanged (PropertyChangedEventArgs pArgs) {
      if (PropertyChanged != null) {
        PropertyChanged(this, pArgs);
      }
    }

    #endregion

    #region Public statics
    /// <summary>
    /// Returns if the value is null or Db.Null.
    /// </summary>
    /// <param name="pValue">The value to check/</param>
    /// <returns>If the value is null or Db.Null.</returns>
    /// <remarks>Modified to support the String type as well, this methods returns true if the string
    /// type is empty which allows the DataConverter.Parse method to return a Db.Null if the displayed string is
    /// empty.</remarks>
    public static bool IsNull(object pValue)
    {
        if (pValue == null) { return true; }
        // Only a zero-length string counts as null. Whitespace such as " " is a value and passes
        // the required check.
        if (pValue == DBNull.Value) { return true; }

        string str = pValue as string;
        if (str != null && str.Length == 0) { return true; }

        return false;
    }

    /// <summary>
    /// Check if the value is null if IsRequired is true.
    /// </summary>
    /// <param name="pValue">The value to check.</param>
    /// <exception cref="ConverterException">Thrown if IsRequired and the value is null or Db.Null.</exception>
    protected void ValidateRequiredField (object pValue) {
      // Only Editability.Required triggers this check. Optional, ReadOnly and Disabled fields
      // accept null and empty input.
      if (IsRequired && IsNull(pValue)) {
        throw new ConverterException(ConverterCategory.RequiredField, "This is a required field");
      }
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Core implementation of the Validate method. This method is called after the Parse method is called and serves to provide an opportunity to do custom validation.
    /// </summary>
    /// <param name="pValue"></param>
    protected virtual void ValidateCore(object pValue) {}

    private void Validate (object pValue) {
      ValidateCore(pValue);
      // A multicast handler that throws stops the handlers after it from running, and the
      // exception leaves Parse.
      if (Validating != null) {
        try { Validating(this, new ValidatingEventArgs(pValue)); }
        catch { throw; }
      }
    }

    /// <summary>
    /// Gets the base DataConverter for the specified type.
    /// </summary>
    /// <param name="pDataType">The data type.</param>
    /// <returns>The resulting IDataConverter.</returns>
    /// <exception cref="NullReferenceException">Thrown when the Type parameter is
    /// null.</exception>
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Suppress complexity error")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Suppress coupling error")]
    public static IDataConverter GetDefaultConverter (Type pDataType) {
      if (pDataType == null) throw new NullReferenceException("DataType cannot be null");

      // Unwrap nullable data types.
      Type dataType = TypeFns.GetTypeUnderlyingNullableType(pDataType);

      // Optimize for the most common cases
      if (dataType == typeof(string)) return DataConverter.OptionalString;
      // DateTime maps to the date-only converter ("d"), not the "g" date-and-time one. A property
      // that needs the time must be given OptionalDateTime explicitly.
      if (dataType == typeof(DateTime)) return DataConverter.OptionalDate;
      // char has no dedicated converter. It uses the generic paths, where Convert.ChangeType turns
      // a one-character string into a char.
      if (dataType == typeof(char)) return new DataConverter(typeof(char));

      // byte and the unsigned types have no static property, so they are built directly with the
      // same "d" format as the other integer types.
      if (dataType == typeof(byte)) return CreateIntConverter(Editability.Optional, typeof(byte));
      if (dataType == typeof(short)) return DataConverter.OptionalShort;
      if (dataType == typeof(ushort)) return CreateIntConverter(Editability.Optional, typeof(ushort));
      if (dataType == typeof(int)) return DataConverter.OptionalInteger;
      if (dataType == typeof(uint)) return CreateIntConverter(Editability.Optional, typeof(uint));
      if (dataType == typeof(long)) return DataConverter.OptionalLong;
      if (dataType == typeof(ulong)) return CreateIntConverter(Editability.Optional, typeof(ulong));

      if (dataType == typeof(float)) return DataConverter.OptionalFloat;
      if (dataType == typeof(double)) return DataConverter.OptionalDouble;
      if (dataType == typeof(decimal)) return DataConverter.OptionalDecimal;

      // Booleans default to Required, unlike every other type here, which defaults to Optional.
      if (dataType == typeof(bool)) return DataConverter.RequiredBoolean;

      if (dataType == typeof(Image)) return DataConverter.Image;

      // Byte arrays are treated as images
      if (dataType == typeof(byte[])) return DataConverter.Image;

      // Fall through
      return DataConverter.OptionalField;
    }

    /// <summary>
    /// Returns the DataConverter for the specified Class and PropertPath.
    /// </summary>
    /// <param name="pClassType">The Class type.</param>
    /// <param name="pPropertyPath">The PropertyPath.</param>
    /// <returns>Resulting IDataConverter.</returns>
    public static IDataConverter GetDefaultConverter (Type pClassType, string pPropertyPath) {
      IDataConverter converter = GetDefaultConverter(PropertyDescriptorFns.GetPropertyDescriptor(pClassType, pPropertyPath));

      // This is the same nested-path rule as InitializeFrom(Type, string): an editable converter
      // for a nested path is forced to Disabled, and read-only ones are left as they are.
      if (ViewDescriptor.IsNestedPropertyPath(pPropertyPath) && converter.IsEditable) {
        converter.Editability = Editability.Disabled;
      }

      return converter;
    }
    /// <summary>
    /// Returns the DataConverter for the specified PropertyDescriptor.
    /// </summary>
    /// <param name="pDescriptor">The ProeprtyDescriptor.</param>
    /// <returns>Resulting IDataConverter.</returns>
    public static IDataConverter GetDefaultConverter(PropertyDescriptor pDescriptor) {
      // GetDefaultConverter(Type) returns shared-looking defaults such as DataConverter.Image.
      // Cloning gives each property its own instance before InitializeFrom changes its Editability
      // and DataType.
      IDataConverter converter = (IDataConverter)GetDefaultConverter(DBDataTypeAttribute.GetPropertyType(pDescriptor)).Clone();
      converter.InitializeFrom(pDescriptor);
      return converter;
    }

    private static DateConverter CreateDateConverter(Editability pEditability) {
      // "d" is the .NET short date pattern and "g" the general short date plus short time pattern.
      return new DateConverter("d"){Editability = pEditability};
    }
    private static DateConverter CreateDateTimeConverter(Editability pEditability)
    {
        return new DateConverter("g") { Editability = pEditability };
    }
    private static NumericConverter CreateIntConverter(Editability pEditability, Type pDataType)
    {
        // These are .NET numeric format specifiers. "d" is integral digits only, "f" is
        // fixed-point and "n" is fixed-point with group separators. For 1234.5 with the invariant
        // culture, "f" gives "1234.50" and "n" gives "1,234.50". "d" is defined only for integral
        // types, which is why it is used for the integer factories alone.
        return new NumericConverter(pDataType, "d") { Editability = pEditability };
    }
    private static NumericConverter CreateFloatConverter(Editability pEditability, Type pDataType)
    {
        return new NumericConverter(pDataType, "f") { Editability = pEditability };
    }

    private static NumericConverter CreateDecimalConverter(Editability pEditability) {
      return new NumericConverter(typeof(decimal), "n"){Editability = pEditability};
    }
    private static NumericConverter CreateCurrencyConverter(Editability pEditability) {
      // Currency is stored as decimal like CreateDecimalConverter, differing only in the "c"
      // currency specifier, whose symbol and placement come from the current culture.
      return new NumericConverter(typeof(decimal), "c"){Editability = pEditability};
    }

    private static BooleanConverter CreateBooleanConverter(Editability pEditability) {
      Type cType = InternalFns.GetFensaFenType("FensaFen.UI.WinForms.ThreeStateBooleanConverter", false);
      BooleanConverter cvt;
      try {
        // A fall-back to the plain BooleanConverter happens if the three-state type cannot be
        // loaded, constructed or cast. Either way the requested Editability is applied afterwards.
        cvt = (BooleanConverter)Activator.CreateInstance(cType);
      } catch {
        cvt = new BooleanConverter();
      }
      cvt.Editability = pEditability;
      return cvt;}

    #endregion
  }
}

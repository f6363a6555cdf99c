using System;
using FensaFen.Util;
using System.ComponentModel;

namespace FensaFen.UI {
  /// <summary>
  /// Category of validation error.
  /// </summary>
  [Serializable]
  public enum ConverterCategory {
    /// <summary>
    /// Specified data was intended to be required, but was empty.
    /// </summary>
    RequiredField,
    /// <summary>
    /// Specified data was not convertible to the converter's data type, for example,
    /// a string specified to an integer-typed converter.
    /// </summary>
    InvalidDataType,
    /// <summary>
    /// Specified data was in a valid format but did not meet another criterion,
    /// for example, a string longer than allowed by the converter.
    /// </summary>
    BadData
  }

  /// <summary>
  /// Indicates whether a user should be allowed to modify data.
  /// Note that this requirement is specified declaratively but may be enforced or not against the underlying
  /// data based on the UI infrastructure being used and the application -- it is a suggestion
  /// rather than an enforceable constraint.
  /// </summary>
  public enum Editability {
    /// <summary>Field may be left empty.</summary>
    Optional,
    /// <summary>Field must be present.</summary>
    Required,
    /// <summary>Field can not be edited by user, but may be modified programmatically.</summary>
    ReadOnly,
    /// <summary>Field cannot be edited, and although the data may be displayed, its format may be substantially different.</summary>
    Disabled
  }

  /// <summary>
  /// Provides formatting and parsing capabilities for sets of property data.
  /// </summary>
  public interface IDataConverter : INotifyPropertyChanged, ICloneable {

    /// <summary>
    /// Gets the data type handled by this converter.
    /// </summary>
    Type DataType { get; }

    /// <summary>
    /// Determines the <see cref="Editability"/> of data managed by this converter.
    /// </summary>
    Editability Editability { get; set; }

    /// <summary>
    /// Gets whether the <see cref="Editability"/> of managed data is set to Editable. To handle read-only and disabled fields,
    /// use the <see cref="Editability"/> property.
    /// </summary>
    bool IsEditable { get; }

    /// <summary>
    /// Specifies whether this converter can format data it manages. For <c>ReadOnly</c> editability, it is usually not possible
    /// to format data.
    /// </summary>
    bool CanFormat { get; }

    /// <summary>
    /// Specifies whether this converter can parse data it manages. For <c>ReadOnly</c> editability, it is usually not possible
    /// to format data
    /// </summary>
    bool CanParse { get; }

    /// <summary>
    /// Occurs when this converter is invoked to validate property data.
    /// </summary>
    event EventHandler<ValidatingEventArgs> Validating;

    /// <summary>
    /// Formats native property data to external format.
    /// </summary>
    /// <param name="pDesiredType">Type desired as output by calling client.</param>
    /// <param name="pValue">Native data.</param>
    /// <returns>External formatted data.</returns>
    object Format(Type pDesiredType, object pValue);

    /// <summary>
    /// Parses external format property data and creates native data from it.
    /// </summary>
    /// <param name="pDesiredType">Type of data styored in underlying object.</param>
    /// <param name="pValue">External format data.</param>
    /// <returns>Native data.</returns>
    object Parse(Type pDesiredType, object pValue);

    /// <summary>
    /// Initializes this converter to handle the data type and edit options of indicated property.
    /// </summary>
    /// <param name="pClassType">
    /// <c>Type</c> object describing class whose property data this converter will manage.
    /// </param>
    /// <param name="pPropertyName">Name of property within <paramref name="pClassType"/>.</param>
    void InitializeFrom(Type pClassType, string pPropertyName);

    /// <summary>
    /// Initializes this converter to handle the data type and edit options of the indicated property.
    /// </summary>
    /// <param name="pDescriptor"><c>PropertyDescriptor</c> for managed property.</param>
    void InitializeFrom(PropertyDescriptor pDescriptor);
  }
}

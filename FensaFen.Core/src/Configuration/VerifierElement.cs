using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using FensaFen.Core.Reflection;

namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Configuration settings for a verifier.
  /// </summary>
  /// <remarks>
  /// This class is used internally to manage the Verifier configuration.
  /// </remarks>
  /// <seealso cref="FensaFen.Core.IVerifier"/>
  public class VerifierElement : INamedElement {
    /// <summary>
    /// Creates an instance of the <c>VerifierElement</c> class.
    /// </summary>
    public VerifierElement() {
      Name = string.Empty;
      VerifierTypeName = string.Empty;
      ApplicableTypeName = string.Empty;
      Description = string.Empty;
      Tag = string.Empty;
      ExecutionModes = "Inherit";
      ErrorContinuationMode = "Continue";
      VerifierArgs = new VerifierArgElementCollection();
    }

    /// <summary>
    /// The name (moniker) by which this verifier can be referenced in code.
    /// </summary>
    [Description("The name (moniker) by which this verifier can be referenced in code.")]
    [XmlAttribute("name")]
    public string Name { get; set; }

    /// <summary>
    /// The assembly-qualified name of the Verifier.
    /// </summary>
    [Description("The assembly-qualified name of the Verifier.")]
    [XmlAttribute("verifierType")]
    public string VerifierTypeName { get; set; }

    /// <summary>
    /// The assembly-qualified type name of the objects that this verifier will verify.
    /// </summary>
    [Description("The assembly-qualified type name of the objects that this verifier will verify.")]
    [XmlAttribute("applicableType")]
    public string ApplicableTypeName { get; set; }

    /// <summary>
    /// Optional description of this verifier for status messages.
    /// </summary>
    [Description("Optional description of this verifier for status messages.")]
    [XmlAttribute("description")]
    [DefaultValue("")]
    public string Description { get; set; }

    /// <summary>
    /// The order in which the verifier will be executed within a verifier batch.
    /// </summary>
    [Description("The order in which the verifier will be executed within a verifier batch.")]
    [XmlAttribute("sortValue")]
    [DefaultValue(0.0)]
    public double SortValue { get; set; }

    /// <summary>
    /// A free-form field for developer's custom use.
    /// </summary>
    [Description("A free-form field for developer's custom use.")]
    [XmlAttribute("tag")]
    [DefaultValue("")]
    public string Tag { get; set; }

    /// <summary>
    /// The conditions under which this verifier is executed.
    /// </summary>
    [Description("The conditions under which this verifier is executed.")]
    [XmlAttribute("executionModes")]
    public string ExecutionModes { get; set; }

    /// <summary>
    /// Determines action to take after a verification error.
    /// </summary>
    [Description("Determines action to take after a verification error.")]
    [XmlAttribute("errorContinuationMode")]
    public string ErrorContinuationMode { get; set; }

    /// <summary>
    /// Arguments to the verifier.
    /// </summary>
    [Description("Arguments to the verifier.")]
    [XmlArray("verifierArgs")]
    [XmlArrayItem("verifierArg")]
    public VerifierArgElementCollection VerifierArgs { get; set; }

    /// <summary>
    /// Verifier type property.
    /// </summary>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public Type VerifierType {
      get { return GetType(VerifierTypeName); }
    }

    /// <summary>
    /// Verifier applicable type property.
    /// </summary>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public Type ApplicableType {
      get { return GetType(ApplicableTypeName); }
    }

    /// <summary>
    /// Indexer into the verifier arguments collection.
    /// </summary>
    /// <param name="name">Name of verifier argument.</param>
    /// <value>Argument value</value>
    public object this[string name] {
      get {
        try {
          // Try getting the value from the property first.
          return GetType().GetPropertyValue(name, this);
        } catch (Exception) {
          // Fallback to getting the value from the verifier argument collection
          return VerifierArgs[name]?.Value;
        }
      }
    }

    /// <summary>
    /// Gets an argument value.
    /// </summary>
    /// <param name="name">Name of verifier argument.</param>
    /// <param name="type">Type to return.</param>
    /// <returns>Value as an object of specified type</returns>
    public object GetValue(string name, Type type) {
      return VerifierArgs.GetValue(name, type);
    }

    /// <summary>
    /// Gets an argument value.
    /// </summary>
    /// <param name="name">Name of verifier argument.</param>
    /// <typeparam name="T">Type of value to return</typeparam>
    /// <returns>Value of specified type</returns>
    public T GetValue<T>(string name) {
      return (T)VerifierArgs.GetValue(name, typeof(T));
    }

    static Type GetType(string typeNameString, bool throwOnError = true, bool ignoreCase = true) {
      Type type = null;
      try {
        type = Type.GetType(typeNameString, false);
        if (type == null) {
          string[] typeNameParts = typeNameString.Split(',');
          if (typeNameParts.Length >= 2) {
            var typeName = typeNameParts[0].Trim();
            var assemblyName = typeNameParts[1].Trim();
            Assembly assembly;
            if (assemblyName == "FensaFen.Validation") {
              // If we're actually looking for an FensaFen piece, we have to tweak the name
              assembly = InternalFns.GetFensaFenAssembly(assemblyName, false);
            } else {
              // Otherwise, just assume it's installed and somewhere in the typical places we probe
              assembly = ReflectionFns.GetAssembly(assemblyName);
            }
            if (assembly != null)
              type = assembly.GetType(typeName, throwOnError, ignoreCase);
          }
        }
      } catch (Exception) {
        if (throwOnError) throw;
      }
      if (type == null && throwOnError) {
        throw new FensaFenException(string.Format("Unable to load type: {0}", typeNameString));
      }
      return type;
    }

    /// <summary>
    /// Returns the string representation of this object.
    /// </summary>
    /// <returns>The string representation.</returns>
    public override string ToString() {
      return Name + ": " + VerifierTypeName;
    }


  }
}

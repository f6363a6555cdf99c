/*
 * Describes one configured verifier: the verifier type, the type it checks, ordering and mode
 * strings, and named string arguments. Type names are resolved by reflection only when
 * VerifierType or ApplicableType is read, and a type that cannot be loaded throws. Argument values
 * stay strings until GetValue converts them with the invariant culture, giving null or a default
 * for an absent argument.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using FensaFen.Core;
using System.ComponentModel;

namespace FensaFen.Core.Configuration {

  public class VerifierElement : INamedElement {

    /// <summary>
    /// An element built in code rather than read from XML starts with no null strings and an empty
    /// argument collection that is ready to use.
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


    [XmlAttribute("name")]
    [System.ComponentModel.Description("The name (moniker) by which this verifier can be referenced in code.")]
    public string Name { get; set; }

    [XmlAttribute("verifierType")]
    [System.ComponentModel.Description("The assembly-qualified name of the Verifier.")]
    public string VerifierTypeName { get; set; }

    [System.ComponentModel.Description("The assembly-qualified type name of the objects that this verifier will verify.")]
    [XmlAttribute("applicableType")]
    public string ApplicableTypeName { get; set; }

    /// <summary>
    /// Optional description of verifier, used for status messages.
    /// </summary>
    [XmlAttribute("description")]
    [DefaultValue("")]
    [System.ComponentModel.Description("Optional description of this verifier for status messages.")]
    public string Description { get; set; }

    [System.ComponentModel.DefaultValue(0d)]
    [System.ComponentModel.Description("The order in which the verifier will be executed within a verifier batch.")]
    [XmlAttribute("sortValue")]
    public double SortValue { get; set; }

    [XmlAttribute("tag")]
    [System.ComponentModel.Description("A free-form field for developer's custom use.")]
    [DefaultValue("")]
    public string Tag { get; set; }

    [XmlAttribute("executionModes")]
    [System.ComponentModel.Description("The conditions under which this verifier is executed.")]
    public string ExecutionModes { get; set; }

    [XmlAttribute("errorContinuationMode")]
    [System.ComponentModel.Description("Determines action to take after a verification error.")]
    public string ErrorContinuationMode { get; set; }

    [XmlArray("verifierArgs")]
    [System.ComponentModel.Description("Arguments to the verifier.")]
    [XmlArrayItem("verifierArg")]
    public VerifierArgElementCollection VerifierArgs { get; set; }

    [XmlIgnore]
    [ConfigEditor(IsVisible = false)]
    public Type VerifierType {
      get {
        return GetType(this.VerifierTypeName, true, true);
      }
    }

    [XmlIgnore]
    [ConfigEditor(IsVisible = false)]
    public Type ApplicableType {
      get {
        return GetType(this.ApplicableTypeName, true, true);
      }
    }

    /// <summary>
    /// Public properties are checked first, by case-sensitive name, so "Tag" returns the Tag
    /// property even if an argument has that name. A matching property whose value is null returns
    /// null without checking the arguments. Reflection exceptions are swallowed, and the argument
    /// lookup runs instead.
    /// </summary>
    public object this[string name] {
      get {
        try {
          // Check for any scalar properties with the provided name
          var propertyInfo = this.GetType().GetProperties()
                                              .FirstOrDefault(pi => pi.Name.Equals(name));
          if (propertyInfo != null)
            return propertyInfo.GetValue(this, null);
        } catch (Exception) {
        }

        // Returns null if no matching argument
        return this.VerifierArgs[name]?.Value;

      }
    }

    public object GetValue(string name, Type type) {
      return VerifierArgs.GetValue(name, type);
    }

    /// <summary>
    /// The cast unboxes the converted value; for int? an argument "5" becomes a boxed int, which
    /// unboxes to int?.
    /// </summary>
    public T GetValue<T>(string name) {
      return (T)VerifierArgs.GetValue(name, typeof(T));
    }

    /// <summary>
    /// Tries Type.GetType first without throwing. If that finds nothing, it splits on commas:
    /// "Ns.MyVerifier, MyAsm, Culture=neutral" gives type "Ns.MyVerifier" and assembly "MyAsm", and
    /// later parts are ignored. ignoreCase applies only to that first attempt.
    /// </summary>
    private static Type GetType(string typeNameString, bool throwOnError, bool ignoreCase) {
      Type type = null;
      try {
        type = Type.GetType(typeNameString, false, ignoreCase);
        if (type == null) {
          var nameSplit = typeNameString.Split(',');
          if (nameSplit.Length >= 2) {
            System.Reflection.Assembly assembly;
            var typeName = nameSplit[0].Trim();
            var aName = nameSplit[1].Trim();
            // This one assembly name goes through InternalFns instead of Assembly.Load.
            if (aName == "FensaFen.Validation") {
              assembly = InternalFns.GetFensaFenAssembly(aName, false);
            }
            else {
              assembly = System.Reflection.Assembly.Load(aName);
            }
            if (assembly != null)
              type = assembly.GetType(typeName, throwOnError);
          }
        }
      } catch (Exception) {
        if (throwOnError) throw;
      }
      if (type == null) {
        if (throwOnError)
          throw new Exception(string.Format("Unable to load type: {0}", typeNameString));
      }
      return type;
    }

    public override string ToString() {
      return Name + ": " + VerifierTypeName;
    }
  }

  public class VerifierArgElementCollection : NamedElementCollection<VerifierArgElement> {
    public VerifierArgElementCollection() {
    }

    /// <summary>
    /// Gives the argument name at a position, so arguments can be walked by index.
    /// </summary>
    public string GetKey(int index) {
      return this[index].Name;
    }

    /// <summary>
    /// An absent argument never throws: it returns null when TypeFns treats the type as nullable,
    /// otherwise TypeFns' default value. Text that does not fit the type makes Convert.ChangeType
    /// throw.
    /// </summary>
    public object GetValue(string name, Type type) {
      var isNullable = TypeFns.IsNullableType(type);
      if (this[name] == null) {
        // This will only happen if missing but optional.
        if (isNullable) {
          return null;
        }
        else {
          return TypeFns.GetDefaultValue(type);
        }
      }

      // Convert.ChangeType cannot target Nullable<T> directly, so the value is converted to the
      // underlying type, and the boxed result still fits the nullable type.
      if (isNullable) {
        // Conversion uses the invariant culture, so a value such as "1.5" parses the same under
        // every culture.
        return Convert.ChangeType(this[name].Value, TypeFns.GetNonNullableType(type), System.Globalization.CultureInfo.InvariantCulture);
      }
      else {
        return Convert.ChangeType(this[name].Value, type, System.Globalization.CultureInfo.InvariantCulture);
      }
    }
  }

  public class VerifierArgElement : INamedElement {
    public VerifierArgElement() {
    }

    [XmlAttribute("name")]
    [System.ComponentModel.Description("The argument name.")]
    public string Name { get; set; }

    [XmlAttribute("value")]
    [System.ComponentModel.Description("The argument value.")]
    public string Value { get; set; }

    public override string ToString() {
      return Name + " = " + Value;
    }
  }

}

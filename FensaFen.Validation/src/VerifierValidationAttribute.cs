using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// A custom validation attribute for allowing any Verifier and its corresponding VerifierEngine
  /// to be executed from an applied .NET Attribute.  This approach centralizes validation within
  /// the Verifier and VerifierEngine, but still allows for standard .NET functions such as 
  /// databinding, to take advantage of this validation since the standard .NET framework will
  /// then invoke this Attribute's IsValid method during databinding validation.
  /// </summary>
  /// <remarks>
  /// For <see cref="PropertyValueVerifierAttribute"/>s AND <see cref="PropertyValueVerifier"/>s,
  /// the table below describes which Verifier method will be invoked by a Visitor to locate Verifiers
  /// that report errors based on applied .NET Attributes, as well as, which "Verifier" method will
  /// report those errors.
  /// <table>
  ///   <tr><th>Verifier</th><th>Attribute</th><th>Called By Visitor</th><th>Reports Errors Via</th></tr>
  ///   <tr>
  ///     <td>PropertyValueVerifier</td><td>VerifierValidationAttribute & PropertyValueVerifierAttribute</td><td>HandleApplicabilityConstraint</td><td>HandleVerifierCondition.</td>
  ///   </tr>
  ///   <tr>
  ///     <td>PropertyValueVerifier</td><td>VerifierValidationAttribute only</td><td>IsApplicableTyped</td><td>VerifyTyped</td>
  ///   </tr>
  ///   <tr>
  ///     <td>all</td><td>VerifierValidationAttribute only</td><td>IsApplicableTyped</td><td>VerifyTyped</td>
  ///   </tr>
  ///
  /// </table>
  ///
  /// The VerifierValidationAttribute must be used in conjunction with the following "abstract" 
  /// Attributes in order for the attribute to actually invoke a verifier.  Although
  /// its primary purpose is to support Data Validation (via IDataErrorInfo), this 
  /// attribute may be used to designate either of the two Verifier Interfaces 
  /// (<see cref="PropertyValueVerifier"/>).  The applicable Attribute
  /// to use with these Verifer interfaces are:
  /// <list type="number">
  /// <item><see cref="PropertyValueVerifierAttribute"/> - Required to identify the main verifier and "trigger" property to be used.</item>
  /// </list>
  /// By combining this attribute with the above attributes we can describe ALL of the verifiers
  /// registered with a VerifierEngine and have precise control over whether to use the Attribute
  /// information to define verifiers ONLY (using the CreateVerifier method) or to also supplement this information 
  /// through "real time" registration with a VerifierEngine (through the RegisterVerifier method). 
  /// it is possible to intercept BOTH the "IsApplicable" and "VerifyVerifierCondition" calls used by Verifiers<para/>
  /// If this attribute is applied directly to a .NET property declaration, then the verifier 
  /// produced from it will have as its ApplicableType the Type where the .NET property was 
  /// declared and as its TriggerType the Type of the property on which this attribute was placed.<para/>
  /// Once a Verifier has been created it may then be used to augment this .NET class - or any class that 
  /// shares this same base type.
  /// </remarks>

  public abstract class VerifierValidationAttribute : ValidationAttribute {

    /// <summary>
    /// Context tags used to tell property-level validation from instance-level validation.
    /// </summary>
    internal const String PropertyCustomContext = "ib:Property";
    internal const String InstanceCustomContext = "ib:Instance";

    static VerifierValidationAttribute() {
      // A default engine exists from type load, so the getter returns a non-null engine unless a
      // caller has set null.
      __verifierEngine = new VerifierEngine();
    }

    /// <summary>
    /// This is the VerifierEngine used by VerifierValidationAttribute.ValidateVerifiers method where it calls
    /// AugmentVerifierArgsDynamic, AugmentVerifierDynamic, and VerifyInstDynamic in order to augment 
    /// the default verifiers provided by this attribute.
    /// </summary>
    public static VerifierEngine VerifierEngine {
      get {
        // The lock makes reads and writes of the reference across threads visible; it does not
        // serialize use of the engine itself.
        lock (__lock) {
          return __verifierEngine;
        }
      }
      set {
        lock (__lock) {
          __verifierEngine = value;
        }
      }
    }

    // Cache of a prototype of an object used by an applicableTypeAttribute to avoid constantly
    // reproducing work.
    protected static Object GetPrototype(Type type) {

      Object result = null;
      // Caches failures too: a type that cannot be created, such as one with no parameterless
      // constructor, is stored as null and never retried.
      lock (__lock) {
        if (!__instanceMap.TryGetValue(type, out result)) {
          try {
            result = Activator.CreateInstance(type);
          }
          catch {
            result = null;
          }
          // __instanceMap is accessed only under __lock, so each type gets a single prototype.
          __instanceMap[type] = result;
        }
      }
      return result;
    }

    // Cached instance for /instance/Type combinations
    private static Dictionary<Type, Object> __instanceMap = new Dictionary<Type, object>();

    private static VerifierEngine __verifierEngine;
    private static Object __lock = new object();

  }
}

/*
 * Attribute form of the required check for a class, field or property: it builds a
 * RequiredValueVerifier with isRequired forced to true, using the attribute's display name and
 * empty-string setting.
 */
using System;


namespace FensaFen.Validation {
  [AttributeUsage(AttributeTargets.Class
    | AttributeTargets.Field
    | AttributeTargets.Property, Inherited = false)]        
  public class RequiredValueVerifierAttribute : PropertyValueVerifierAttribute {
                                                                                                               
    protected override Verifier  BuildVerifierCore(Type pType, string propertyName) {

      return new RequiredValueVerifier(new PropertyValueVerifierArgs
        (pType, propertyName, true, DisplayName, GetShouldTreatEmptyStringAsNull()));
    }
  }
}

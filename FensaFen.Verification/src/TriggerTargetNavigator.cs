namespace FensaFen.Verification {
  /// <summary>
  /// Encapsulates a method that can be used to determine what instances should have
  /// validation triggered for a given Verifier.
  /// </summary>
  /// <param name="pInstance">The instance against which the Verifier is being applied.</param>
  /// <returns>An object or collection of object instances to validate, or null if the Verifier should be validated against no additional instances.</returns>
  /// <seealso cref="TriggerItem"/>
  public delegate object TriggerTargetNavigator(object pInstance);
}

namespace FensaFen.Validation {

  /// <summary>
  /// Delegate defining a 'navigator' that will allow you to traverse a target instance graph 
  /// starting with the containing instance and returning the target instance.
  /// Primarily used when calling Validator.Validate overloads.
  /// </summary>
  /// <param name="instance"></param>
  /// <returns></returns>
  public delegate object TriggerTargetNavigator(object instance);
}

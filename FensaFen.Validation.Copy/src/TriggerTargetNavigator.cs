using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.Validation {
  /// <summary>
  /// Delegate that can be used to navigate from a parent object instance to a child object instance
  /// using reflection.  This delegate is used within the context of a <see cref="TriggerItem"/>, either
  /// directly or indirectly.  Note that such a delegate can and should often also return a IEnumerable in
  /// cases where the target is a collection.
  /// </summary>
  /// <param name="instance">The parant object instance</param>
  /// <returns>The child object instance, or a collection of child object instances.</returns>
  public delegate object TriggerTargetNavigator(object instance);
  
}

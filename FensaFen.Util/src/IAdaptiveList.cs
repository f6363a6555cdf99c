/*
 * Declares a data-binding list, both ITypedList and IList, whose property descriptors can be
 * added, removed, or looked up by property path.
 */
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;

namespace FensaFen.Util {
  public interface IAdaptiveList : ITypedList, IList {

    bool UsesGlobalPropertyDescriptors
    { get; set; }

    bool AddPropertyDescriptor (PropertyDescriptor pDescriptor);

    bool RemovePropertyDescriptor (PropertyDescriptor pDescriptor);

    PropertyDescriptor GetPropertyDescriptor (string pPropertyPath);
  }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;

using FensaFen.Util;

namespace FensaFen.UI.WinForms {
  /// <summary>
  /// Lets a bound type show, through TypeDescriptor, the descriptors registered for it in its
  /// PropertyDescriptorList (e.g. "Address_City" for the nested path "Address.City"). Mono's Binding
  /// looks a binding's property up on the current item through TypeDescriptor rather than through
  /// the list's ITypedList, so without this a nested path cannot be bound there.
  /// </summary>
  internal class BoundTypeDescriptionProvider : TypeDescriptionProvider {

    public static void Register(Type pType) {
      if (pType == null) return;
      lock (msTypes) {
        if (!msTypes.Add(pType)) return;
      }
      // Created first, so that the list is seeded from the type's own properties.
      PropertyDescriptorList.Get(pType);
      TypeDescriptor.AddProvider(new BoundTypeDescriptionProvider(TypeDescriptor.GetProvider(pType), pType), pType);
    }

    private BoundTypeDescriptionProvider(TypeDescriptionProvider pParent, Type pType) : base(pParent) {
      mType = pType;
    }

    public override ICustomTypeDescriptor GetTypeDescriptor(Type pObjectType, object pInstance) {
      return new Descriptor(base.GetTypeDescriptor(pObjectType, pInstance), mType);
    }

    private class Descriptor : CustomTypeDescriptor {
      public Descriptor(ICustomTypeDescriptor pParent, Type pType) : base(pParent) {
        mType = pType;
      }

      public override PropertyDescriptorCollection GetProperties() {
        return Extend(base.GetProperties());
      }

      public override PropertyDescriptorCollection GetProperties(Attribute[] pAttributes) {
        return Extend(base.GetProperties(pAttributes));
      }

      private PropertyDescriptorCollection Extend(PropertyDescriptorCollection pProperties) {
        PropertyDescriptorList registered = PropertyDescriptorList.Get(mType);
        List<PropertyDescriptor> result = new List<PropertyDescriptor>();
        foreach (PropertyDescriptor pd in pProperties) result.Add(pd);
        for (int i = 0; i < registered.Count; i++) {
          if (pProperties.Find(registered[i].Name, false) == null) result.Add(registered[i]);
        }
        return new PropertyDescriptorCollection(result.ToArray(), true);
      }

      private readonly Type mType;
    }

    private static readonly HashSet<Type> msTypes = new HashSet<Type>();
    private readonly Type mType;
  }
}

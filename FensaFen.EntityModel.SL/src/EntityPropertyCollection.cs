/*
 * Read-only property lists with lookup by name that return the first match or null;
 * EntityPropertyCollection compares names case-sensitively, while DataEntityPropertyCollection
 * ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace FensaFen.EntityModel {
  public class EntityPropertyCollection : ReadOnlyCollection<EntityProperty> {

    internal EntityPropertyCollection(IList<EntityProperty> list) : base(list) { }

    public EntityProperty this[string propertyName] {
      get {
        return this.FirstOrDefault(c => c.Name.Equals(propertyName));
      }
    }
  }

  public class DataEntityPropertyCollection : ReadOnlyCollection<DataEntityProperty> {

    internal DataEntityPropertyCollection(IList<DataEntityProperty> list) : base(list) { }

    public DataEntityProperty this[string propertyName] {
      get {
        return this.FirstOrDefault(c => c.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
      }
    }
  }
}

using System;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  public partial class EntityMetadataStore {

    /// <summary>
    /// As <see cref="GetEntityMetadata(Type)"/>; with <paramref name="throwIfNotFound"/> a type
    /// that is not an entity or complex type throws instead of giving null.
    /// </summary>
    public EntityMetadata GetEntityMetadata(Type entityType, bool throwIfNotFound) {
      var result = GetEntityMetadata(entityType);
      if (result == null && throwIfNotFound) {
        throw new FensaFenException("Unable to locate metadata for type: " + entityType.FullName);
      }
      return result;
    }
  }
}

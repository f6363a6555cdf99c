using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Specifies whether Query and/or Save is allowed on an entity
  /// from the client.
  /// Backing type of the <see cref="EntityProperty.ClientAccessMode" /> metadata property.
  /// </summary>
  [Flags]
  public enum ClientAccessMode {
    None = 0x0, // this entity cannot be queried nor saved
    Query = 0x1, // queried from the client, no save permitted
    Save = 0x2, // saved from the client, but not queried
    /// <summary>
    /// QueryOrSave is the two bits combined; test for a single permission with a bitwise AND rather
    /// than equality.
    /// </summary>
    QueryOrSave = Query | Save, // default, saving/querying allowed from client
  }
}

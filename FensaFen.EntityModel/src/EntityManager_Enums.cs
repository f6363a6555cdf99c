/*
 * Declares the option and state enumerations shared across the entity model. Several are bit flags
 * whose composite members are ORs of single bits, so callers test them with bitwise AND rather
 * than equality.
 */
using System;
using System.Xml.Serialization;

namespace FensaFen.EntityModel {
  public enum ClientQueryPermissions {
    Minimal = 0,
    AllowIncludes = 0x01,
    AllowProjections = 0x02,
    /// <summary>
    /// All is AllowIncludes | AllowProjections (0x01 | 0x02 = 0x03), although this enum has no
    /// Flags attribute.
    /// </summary>
    All = 0x03
  }

  public enum DataSourceKeyStatus {
    /// <summary>
    /// Numbering starts at 1, so default(DataSourceKeyStatus), which is 0, matches no named member.
    /// </summary>
    Ok = 1,
    UnableToLocate,
    UnableToConnect
  }

  public enum AuthorizeRolesMode {
    Any = 0,
    All = 1
  }

  public enum ConcurrencyStrategy {
    None = 0,
    AutoGuid = 1,
    AutoDateTime = 2,
    AutoIncrement = 3,
    ServerCallback = 4,
    Client = 5
  }

  [Flags]
  internal enum ConnectAction {
    PreAction = 0x01,
    AsyncAction = 0x02,
    PostAction = 0x04,
    /// <summary>
    /// All is 0x01 | 0x02 | 0x04 = 0x07.
    /// </summary>
    All = PreAction | AsyncAction | PostAction
  }

  [Flags]
  public enum DiscoverableTypeMode {
    KnownType = 0x01
  }

  [Flags]
  public enum EntityAction {
    Nothing = 0,
    Remove = 0x01,
    Change = 0x02,
    Rollback = 0x04,
    Commit = 0x08,
    Add = 0x10,
    ChangeOriginal = 0x20,
    ChangeCurrentAndOriginal = 0x40,
    /// <summary>
    /// Each AddOn value keeps the Add bit: AddOnQuery is 0x100 | 0x10 = 0x110. So (action &amp;
    /// Add) != 0 holds for Add and for all three AddOn variants.
    /// </summary>
    AddOnQuery = 0x100 | Add,
    AddOnImport = 0x200 | Add,
    AddOnAttach = 0x800 | Add,
    Delete = 0x400
  }

  public enum EntityKind {
    Entity = 0,
    ComplexObject = 1,
    UDT = 2
  }

  public enum EntityReferenceLoadStrategy {
    Lazy = 0,
    DoNotLoad = 1,
    Load = 2
  }

  public enum EntityRelationRefConstraint {
    None = 0,
    Principal = 1,
    Dependent = 2
  }

  public enum EntityServiceOption {
    UseDefaultService = 0,
    UseLocalService = 1,
    UseDistributedService = 2
  }

  [Flags]
  public enum EntityState {
    Detached = 0x01,
    Unchanged = 0x02,
    Added = 0x04,
    Deleted = 0x08,
    Modified = 0x10,
    AnyAddedModifiedOrDeleted = Added | Deleted | Modified,
    /// <summary>
    /// AllButDetached is 0x02 | 0x04 | 0x08 | 0x10 = 0x1E, which is every state bit except Detached
    /// (0x01).
    /// </summary>
    AllButDetached = Unchanged | Added | Deleted | Modified
  }

  public enum EntityVersion {
    Default = 0,
    Original = 0x100,
    Current = 0x200,
    Proposed = 0x400
  }

  public enum FetchStrategy {
    CacheOnly = 0,
    DataSourceOnly = 1,
    DataSourceThenCache = 2,
    Optimized = 3,
    DataSourceAndCache = 4
  }

  public enum FixupTempIds {
    All = 0,
    InSaveListOnly = 1,
    /// <summary>
    /// No temp id fixup.
    /// </summary>
    None = 2
  }

  public enum GuidOrdering {
    CLR = 0,
    SqlServer = 1
  }
}

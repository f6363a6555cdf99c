using System;

namespace FensaFen.VisualStudio.OM.CodeGenerator {

  // flags like most other Framework enums, FileAttributeFlag
  // enum doesn't begin with Generated because visual studio template toolkit doesn't include system.flag

  /// <summary>
  ///  Enum used to identify the types of files generated for an entity object.
  /// </summary>
  public enum OMFileType : int {
    GeneratedClass = 1 << 0, // 1
    CustomizableClass = 1 << 1, // 2
    AddedAfter = 1 << 2, // 4
    AddedBefore = 1 << 3, // 8
    NonLinkedHelper = 1 << 4,
    PartialSave = 1 << 5,
    PartialPrepare = 1 << 6,
    PartialAfterLoad = 1 << 7,
    PartialAfterSave = 1 << 8,
    PartialBeforeLoader = 1 << 9,


    /// <summary>
    /// Covers bits 16 through 512; AddedAfter and AddedBefore are not part of it.
    /// </summary>
    NonLinked = NonLinkedHelper | PartialSave | PartialPrepare | PartialAfterLoad | PartialAfterSave | PartialBeforeLoader,
  }

  public static class OMFileTypeFns {

    public static Boolean IsGeneratedCode(this OMFileType ft) {
      // Tests one bit, so a value of 3 is both generated and customizable.
      return (ft & OMFileType.GeneratedClass) > 0;
    }

    public static Boolean IsCustomizableCode(this OMFileType ft) {
      return (ft & OMFileType.CustomizableClass) > 0;
    }

    public static Boolean IsNonLinked(this OMFileType ft) {
      return (ft & OMFileType.NonLinked) > 0;
    }

    public static Boolean IsLinked(this OMFileType ft) {
      // True only when none of the NonLinked bits is set, so GeneratedClass | AddedAfter (5)
      // counts as linked.
      return (ft & OMFileType.NonLinked) == 0;
    }

  }

}

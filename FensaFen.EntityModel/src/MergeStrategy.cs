namespace FensaFen.EntityModel {

  /// <summary>
  /// Defines how to handle conflicts during save or merge.
  /// </summary>
  public enum MergeStrategy {

    // Note: the Intellisense description for each of these Enum values are automatically derived from the
    // comment between the <summary></summary> tags.  DO NOT REMOVE THESE TAGS.

    /// <summary>
    /// The merge strategy is not applicable to the current merge behavior.
    /// </summary>
    NotApplicable = 0,

    /// <summary>
    /// Overwrite Upon Conflict.
    /// </summary>
    OverwriteChanges = 1,

    /// <summary>
    /// Preserve Pending Changes.
    /// </summary>
    PreserveChanges = 2,

    /// <summary>
    /// Preserve Pending Changes unless the Entity is Obsolete.
    /// </summary>
    PreserveChangesUnlessOriginalObsolete = 3,

    /// <summary>
    /// Preserve Pending Changes and Update the Original Values with External Updates.
    /// </summary>
    PreserveChangesUpdateOriginal = 4
  };

}

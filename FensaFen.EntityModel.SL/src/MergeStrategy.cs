/*
 * Merge strategies, plus an internal kind that tells query merges from import merges.
 */
namespace FensaFen.EntityModel {
  public enum MergeStrategy {
    NotApplicable,
    OverwriteChanges,
    PreserveChanges,
    PreserveChangesUnlessOriginalObsolete,
    PreserveChangesUpdateOriginal
  }

  internal enum MergeType {
    MergeFromQuery,
    MergeFromImport
  }
}

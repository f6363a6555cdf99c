using System;
using Garvinex.NHEntities;

namespace FensaFen.Persistence {

  /// <summary>
  /// Specifies the behavior when the previous state of a manager is restored.
  /// </summary>
  [Serializable]
  public class RestoreStrategy {

    /// <summary>
    /// This is the normal restore strategy which restores save options, query strategy and MergeStrategy.PreserveChanges
    /// </summary>
    public static RestoreStrategy Normal = new RestoreStrategy(true, true, MergeStrategy.PreserveChanges);

    /// <summary>
    /// Fields are set only by the constructor and have no setters, so an instance does not change
    /// after construction.
    /// </summary>
    private bool mRestoreSaveOptions;
    private bool mRestoreQueryStrategy;
    private MergeStrategy mMergeStrategy;

    /// <summary>
    /// The MergeStrategy
    /// </summary>
    public MergeStrategy MergeStrategy {
      get { return mMergeStrategy; }
    }

    /// <summary>
    /// Whether to restore the SaveOptions
    /// </summary>
    public bool RestoreSaveOptions {
      get { return mRestoreSaveOptions; }
    }

    /// <summary>
    /// Whether to restore the QueryStrategy
    /// </summary>
    public bool RestoreQueryStrategy {
      get { return mRestoreQueryStrategy; }
    }

    /// <summary>
    /// Construct a RestoreStrategy
    /// </summary>
    /// <param name="pRestoreSaveOptions">Whether to restore the SaveOptions</param>
    /// <param name="pRestoreQueryStrategy">Whether to restore the QueryStrategy</param>
    /// <param name="pMergeStrategy">The MergeStrategy - must not be MergeStrategy.NotApplicable</param>
    public RestoreStrategy(bool pRestoreSaveOptions, bool pRestoreQueryStrategy, MergeStrategy pMergeStrategy) {
      // NotApplicable is rejected, so every instance carries a concrete merge strategy.
      if (pMergeStrategy == MergeStrategy.NotApplicable) {
        throw new ArgumentException("MergeStrategy.NotApplicable is not supported.");  
      }
      mRestoreSaveOptions = pRestoreSaveOptions;
      mRestoreQueryStrategy = pRestoreQueryStrategy;
      mMergeStrategy = pMergeStrategy;
    }

    /// <summary>
    /// Two RestoreStrategies are equal if they have the same restore properties.
    /// </summary>
    /// <param name="pObject">The RestoreStrategy to compare to.</param>
    public override bool Equals(object pObject) {
      if (pObject == null) {
        return false;
      }
      RestoreStrategy restoreStrategy = pObject as RestoreStrategy;
      // The cast routes this comparison through the overloaded operator, which handles null
      // without calling Equals.
      if (restoreStrategy == (RestoreStrategy)null) {
        return false;
      }
      return (
        (restoreStrategy.RestoreQueryStrategy == this.RestoreQueryStrategy)
        && (restoreStrategy.RestoreSaveOptions == this.RestoreSaveOptions)
        && (restoreStrategy.MergeStrategy == this.MergeStrategy)
      );
    }

    /// <summary>
    /// Use == as usual
    /// </summary>
    public static bool operator == (RestoreStrategy x, RestoreStrategy y) {
      // Casting to object avoids recursing into this operator. Two nulls are equal, and null
      // versus non-null is not.
      if ((object)x == null) {
        return (object)y == null;
      }
      // Equals returns false for a null y.
      return x.Equals(y);
    }

    /// <summary>
    /// Use != as usual
    /// </summary>
    public static bool operator != (RestoreStrategy x, RestoreStrategy y) {
      return !(x == y);
    }

    /// <summary>
    /// Get the hashcode
    /// </summary>
    public override int GetHashCode() {
      // Boolean hashes are 1 or 0, so (true, false, M) and (false, true, M) both hash to (int)M +
      // 1. This stays consistent with Equals, which compares the same three values.
      return (int)this.MergeStrategy + this.mRestoreSaveOptions.GetHashCode() + this.mRestoreQueryStrategy.GetHashCode();
    }

  }
}

/*
 * Holds the settings for restoring saved state: whether save options come back, whether the query
 * strategy comes back, and which merge strategy applies. The constructor rejects
 * MergeStrategy.NotApplicable. Equality compares all three values. The private fields are data
 * members, so the settings survive data contract serialization.
 */
using System;

using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [DataContract]
  public class RestoreStrategy {

    public static RestoreStrategy Normal = 
      new RestoreStrategy(false, false, MergeStrategy.PreserveChanges);

    public RestoreStrategy(bool restoreSaveOptions, bool restoreQueryStrategy, MergeStrategy mergeStrategy) {
      if (mergeStrategy == MergeStrategy.NotApplicable) {
        throw new ArgumentException("MergeStrategy.NotApplicable is not supported.");
      }
      _restoreSaveOptions = restoreSaveOptions;
      _restoreQueryStrategy = restoreQueryStrategy;
      _mergeStrategy = mergeStrategy;
    }

    [DataMember]
    private bool _restoreSaveOptions;
    [DataMember]
    private bool _restoreQueryStrategy;
    [DataMember]
    private MergeStrategy _mergeStrategy;

    public MergeStrategy MergeStrategy {
      get { return _mergeStrategy; }
    }
    public bool RestoreSaveOptions {
      get { return _restoreSaveOptions; }
    }
    public bool RestoreQueryStrategy {
      get { return _restoreQueryStrategy; }
    }

    public override bool Equals(object pObject) {
      if (pObject == null) return false;
      var rs = pObject as RestoreStrategy;

      if (rs == null) return false;

      return rs.RestoreQueryStrategy == RestoreQueryStrategy && rs.RestoreSaveOptions == RestoreSaveOptions && rs.MergeStrategy == MergeStrategy;
    }
    /// <summary>
    /// Casting to object keeps this check from calling the operator again. Two nulls are equal; a
    /// null and a non-null are not.
    /// </summary>
    public static bool operator ==(RestoreStrategy x, RestoreStrategy y) {
      if ((object)x == null)
        return null == (object)y;

      return x.Equals(y);
    }

    public static bool operator !=(RestoreStrategy x, RestoreStrategy y) {
      return !(x == y);
    }


    /// <summary>
    /// Adds the merge strategy's numeric value to both flags' hash codes. Instances that are Equal
    /// have the same three values, so they always hash alike.
    /// </summary>
    public override int GetHashCode() {
      return 
      (int)this.MergeStrategy + 
      _restoreSaveOptions.GetHashCode() + 
      _restoreQueryStrategy.GetHashCode();
    }

  }
}

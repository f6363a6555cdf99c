using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A collection of properties used to restore an <see cref="EntityManager" />
  /// after it has been restored from a persisted state.
  /// </summary>
  [DataContract]
  public class RestoreStrategy {

    /// <summary>
    /// Whether to restore the save options.
    /// </summary>
    [DataMember]
    private bool _restoreSaveOptions;
    /// <summary>
    /// Whether to restore the query strategy.
    /// </summary>
    [DataMember]
    private bool _restoreQueryStrategy;
    /// <summary>
    /// Restores the desired <see cref="MergeStrategy" />.
    /// </summary>
    [DataMember]
    private MergeStrategy _mergeStrategy;

    /// <summary>
    /// Initializes a new instance of the <see cref="RestoreStrategy" /> class.
    /// </summary>
    /// <param name="restoreSaveOptions">whether to restore the save options.</param>
    /// <param name="restoreQueryStrategy">whether to restore the query strategy.</param>
    /// <param name="mergeStrategy">The desired merge strategy.</param>
    public RestoreStrategy(bool restoreSaveOptions, bool restoreQueryStrategy, MergeStrategy mergeStrategy) {
      // NotApplicable is rejected, so an instance always holds a concrete merge strategy.
      if (mergeStrategy == MergeStrategy.NotApplicable) {
        throw new System.ArgumentException("MergeStrategy.NotApplicable is not supported.");
      }

      _restoreSaveOptions = restoreSaveOptions;
      _restoreQueryStrategy = restoreQueryStrategy;
      _mergeStrategy = mergeStrategy;
    }

    /// <summary>
    /// Gets the <see cref="MergeStrategy" />.
    /// </summary>
    /// <value>The <see cref="MergeStrategy" />.</value>
    public MergeStrategy MergeStrategy {
      get {
        return _mergeStrategy;
      }
    }

    /// <summary>
    /// Gets whether to restore save options.
    /// </summary>
    public bool RestoreSaveOptions {
      get {
        return _restoreSaveOptions;
      }
    }

    /// <summary>
    /// Gets whether to restore the query strategy.
    /// </summary>
    public bool RestoreQueryStrategy {
      get {
        return _restoreQueryStrategy;
      }
    }

    /// <summary>
    /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="RestoreStrategy"/>.
    /// </summary>
    /// <param name="pObject">The object to compare with the current <see cref="RestoreStrategy"/>.</param>
    /// <returns>
    /// 	<c>true</c> if objects are equal; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object pObject) {
      if (pObject == null) {
        return false;
      }

      var y = pObject as RestoreStrategy;
      // The cast to the type makes this use the overloaded == below, which handles null without
      // recursing back into Equals.
      if (y == (RestoreStrategy)null) {
        return false;
      }

      return (y.RestoreQueryStrategy == this.RestoreQueryStrategy) &&
             (y.RestoreSaveOptions == this.RestoreSaveOptions) &&
             (y.MergeStrategy == this.MergeStrategy);
    }

    /// <summary>
    /// Implements the operator ==.
    /// </summary>
    /// <param name="x">The left side.</param>
    /// <param name="y">The right side.</param>
    /// <returns>
    /// The result of the operator - true or false.
    /// </returns>
    public static bool operator ==(RestoreStrategy x, RestoreStrategy y) {
      // The cast to object forces a reference null check; using == on the type here would recurse
      // into this operator forever.
      if ((object)x == null) {
        return null == (object)y;
      }
      return x.Equals(y);
    }

    /// <summary>
    /// Implements the operator !=.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>
    /// 	<c>true</c> if the objects are not equal; otherwise, <c>false</c>.
    /// </returns>
    public static bool operator !=(RestoreStrategy x, RestoreStrategy y) {
      return !(x == y);
    }

    /// <summary>
    /// Serves as a hash function for a particular type. 
    /// </summary>
    /// <returns>
    /// A hash code for the current <see cref="RestoreStrategy"/>.
    /// </returns>
    public override int GetHashCode() {
      // The two bools hash to 0 or 1 and are summed with the enum value, so equal instances always
      // get equal hashes. Collisions such as (true, false) and (false, true) are accepted.
      return (int)this.MergeStrategy + _restoreSaveOptions.GetHashCode() + _restoreQueryStrategy.GetHashCode();
    }


    /// <summary>
    /// A <see cref="RestoreStrategy" /> that restores an <see cref="EntityManager"/> with the
    /// default save options, query strategy, and <see cref="MergeStrategy.PreserveChanges" />.
    /// </summary>
    public static RestoreStrategy Normal = new RestoreStrategy(false, false, MergeStrategy.PreserveChanges);
  }
}

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
namespace FensaFen.EntityModel
{

  /// <summary>
  /// Encapsulates the eventual results and actions performed by 
  /// an asynchronous SaveChanges operation.
  /// </summary>
  /// <example>
  /// <code language="CS">
  /// var query = new EntityQuery&lt;Order&gt;();
  /// var op = em1.ExecuteQueryAsync(query, delegate(EntityQueryOperation q) {
  ///               var newResults = q.Results;
  ///             });
  /// </code>
  /// </example>
  public class EntitySaveOperation : BaseOperation<EntitySavedEventArgs, EntitySaveOperation> {

    /// <summary>
    /// Construct an instance with a specified query, callback and userState
    /// </summary>
    /// <param name="saveWorkState">Identifies entities to be saved. </param>
    /// <param name="userState">Optional value that can be used to distinguish this SaveChanges from others.</param>
    /// <param name="callback">Delegate to be called when asynchronous query has completed.</param>
    public EntitySaveOperation(SaveWorkState saveWorkState, object userState, Action<EntitySaveOperation> callback)
      : this(callback, new EntitySavedEventArgs(saveWorkState, userState)) {

    }

    /// <summary>
    /// Internal constructor that takes prebuilt event args, so a test can supply its own.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntitySaveOperation(Action<EntitySaveOperation> callback, EntitySavedEventArgs args)
      : base(callback, args) {

    } 

    /// <summary>
    /// A list of entities involved in the save operation.
    /// </summary>
    public IList<object> Entities {
      get { return TypedEventArgs.Entities; }
    }

    /// <summary>
    ///  Results of the save operation
    /// </summary>
    public SaveResult SaveResult {
      get { return TypedEventArgs.SaveResult; }
    }

    /// <summary>
    /// Returns an exception (possibly null) if an error occurred during the save.
    /// </summary>
    public EntityManagerSaveException Exception {
      // Null when the save succeeded; the save error is surfaced through this property.
      get { return TypedEventArgs.Exception; }
    }
  }
}

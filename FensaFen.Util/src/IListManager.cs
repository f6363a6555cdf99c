using System.Collections;

namespace FensaFen.Util {
  /// <summary>
  /// IListManager is implemented by objects which want to be able to hold reference
  /// to IList objects.  
  /// </summary>
  /// <remarks>
  /// Any object which implements <see cref="FensaFen.Util.IHasListManager"/> will include all the 
  /// functionality of an IListManager without having to implement any of the methods. 
  /// </remarks>
  public interface IListManager {

    /// <summary>
    /// Adds a <seealso cref="System.Collections.IList"/> to the list manager so that its 
    /// ListManager property is set and is stored internally.
    /// </summary>
    /// <param name="pList">The IList being managed.</param>
    /// <param name="pRefresh">Whether to refresh the list initially or not when it is added.</param>
    void ManageList(IList pList, bool pRefresh);

    /// <summary>
    /// Removes the <seealso cref="System.Collections.IList"/> from the list manager.
    /// </summary>
    /// <param name="pList">The IList being removed.</param> 
    void UnmanageList(IList pList);

    /// <summary>
    /// Returns whether an IList is currently being managed by the ListManager.
    /// </summary>
    /// <param name="pList">The IList</param>
    /// <returns>True if the item is currently being managed, false otherwise</returns>
    bool ContainsList(IList pList);
  }
}

using System.Collections;

namespace FensaFen.Core {
  /// <summary>
  /// Interface to manage an IList instance.
  /// </summary>
  public interface IListManager {
    /// <summary>
    /// Begin managing a list instance.
    /// </summary>
    /// <param name="pList">List instance.</param>
    void ManageList(IList pList, bool pRefresh);

    /// <summary>
    /// End managing a list instance.
    /// </summary>
    /// <param name="pList">List instance.</param>
    void UnmanageList(IList pList);

    /// <summary>
    /// Check whether or not this list manager is managing a specified list.
    /// </summary>
    /// <param name="pList">List instance.</param>
    bool ContainsList(IList pList);

  } // IListManager
}

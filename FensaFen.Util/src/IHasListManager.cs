namespace FensaFen.Util {

  /// <summary>
  /// IHasListManager is implemented by objects which have a ListManager property.
  /// </summary>
  /// <remarks>
  /// If an object has <see cref="IHasListManager"/> then it will automatically inherit
  /// a <see cref="FensaFen.Util.IListManager"/>. 
  /// </remarks>
  public interface IHasListManager {

    /// <summary>ListManager</summary>
    /// <value>Get or set the ListManager.</value>
    /// <remarks>
    /// The ListManager stores the IList on which a List Object is managing
    /// when used in a data binding scenario.  Each call to Manage List, adds the list
    /// to a collection only if it is not already stored, and sets the ListManager property 
    /// of the object currently being passed in.  
    /// </remarks>
    IListManager ListManager { get; set; }
  }
}

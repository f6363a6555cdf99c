using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Links one or more NavigationPaths together for processing in a single request.
  /// </summary>
  public class NavigationSet {

    /// <summary>
    /// Static empty NavigationSet
    /// </summary>
    public static NavigationSet Empty = new NavigationSet();

    private List<NavigationPath> _navPaths = new List<NavigationPath>();

    /// <summary>
    /// New empty NavigationSet
    /// </summary>
    public NavigationSet() {
      // Only this constructor sets the flag; the others leave it at the bool default, which is
      // also false.
      IsQueryCacheable = false;
    }

    /// <summary>
    /// New empty NavigationSet
    /// </summary>
    public NavigationSet(Type rootType) {
      // A set built this way has a fixed root before any path is added, so later paths must match
      // it.
      RootType = rootType;
    }

    /// <summary>
    /// New NavigationSet populated with the specified paths
    /// </summary>
    /// <param name="navPaths">IEnumerable of NavigationPaths that make up this set</param>
    public NavigationSet(IEnumerable<NavigationPath> navPaths) {
      // Paths go through Add, so overlapping prefixes are merged and mixed roots throw here.
      navPaths.ForEach(np => Add(np));
    }

    /// <summary>
    /// Returns whether this NavigationSet has an error.
    /// </summary>
    public bool HasError {
      get {
        return !string.IsNullOrEmpty(ErrorMessage);
      }
    }

    /// <summary>
    /// Returns nay error that occured during the execution of this NavigationSet.
    /// </summary>
    public string ErrorMessage { get; internal set; }

    /// <summary>
    /// Returns the RootType for this navigation set. All NavigationPaths must have the
    /// same RootType.
    /// </summary>
    public Type RootType { get; private set; }

    /// <summary>
    /// Returns whether this NavigationSet can be added to the query cache.
    /// </summary>
    public bool IsQueryCacheable { get; set; }
    
    /// <summary>
    /// Returns a read-only collection of the NavigationPaths contained in this NavigationSet.
    /// </summary>
    public ReadOnlyCollection<NavigationPath> NavigationPaths {
      get { return _navPaths.AsReadOnly(); }
    }

    /// <summary>
    /// Overridden method. Returns a string representation of this NavigationSet.
    /// </summary>
    public override string ToString() {
      return NavigationPaths.Aggregate(string.Empty, (result, np) => result + np.ToString() + "\n");
    }

    /// <summary>
    /// Add a NavigationPath to this NavigationSet.
    /// </summary>
    /// <param name="navPath">NavigationPath to be added.</param>
    /// <returns>True if the path was added - false if it is a subset of a path already contained in this NavigationSet</returns>
    /// <exception cref="ArgumentException">Thrown if the NavigationPath does not have the same RootType.</exception>
    public bool Add(NavigationPath navPath) {
      // The first path added fixes RootType for the whole set.
      if (RootType == null) {
        RootType = navPath.RootType;
      } else {
        if (RootType != navPath.RootType) {
          throw new ArgumentException("Each 'navPath' RootType must be the same for all navPaths in a NavigationSet");
        }
      }
      // A path that is a prefix of one already held adds nothing to the load, so it is rejected.
      if (_navPaths.Any(np => navPath.IsSubsetOf(np))) {
        return false;
      }
      // A held path that is a prefix of the new one is replaced in place. Only the first such
      // match is replaced; any further prefixes stay in the list.
      var index = _navPaths.IndexOf(np => np.IsSubsetOf(navPath));
      if (index == -1) {
        _navPaths.Add(navPath);
      } else {
        _navPaths[index] = navPath;
      }
      return true;
    }

    internal NavigationContext ToNavigationContext() {
      // Only property names are passed on, one list of names per path, in path order.
      var rawNavPaths = NavigationPaths.Select(np => np.Properties.Select(pi => pi.Name).ToList()).ToList();
      return new NavigationContext(rawNavPaths);
    }


  }

}

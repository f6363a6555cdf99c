// Stand-in for Telerik.Windows.Data.RadObservableCollection<T>: an ObservableCollection whose
// notifications can be held off and given as one Reset.
namespace Telerik.Windows.Data {
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Collections.Specialized;

  /// <summary>Stand-in: ObservableCollection with suspendable notifications and AddRange.</summary>
  public class RadObservableCollection<T> : ObservableCollection<T> {
    bool _suspended;

    public void SuspendNotifications() {
      _suspended = true;
    }

    public void ResumeNotifications() {
      _suspended = false;
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public void AddRange(IEnumerable<T> items) {
      foreach (var item in items) Add(item);
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e) {
      if (!_suspended) base.OnCollectionChanged(e);
    }
  }
}

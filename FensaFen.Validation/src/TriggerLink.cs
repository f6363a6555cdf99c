/*
 * Pairs a TriggerItem with an optional navigator delegate that maps a source instance to the
 * instance to verify, plus a flag saying whether that result holds several targets.
 */
namespace FensaFen.Validation {
  /// <summary>
  /// Getter delegate returning a target instance given the instance supplied.
  /// </summary>
  /// <param name="sourceInstance"></param>
  /// <returns></returns>
  public delegate object TriggerTargetNavigator(object sourceInstance);

  public class TriggerLink {

    TriggerItem _triggerItem;
    TriggerTargetNavigator _targetNavigator;
    bool _returnsMultipleTargets;
                             
    public TriggerLink(TriggerItem triggerItem, TriggerTargetNavigator triggerTargetNavigator, bool returnsMultipleTargets) {
      _triggerItem = triggerItem;
      _targetNavigator = triggerTargetNavigator;
      _returnsMultipleTargets = returnsMultipleTargets;
    }

    public TriggerItem TriggerItem {
      get { return _triggerItem; }
    }

    public TriggerTargetNavigator TargetNavigator {
      get { return _targetNavigator; }
    }

    public bool ReturnsMultipleTargets {
      get { return _returnsMultipleTargets; }
    }

    public object GetTarget(object sourceInstance) {
      // With no navigator the source instance is its own target, so a link on the same object
      // needs no delegate.
      if (_targetNavigator == null) return sourceInstance;
      return _targetNavigator(sourceInstance);
    }
  }
}

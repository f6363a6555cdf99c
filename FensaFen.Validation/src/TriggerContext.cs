using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Instance describing the context surrounding the trigger. This class contains a current reference to the target
  /// instance, the triggering item, the timing of the trigger, executed, and the proposed value, for which the
  /// timing validateBeforeSet if TriggerTiming.BeforeSet, null, otherwise.
  /// </summary>
  [DataContract]   
  public class TriggerContext {

    /// <summary>
    /// The fields are set through the constructor or by internal setters, so callers outside the
    /// assembly can only read them.
    /// </summary>
    TriggerItem _triggerItem;
    TriggerTiming _timing;
    object _triggerItemInstance;
    object _proposedValue;

#pragma warning disable 1591
    /// <summary>
    /// proposedValue holds the incoming value for before-set triggers.
    /// </summary>
    public TriggerContext(TriggerItem triggerItem, object triggerItemInstance, TriggerTiming timing, object proposedValue) {
#pragma warning restore 1591
      this._triggerItem = triggerItem;
      this._timing = timing;
      this._triggerItemInstance = triggerItemInstance;
      this._proposedValue = proposedValue;
    }

    [DataMember]                             
    public TriggerItem TriggerItem {
      get { return _triggerItem; }
      internal set { _triggerItem = value; }
    }

    [DataMember]          
    public TriggerTiming Timing {
      get { return _timing; }
      internal set { _timing = value; }
    }

    [DataMember]          
    public object TriggerItemInstance {
      get { return _triggerItemInstance; }
      internal set { _triggerItemInstance = value; }
    }

    /// <summary>
    /// Only available on before property setter.
    /// </summary>
    [DataMember]          
    public object ProposedValue {
      // Holds the value only for before-set triggers. For other timings, it holds whatever the
      // creator passed.
      get { return _proposedValue; }
      internal set { _proposedValue = value; }
    }
  }
}

/*
 * Flag values choosing when verifiers run; the combined members OR the single flags together.
 */
using System;

namespace FensaFen.Validation {

  [Flags]
  public enum VerifierExecutionModes {
    Inherit = 0,

    Disabled = 1,

    /// <summary>
    /// 2 &lt;&lt; 0, 2 &lt;&lt; 1 and 2 &lt;&lt; 2 give 2, 4 and 8, so no flag overlaps Disabled
    /// (1).
    /// </summary>
    Instance = 2 << 0,

    OnBeforeSetTriggers = 2 << 1,

    OnAfterSetTriggers = 2 << 2,

    InstanceAndOnBeforeSetTriggers = Instance | OnBeforeSetTriggers,

    InstanceAndOnAfterSetTriggers = Instance | OnAfterSetTriggers,

    All = Instance | OnBeforeSetTriggers | OnAfterSetTriggers,
  }

}

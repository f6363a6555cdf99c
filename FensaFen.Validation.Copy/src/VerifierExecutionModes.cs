using System;
using System.Linq;

namespace FensaFen.Validation {
  /// <summary>
  /// Type of verifier execution
  /// </summary>
  [Flags]
  public enum VerifierExecutionModes {
    /// <summary>
    /// Use the default setting from the <see cref="VerifierEngine"/> or another related <see cref="VerifierOptions"/> object.
    /// </summary>
    Inherit = 0,
    /// <summary>
    /// No verifiers will execute - at all
    /// </summary>
    Disabled = 1,
    /// <summary>
    /// Execute only verifiers where TargetType is an exact match of instance type checked
    /// </summary>
    Instance = 1 << 1,
    /// <summary>
    /// Execute only verifier triggered on a before setter event of a property value
    /// </summary>
    OnBeforeSetTriggers = 1 << 2,
    /// <summary>
    /// Execute only verifier triggered on a after setter event of a property value
    /// </summary>
    OnAfterSetTriggers = 1 << 3,
    /// <summary>
    /// General code for Instance and On Before Set Triggers.
    /// </summary>
    InstanceAndOnBeforeSetTriggers = Instance | OnBeforeSetTriggers,
    /// <summary>
    /// General code for Instance and On After Set Triggers.
    /// </summary>
    InstanceAndOnAfterSetTriggers = Instance | OnAfterSetTriggers,
    /// <summary>
    /// General code for all execution modes
    /// </summary>
    All = Instance | OnBeforeSetTriggers | OnAfterSetTriggers
  }
}

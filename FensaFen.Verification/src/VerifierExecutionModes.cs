namespace FensaFen.Verification {

  /// <summary>
  /// Flags that control which types of validators are executed as the result of a 
  /// call to <see cref="VerifierMgr.ExecuteVerifierTree(object, VerifierResultCollection)"/>.
  /// </summary>
  [System.Flags]
  public enum VerifierExecutionModes {
    /// <summary>
    /// No verifiers are executed.
    /// </summary>
    Disabled = 0,
    /// <summary>
    /// Instance verifiers are executed.  This setting must be applied to execute any verifiers.
    /// </summary>
    Instance = 0x1,
    /// <summary>
    /// Preset triggers are executed.
    /// </summary>
    OnPresetTriggers = 0x2,
    /// <summary>
    /// Postset triggers are executed.
    /// </summary>
    OnPostsetTriggers = 0x4,
    /// <summary>
    /// Both instance and preset trigger verifiers are executed.
    /// </summary>
    InstanceAndOnPresetTriggers = Instance|OnPresetTriggers,
    /// <summary>
    /// Both instance and postset trigger verifiers are executed.
    /// </summary>
    InstanceAndOnPostsetTriggers = Instance|OnPostsetTriggers,
    /// <summary>
    /// Instance and all types of trigger verifiers are executed.
    /// </summary>
    All = Instance|OnPresetTriggers|OnPostsetTriggers
  }
}

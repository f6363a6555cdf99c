namespace FensaFen.DevTools.DeploymentTester {
  /// <summary>
  /// The possible statuses after a call to Deploy
  /// </summary>
  public enum ErrorType {
    /// <summary>
    /// Zero, so a default value means no error. The form flags the build type box only for
    /// InvalidBuildPath.
    /// </summary>
    None = 0,
    /// <summary>
    /// Specified Source Path is invalid
    /// </summary>
    InvalidSourcePath,
    /// <summary>
    /// The Build Path for the source path cannot be determined
    /// </summary>
    InvalidBuildPath,
    /// <summary>
    /// A Project file was not found in the source path
    /// </summary>
    NoProjectFileFound,
    /// <summary>
    /// Any other problem
    /// </summary>
    Other
  }
}

namespace FensaFen.Util {
  /// <summary>
  /// The executables path part of InternalFns (the installer helpers and the toolbox installer).
  /// </summary>
  public static partial class InternalFns {

    /// <summary>
    /// The folder that holds the FensaFen executables and assemblies, with the "Instructional Units"
    /// beneath it: the product folder, as FensaFen.Core's InternalFns finds it.
    /// </summary>
    public static string GetFensaFenExecutablesPath() {
      return FensaFen.Core.InternalFns.GetFensaFenExecutablesPath(FensaFen.Core.InternalFns.FensaFenExecutableType.Full);
    }
  }
}

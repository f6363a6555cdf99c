using System.Reflection;

//Provides web deployment topology for two-tier client/server solution (startup only).

[assembly: AssemblyDefaultAlias("FensaFen.UI.WinForms.Deployment")]
[assembly: AssemblyDescription("Provides web deployment topology for two-tier client/server solution (startup only).")]

namespace FensaFen.UI.WinForms.Deployment {
  /// <summary>
  /// The class provides web deployment topology for two-tier client/server solution (startup only).
  ///</summary>
  public class NamespaceDoc {

    /// <summary>
    /// The class provides web deployment topology for two-tier client/server solution (startup only).
    ///</summary>
    public NamespaceDoc() {
    }
  }
}

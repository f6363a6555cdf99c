namespace FensaFen.Core {
  /// <summary>
  /// The naming part of InternalFns (the loading part is FensaFen.VisualStudio.TemplateWizards' src/FensaFen/Core/InternalFns.cs).
  /// </summary>
  internal static partial class InternalFns {

    /// <summary>
    /// The name under which a FensaFen assembly is loaded: its simple name followed by
    /// <see cref="FensaFenAssemblyExtn"/> (empty: no version, culture or key token).
    /// </summary>
    public static string GetFensaFenAssemblyName(string pAssemblyName) {
      return pAssemblyName.Trim() + FensaFenAssemblyExtn;
    }

    /// <summary>
    /// Whether the entity model runs over Entity Framework 6 (the EntityFramework assembly) rather
    /// than the framework's System.Data.Entity.
    /// </summary>
    public static bool IsUsingEF6 {
      get { return true; }
    }

    /// <summary>
    /// The name of the FensaFen assembly that holds the EDM support for the EF version in use.
    /// </summary>
    public static string GetEdmAssemblyName(bool isUsingEF6) {
      return "FensaFen.EntityModel.Edm";
    }
  }
}

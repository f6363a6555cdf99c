/*
 * Bit-flag tests on OMFileType values; a file type counts as linked exactly when its NonLinked bit
 * is clear.
 */
namespace FensaFen.VisualStudio.OM.CodeGenerator {
  public static class OMFileTypeFns {
    
    public static bool IsGeneratedCode(this OMFileType ft) {
      return (ft & OMFileType.GeneratedCode) > 0;
    }

    public static bool IsCustomizableCode(this OMFileType ft) {
      return (ft & OMFileType.CustomizableCode) > 0;
    }

    public static bool IsNonLinked(this OMFileType ft) {
      return (ft & OMFileType.NonLinked) > 0;
    }

    public static bool IsLinked(this OMFileType ft) {
      return (ft & OMFileType.NonLinked) == 0;
    }
  }
}

/*
 * Options T4FileManager reads: classes per generated file and OData references.
 */
namespace FensaFen.VisualStudio.OM.CodeGenerator {
  public class TemplateSettings {
    public int  MaxClassesPerFile { get; set; }

    public bool ODataEnabled { get; set; }
  }

}

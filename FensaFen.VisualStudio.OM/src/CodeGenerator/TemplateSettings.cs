/*
 * Plain settings holder: a per-file class limit and an OData switch, defaulting to zero and false.
 */
using FensaFen.VisualStudio.OM.CodeGenerator;

namespace FensaFen.VisualStudio.OM.CodeGenerator
{
    public class TemplateSettings
    {
        public int MaxClassesPerFile { get; set; }
        public bool ODataEnabled { get; set; }
    }
}

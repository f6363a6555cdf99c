/*
 * Concrete domain model template wrapping a text transformation, with a static factory that loads
 * it from an assembly.
 */
using FensaFen.VisualStudio.OM.CodeGenerator;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.VisualStudio.TextTemplating;
using EnvDTE;
using System.CodeDom.Compiler;
using System.Reflection;

namespace FensaFen.VisualStudio.OM.CodeGenerator {
    public class DomainModelTemplate : BaseDomainModelTemplate {
        public DomainModelTemplate(TextTransformation textTransformation) : base(textTransformation) {
        }

        /// <summary>
        /// Fixes the inherited generic loader's type argument to this class, so callers get a
        /// DomainModelTemplate back.
        /// </summary>
        public static DomainModelTemplate LoadFrom(Assembly assembly, TextTransformation textTransformation) {
            return LoadFrom<DomainModelTemplate>(assembly, textTransformation);
        }
    }
}

using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using System.Linq;

using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
    /// <summary>
    /// Helper static class with some common operations.
    /// </summary>
    public static class SchemaHelper {
        /// <summary>
        /// /// Retrieves the entire EntityContainer XElement from any child Element
        /// </summary>
        /// <param name="schemaElement">Any element in the schema containing the EntityContainer</param>
        /// <returns></returns>
        public static XElement GetEntityContainer(XElement schemaElement) {
            // Only the 2009/11 CSDL namespace is recognised; older EDMX namespaces give no match.
            XName containerName = XName.Get("EntityContainer", "http://schemas.microsoft.com/ado/2009/11/edm");
            // First throws when no EntityContainer encloses or lies below the element given.
            return schemaElement.AncestorsAndSelf(containerName).Concat(schemaElement.Descendants(containerName)).First();
        }
        /// <summary>
        /// /// Every node may have extended properties created for it (for the Property Window) Each of these checks 
        /// 
        /// the namespace of the node and determines if the Designer should add ExtendedProperties for the node.    
        /// 
        /// In this way, the designer can add extra functionality to the Entity Designer and only show these properties
        ///  for the known Elements/Namespaces. This method is called from all XElements. If this method returns 
        ///  false, no other EDM properties are added
        /// </summary>
        /// <param name="schemaElement"></param>
        /// <returns></returns>
        public static bool ShouldCreateProperty(XElement schemaElement) {
            // Limits the extended properties to conceptual-model elements; storage and mapping
            // elements get none.
            return schemaElement.Name.Namespace.NamespaceName == "http://schemas.microsoft.com/ado/2009/11/edm";
        }
    }
}

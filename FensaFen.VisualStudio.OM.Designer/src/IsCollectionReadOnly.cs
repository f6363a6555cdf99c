/*
 * Adds a read-only-collection flag for navigation properties, stored as an attribute on the
 * navigation property element itself rather than on the EntityContainer. Setting the flag to true
 * first checks the model. The association named in the Relationship attribute is looked up in the
 * same schema, and its End whose Role equals ToRole is found. Only a Multiplicity of "*" is
 * accepted; otherwise an exception is thrown before any change scope opens, so the attribute stays
 * as it was. Clearing the flag is never checked.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using System.Linq;
using FensaFen.EntityModel.Edm.Metadata;

using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
    internal class IsCollectionReadOnlyProperty {

        public IsCollectionReadOnlyProperty(XElement parent, PropertyExtensionContext context) {
            _context = context;
            _parent = parent;
        }

        [Description("Whether the collection returned by this property is read only.")]
        [DefaultValue(false)]
        [Category("DevForce Code Generation")]
        [DisplayName("Is collection read only")]
        public bool IsReadOnly {
            get {
                return _parent.GetAttributeAsBool(IBConstants.IsCollectionReadOnly.XAttributeName, false);
            }
            set {
                if (value) {
                    Validate();
                }
                using (var change = _context.CreateChangeScope("DataSource Key")) {
                    _parent.SetAttribute(IBConstants.IsCollectionReadOnly.XAttributeName, value, false);
                    change.Complete();
                }
            }
        }

        private void Validate() {
            var associationName = _parent.GetAttributeAsString("Relationship");
            // Keeps the text after the last dot, so "Model.FK_Order_Customer" becomes
            // "FK_Order_Customer". With no dot, LastIndexOf gives -1 and Substring(0) keeps the
            // whole string.
            associationName = associationName.Substring(1 + associationName.LastIndexOf("."));
            var roleName = _parent.GetAttributeAsString("ToRole");

            // Need to go up 2 levels to get to 'Schema'
            var schemaEle = _parent.Parent.Parent;
            // Association and End are matched in the navigation property's own namespace, so they
            // are searched within the same CSDL schema version.
            var ns = _parent.Name.Namespace;
            var assocEle = schemaEle.Elements(ns + "Association")
                .FirstOrDefault(e => e.GetAttributeAsString("Name") == associationName);
            var endEle = assocEle.Elements(ns + "End")
                .FirstOrDefault(e => e.GetAttributeAsString("Role") == roleName);
            var multiplicity = endEle.GetAttributeAsString("Multiplicity");
            // Only "*" passes; a single-valued end such as "0..1" or "1" is rejected.
            if (multiplicity != "*") {
                throw new Exception("IsCollectionReadOnly can only be set on properties with a multiplicity of 'Many'.");
            }
        }

        private XElement _parent;
        private PropertyExtensionContext _context;
    }

    [EntityDesignerExtendedProperty(EntityDesignerSelection.ConceptualModelNavigationProperty)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IEntityDesignerExtendedProperty))]
    internal class IsCollectionReadOnlyNameFactory : IEntityDesignerExtendedProperty {

        public object CreateProperty(XElement element, PropertyExtensionContext context) {
            if (!SchemaHelper.ShouldCreateProperty(element)) {
                return null;
            }

            return new IsCollectionReadOnlyProperty(element, context);
        }
    }
}

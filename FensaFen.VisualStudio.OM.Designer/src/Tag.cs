/*
 * Attaches a free-form string attribute to the selected designer item: the model surface, an
 * entity type, a property, a navigation property, a complex type or a complex property. Unlike the
 * model-wide settings, the attribute is stored on the selected element itself, so each item
 * carries its own tag. The factory still returns null for elements outside the CSDL namespace, and
 * each write goes through a change scope that is completed.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;

using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
    internal class TagProperty {

        public TagProperty(XElement parent, PropertyExtensionContext context) {
            _context = context;
            _parent = parent;
        }

        [Category("DevForce Code Generation")]
        [DefaultValue("")]
        [Description("A free form string value.")]
        [DisplayName("Tag")]
        public string Tag {
            get {
                return _parent.GetAttributeAsString(IBConstants.Tag.XAttributeName);
            }
            set {
                using (var change = _context.CreateChangeScope("Tag")) {
                    _parent.SetAttribute(IBConstants.Tag.XAttributeName, value, "");
                    change.Complete();
                }
            }
        }

        private XElement _parent;
        private PropertyExtensionContext _context;
    }

    /// <summary>
    /// The selection flags are OR-ed together, so this one exported factory serves all six item
    /// kinds.
    /// </summary>
    [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface | EntityDesignerSelection.ConceptualModelEntityType | EntityDesignerSelection.ConceptualModelProperty | EntityDesignerSelection.ConceptualModelNavigationProperty | EntityDesignerSelection.ConceptualModelComplexType | EntityDesignerSelection.ConceptualModelComplexProperty)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IEntityDesignerExtendedProperty))]
    internal class TagFactory : IEntityDesignerExtendedProperty {

        public object CreateProperty(XElement element, PropertyExtensionContext context) {
            if (!SchemaHelper.ShouldCreateProperty(element)) {
                return null;
            }

            return new TagProperty(element, context);
        }

    }
}

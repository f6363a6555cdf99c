/*
 * Adds an on/off setting to the Entity Designer's property window when the model surface is
 * selected. The MEF-exported factory returns null for elements outside the CSDL namespace and
 * otherwise wraps the element. The property object then moves to the model's EntityContainer
 * element and reads and writes its value as an attribute there, so there is one setting per model
 * rather than one per selected element.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;

using Microsoft.Data.Entity.Design.Extensibility;
using FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {
    using FensaFen.VisualStudio.OM.CodeGenerator;
    using FensaFen.Util;

    internal class DevForceEnabledProperty {

        public DevForceEnabledProperty(XElement parent, PropertyExtensionContext context) {
            _context = context;
            _parent = parent;
            // The selected element is replaced by the EntityContainer found at or above it, or
            // else below it; GetEntityContainer throws if there is none.
            _parent = SchemaHelper.GetEntityContainer(parent);
        }

        [DisplayName("DevForce Enabled")]
        [Category("DevForce Code Generation")]
        [DefaultValue(false)]
        [Description("Whether DevForce code generation is enabled")]
        public bool Enabled {
            get {
                return _parent.GetAttributeAsBool(IBConstants.DevForceEnabled.XAttributeName, false);
            }
            set {
                using (var change = _context.CreateChangeScope("DataSource Key")) {
                    _parent.SetAttribute(IBConstants.DevForceEnabled.XAttributeName, value, false);
                    // Complete commits the scope's edit; leaving the using block without calling
                    // it would discard the attribute change.
                    change.Complete();
                }
            }
        }

        private XElement _parent;
        private PropertyExtensionContext _context;
    }

    [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IEntityDesignerExtendedProperty))]
    internal class DevForceEnabledNameFactory : IEntityDesignerExtendedProperty {

        public object CreateProperty(XElement element, PropertyExtensionContext context) {
            if (!SchemaHelper.ShouldCreateProperty(element)) {
                return null;
            }

            return new DevForceEnabledProperty(element, context);
        }

    }
}

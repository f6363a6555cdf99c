/*
 * Exposes, on the model surface, the choice of how CSDL/SSDL StoreGeneratedPattern mismatches are
 * handled. Like the other model-wide settings, the value lives as an attribute on the model's
 * EntityContainer. It is read and written through enum-class helpers with
 * HandleMappingIssuesMode.Default passed as the default, and is shown in the property grid through
 * a type converter. EdmxFixupProcessor takes a mode of this type and skips, fixes or only
 * annotates accordingly.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;

using Microsoft.Data.Entity.Design.Extensibility;
using FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {
    internal class HandleMappingIssuesProperty {

        public HandleMappingIssuesProperty(XElement parent, PropertyExtensionContext context) {
            _context = context;
            _parent = parent;
            // The setting belongs to the whole model, so the selected element is swapped for its
            // EntityContainer; this throws if none is found.
            _parent = SchemaHelper.GetEntityContainer(parent);
        }

        [Category("DevForce Code Generation")]
        [TypeConverter(typeof(HandleMappingIssuesModeTypeConverter))]        
        [Description("Determines how to handle CSDL/SSDL mapping mismatches discovered during the save of an entity model.")]
        [DisplayName("Handle Mapping Mismatches/Issues")]
        [DefaultValue("Fix")]
        public HandleMappingIssuesMode Mode {
            get {
                return _parent.GetAttributeAsEnumClass(IBConstants.HandleMappingIssuesMode.XAttributeName, HandleMappingIssuesMode.Default);
            }
            set {
                using (var change = _context.CreateChangeScope("Handle Mapping Mismatches/Issues")) {
                    _parent.SetAttributeWithEnumClass(IBConstants.HandleMappingIssuesMode.XAttributeName, value, HandleMappingIssuesMode.Default);
                    // Complete commits the edit; without it the scope would end with the attribute
                    // change discarded.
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
    internal class HandleMappingIssuesModeFactory : IEntityDesignerExtendedProperty {

        public object CreateProperty(XElement element, PropertyExtensionContext context) {
            if (!SchemaHelper.ShouldCreateProperty(element)) {
                return null;
            }

            return new HandleMappingIssuesProperty(element, context);
        }

    }


    // Mode type converter 
    public class HandleMappingIssuesModeTypeConverter : EnumClassTypeConverter<HandleMappingIssuesMode> {
    }

}

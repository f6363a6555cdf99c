/*
 * Exposes, for the model surface, which kind of validation attribute the generated code should
 * carry. The value is a ValidationAttributeMode enum class kept as an attribute on the model's
 * EntityContainer. It is read and written with ValidationAttributeMode.Default passed as the
 * default, and shown in the property grid through ValidationAttributeModeTypeConverter. The
 * factory declines elements outside the CSDL namespace by returning null, and each write runs
 * inside a change scope that is completed after the attribute is set.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;

using Microsoft.Data.Entity.Design.Extensibility;
using FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {
    internal class ValidationAttributeModeProperty {

        public ValidationAttributeModeProperty(XElement parent, PropertyExtensionContext context) {
            _context = context;
            _parent = parent;
            // The setting belongs to the whole model, so the selected element is swapped for its
            // EntityContainer, found at or above it, or else below it.
            _parent = SchemaHelper.GetEntityContainer(parent);
        }

        [Category("DevForce Code Generation")]
        [DefaultValue("DevForceVerification")]
        [DisplayName("Validation Attribute Mode")]
        [Description("The type of attribute to generate to handle validation.")]
        [TypeConverter(typeof(ValidationAttributeModeTypeConverter))]
        public ValidationAttributeMode Kind {
            get {
                return _parent.GetAttributeAsEnumClass(IBConstants.ValidationAttributeMode.XAttributeName, ValidationAttributeMode.Default);
            }
            set {
                using (var change = _context.CreateChangeScope("Validation Attribute Mode")) {
                    _parent.SetAttributeWithEnumClass(IBConstants.ValidationAttributeMode.XAttributeName, value, ValidationAttributeMode.Default);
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
    internal class ValidationAttributeModeFactory : IEntityDesignerExtendedProperty {

        public object CreateProperty(XElement element, PropertyExtensionContext context) {
            if (!SchemaHelper.ShouldCreateProperty(element)) {
                return null;
            }

            return new ValidationAttributeModeProperty(element, context);
        }

    }

    // Mode type converter 
    public class ValidationAttributeModeTypeConverter : EnumClassTypeConverter<ValidationAttributeMode> {
    }

}

/*
 * Adds a model-wide flag, stored on the EntityContainer, that turns on OData support in generated
 * code, subject to a license check. The check
 * AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.Universal) runs once per process, and its
 * result is cached in a static field shared by every instance. Without that right, the getter
 * reports false whatever the stored attribute says. The setter then refuses to enable the flag,
 * showing a message box and writing nothing, but turning the flag off is always written.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using System.Linq;

using Microsoft.Data.Entity.Design.Extensibility;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.Core;
using System.Windows.Forms;
using System.ComponentModel.Design;

namespace FensaFen.VisualStudio.OM.Designer {
    internal class ODataEnabledProperty {

        public ODataEnabledProperty(XElement parent, PropertyExtensionContext context) {
            _context = context;
            _parent = SchemaHelper.GetEntityContainer(parent);
        }

        [DefaultValue(false)]
        [Category("DevForce Code Generation")]
        [Description("Whether your EntityManager can be used as an OData DataService.  When enabled, the generated code for your EntityManager will contain additional attributes and code to support OData, and references to OData assemblies will be added to the project.")]
        [DisplayName("OData Enabled")]
        public bool Enabled {
            get {
                // This hides a stored true when the license does not allow it, without touching
                // the attribute.
                if (!CanEnable) {
                    return false;
                }
                return _parent.GetAttributeAsBool(IBConstants.ODataEnabled.XAttributeName, false);
            }
            set {
                if (value && !CanEnable) {
                    MessageBox.Show("Your license does not allow your model to be used from an OData data service.", "DevForce 2012");
                    // Returning here leaves the model unchanged, and no change scope is opened.
                    return;
                }
                using (var change = _context.CreateChangeScope("OData Enabled")) {
                    _parent.SetAttribute(IBConstants.ODataEnabled.XAttributeName, value, false);
                    change.Complete();
                }
            }
        }

        private static bool CanEnable {
            get {
                if (!_canEnable.HasValue) {
                    // This is computed on first access only; a later change in authorization is
                    // not seen for the rest of the process.
                    _canEnable = AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.Universal);
                }
                return _canEnable.Value;
            }
        }

        private XElement _parent;
        private PropertyExtensionContext _context;
        private static bool? _canEnable;
    }

    [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IEntityDesignerExtendedProperty))]
    internal class ODataEnabledNameFactory : IEntityDesignerExtendedProperty {

        public object CreateProperty(XElement element, PropertyExtensionContext context) {
            if (!SchemaHelper.ShouldCreateProperty(element)) {
                return null;
            }

            return new ODataEnabledProperty(element, context);
        }

    }
}

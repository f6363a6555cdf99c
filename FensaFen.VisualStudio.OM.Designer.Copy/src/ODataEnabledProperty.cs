/*
 * Puts an "OData Enabled" flag on the designer surface and stores it on the model's entity
 * container rather than on the element the designer passes in. The factory is registered for the
 * DesignerSurface selection; the constructor locates the first EntityContainer below the given
 * element. The getter and setter read and write a boolean attribute on that container, the setter
 * inside a change scope.
 */
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// ODataEnabledProperty defines a property on the data model in the Entity Designer.
  /// </summary>
  internal class ODataEnabledProperty {
    private XElement _parent;
    private PropertyExtensionContext _context;

    public ODataEnabledProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      // This assignment is replaced two lines later; every read and write goes to the
      // EntityContainer found below.
      _parent = parent;

      // Searches in the given element's default namespace, so the container must share it; First
      // throws InvalidOperationException when no EntityContainer is found, so construction fails
      // for such a model.
      var entityContainerName = XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName);
      _parent = parent.Descendants(entityContainerName).First();
    }

    [
    DisplayName("OData Enabled"),
    Category("DevForce Code Generation"),
    DefaultValue(false),
    Description("Whether your EntityManager can be used as an OData DataService.  " +
      "When enabled, the generated code for your EntityManager will contain additional " +
      "attributes and code to support OData, and references to OData assemblies will be added " +
      "to the project."),
    ]
    public bool Enabled {
      get {
        return _parent.GetAttributeAsBool(IBConstants.ODataEnabled.XAttributeName, false);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("OData Enabled")) {
          _parent.SetAttribute(IBConstants.ODataEnabled.XAttributeName, value, false);
          scope.Complete();
        }
      }
    }
  }

  /// <summary>
  /// ODataEnabledNameFactory creates the instance of the ODataEnabledProperty
  /// </summary>
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class ODataEnabledNameFactory : IEntityDesignerExtendedProperty {

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new ODataEnabledProperty(element, context);
    }
  }
} 

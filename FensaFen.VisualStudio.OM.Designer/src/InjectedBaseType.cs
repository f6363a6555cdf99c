/*
 * Lets the designer surface edit a base-type name stored on the model's entity container, with
 * spaces removed on entry. The factory builds the wrapper, whose constructor swaps the selected
 * element for its entity container, so the attribute is read and written there.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
  internal class InjectedBaseTypeProperty {

    public InjectedBaseTypeProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = SchemaHelper.GetEntityContainer(parent);
      _containerName = _parent.GetAttributeAsString("Name");
    }
    private string _containerName;
    private XElement _parent;

    #region InjectedBaseType

    /// <summary>
    /// Carries no DefaultValue attribute and the getter passes no fallback, so what an absent
    /// attribute reads as rests on GetAttributeAsString.
    /// </summary>
    [DisplayName("Injected Base Type")]
    [Description("The base type for all generated entities.")]
    [Category("DevForce Code Generation")]
    public string InjectedBaseType {
      get {
        return _parent.GetAttributeAsString(IBConstants.InjectedBaseType.XAttributeName);
      }
      set {
        // Only space characters are stripped, e.g. "Base< int >" becomes "Base<int>"; null or
        // empty is passed on unchanged.
        if (!String.IsNullOrEmpty(value)) value = value.Replace(" ", "");
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Injected Base Type")) {
          _parent.SetAttribute(IBConstants.InjectedBaseType.XAttributeName, value);
          scope.Complete();
        }
      }
    }
    private PropertyExtensionContext _context;

    #endregion

  }
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  internal class InjectedBaseTypeFactory : IEntityDesignerExtendedProperty {
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new InjectedBaseTypeProperty(element, context);
    }
  }
}

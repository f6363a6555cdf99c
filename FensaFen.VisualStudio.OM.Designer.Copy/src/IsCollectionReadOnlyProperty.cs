/*
 * Adds an "Is collection read only" flag to navigation properties in the Entity Designer and
 * refuses to turn it on for a navigation property whose target end is not many. The factory wraps
 * each selected navigation property element; the setter validates only when turning the flag on,
 * then writes the boolean attribute inside a change scope. Validate walks from the navigation
 * property up two levels to find the association and the end named by ToRole, and checks that
 * end's multiplicity.
 */
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System;
using System.Xml.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// IsCollectionReadOnlyProperty defines a property on a navigation property in the Entity Designer.
  /// </summary>
  internal class IsCollectionReadOnlyProperty {
    private XElement _parent;
    private PropertyExtensionContext _context;

    public IsCollectionReadOnlyProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [
    DefaultValue(false),
    DisplayName("Is collection read only"),
    Category("DevForce Code Generation"),
    Description("Whether the collection returned by this property is read only.")
    ]
    public bool IsReadOnly {
      get {
        return _parent.GetAttributeAsBool(IBConstants.IsCollectionReadOnly.XAttributeName, false);
      }
      set {
        // Clearing the flag skips validation, so writing false is never blocked by the
        // multiplicity check.
        if (value) {
          Validate();
        }
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Is collection read only")) {
          _parent.SetAttribute(IBConstants.IsCollectionReadOnly.XAttributeName, value, false);
          scope.Complete();
        }
      }
    }

    private void Validate()
    {
      var associationName = _parent.GetAttributeAsString("Relationship");
      // Keeps the text after the last dot: "Model.FK_Order_Customer" becomes "FK_Order_Customer";
      // with no dot, LastIndexOf gives -1 and the whole name is kept.
      associationName = associationName.Substring(1 + associationName.LastIndexOf("."));
      var roleName = _parent.GetAttributeAsString("ToRole");

      // Two levels up from the navigation property is the element holding its entity type, where
      // Association elements are searched in the navigation property's own XML namespace.
      var csdl = _parent.Parent.Parent;
      var ns = _parent.Name.Namespace;

      var association = csdl.Elements(ns + "Association").FirstOrDefault(e => e.GetAttributeAsString("Name") == associationName);
      var role = association.Elements(ns + "End").FirstOrDefault(e => e.GetAttributeAsString("Role") == roleName);
      var multiplicity = role.GetAttributeAsString("Multiplicity");

      // Only the "*" multiplicity passes; an end marked "1" or "0..1" throws, and the attribute is
      // left unchanged.
      if (multiplicity != "*")
      {
        throw new Exception("IsCollectionReadOnly can only be set on properties with a multiplicity of 'Many'.");
      }
    }
  }

  /// <summary>
  /// IsCollectionReadOnlyNameFactory creates the instance of the IsCollectionReadOnlyProperty.
  /// </summary>
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.ConceptualModelNavigationProperty)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class IsCollectionReadOnlyNameFactory : IEntityDesignerExtendedProperty {

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new IsCollectionReadOnlyProperty(element, context);
    }
  }
} 

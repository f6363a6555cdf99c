/*
 * Lets a conceptual property choose a concurrency strategy in the Entity Designer and keeps the
 * property's ConcurrencyMode attribute in step with it. The MEF factory wraps each selected
 * property element; the setter first checks the chosen strategy against the property's declared
 * Type, then, in one change scope, stores the strategy as an enum-class attribute and sets
 * ConcurrencyMode to "None" or "Fixed". The getter falls back to ConcurrencyStrategy.Default, and
 * ConcurrencyStrategyTypeConverter offers the strategy instances as a dropdown.
 */
using FensaFen.Core;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System;
using System.Xml.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// ConcurrencyStrategyProperty defines a property on a property for an Entity Designer element.
  /// </summary>
  internal class ConcurrencyStrategyProperty {
    private XElement _parent;
    private PropertyExtensionContext _context;

    public ConcurrencyStrategyProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [
    DefaultValue("None"),
    DisplayName("Concurrency Strategy"),
    Description("The strategy to use for concurrency handling with this property."),
    Category("DevForce Code Generation"),
    TypeConverter(typeof(ConcurrencyStrategyTypeConverter))
    ]
    public ConcurrencyStrategy Strategy {
      get {
        return _parent.GetAttributeAsEnumClass(IBConstants.ConcurrencyStrategy.XAttributeName, ConcurrencyStrategy.Default);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Concurrency Strategy")) {
          // Validate runs before any write, so a rejected strategy throws out of the using block
          // with nothing changed and Complete never called.
          Validate(value);
          _parent.SetAttributeWithEnumClass(IBConstants.ConcurrencyStrategy.XAttributeName, value, ConcurrencyStrategy.Default);
          // Reads the stored value back through the getter rather than using value; any strategy
          // that does not compare equal to None maps ConcurrencyMode to "Fixed".
          if (Strategy == ConcurrencyStrategy.None) {
            _parent.SetAttribute("ConcurrencyMode", "None");
          } else {
            _parent.SetAttribute("ConcurrencyMode", "Fixed");
          }
          scope.Complete();
        }
      }
    }

    /// <summary>
    /// Checks the strategy against the CSDL Type attribute by simple type name: a Type of
    /// "DateTimeOffset" fails for AutoDateTime because it is not "DateTime". Strategies other than
    /// the three Auto ones pass without any check.
    /// </summary>
    private void Validate(ConcurrencyStrategy value) {
      var propertyType = _parent.GetAttributeAsString("Type");

      if (value == ConcurrencyStrategy.AutoIncrement) {
        // The allowed values are the short Type.Name strings of TypeFns.IntegerTypes, matching the
        // unqualified form the Type attribute is compared in.
        var names = TypeFns.IntegerTypes.Select(t => t.Name);
        if (!names.Contains(propertyType)) {
          throw new Exception("AutoIncrement can only be set on properties with an Integer data type.");
        }
      } else if (value == ConcurrencyStrategy.AutoGuid) {
        if (!propertyType.Equals(typeof(Guid).Name)) {
          throw new Exception("AutoGuid can only be set on properties with a Guid data type.");
        }
      } else if (value == ConcurrencyStrategy.AutoDateTime) {
        if (!propertyType.Equals(typeof(DateTime).Name)) {
          throw new Exception("AutoDateTime can only be set on properties with a DateTime data type.");
        }
      }
    }
  }

  /// <summary>
  /// ConcurrencyStrategyFactory creates the instance of the ConcurrencyStrategyProperty.
  /// </summary>
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.ConceptualModelProperty)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class ConcurrencyStrategyFactory : IEntityDesignerExtendedProperty {

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new ConcurrencyStrategyProperty(element, context);
    }
  }
} 

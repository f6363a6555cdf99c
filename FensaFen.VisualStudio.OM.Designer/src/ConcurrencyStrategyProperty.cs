/*
 * Edits a property's concurrency strategy as an XML attribute and mirrors it into the element's
 * ConcurrencyMode attribute. The setter checks the chosen strategy against the property's Type
 * attribute, then writes the strategy, then sets ConcurrencyMode to None or Fixed, all inside one
 * designer change scope. A strategy that fails the check throws before anything is written.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using IB = FensaFen.EntityModel.Edm.Metadata;
using System.ComponentModel;
using IBCore = FensaFen.Core;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the DevForce-specific concurrency strategy extended property.
  /// </summary>
  internal class ConcurrencyStrategyProperty {
    XElement _parent;
    PropertyExtensionContext _context;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="context"></param>
    public ConcurrencyStrategyProperty(XElement parent, PropertyExtensionContext context)
    {
      _context = context;
      _parent = parent;
    }

    /// <summary>
    /// Gets or sets the concurrency strategy.
    /// </summary>
    [
      DisplayName("Concurrency Strategy"),
      Description("The strategy to use for concurrency handling with this property."),
      Category("DevForce Code Generation"),
      TypeConverter(typeof(ConcurrencyStrategyTypeConverter)),
      DefaultValue("None")
    ]
    public IB.ConcurrencyStrategy Strategy {
      get {
        return _parent.GetAttributeAsEnumClass<IB.ConcurrencyStrategy>(IB.IBConstants.ConcurrencyStrategy.XAttributeName, IB.ConcurrencyStrategy.Default);
      }
      set {
        using (EntityDesignerChangeScope change = _context.CreateChangeScope("Concurrency Strategy")) {
          // Validation comes first, so a rejected value throws before either attribute changes and
          // Complete is never reached.
          Validate(value);
          _parent.SetAttributeWithEnumClass<IB.ConcurrencyStrategy>(IB.IBConstants.ConcurrencyStrategy.XAttributeName, value, IB.ConcurrencyStrategy.Default);
          // This reads back through the getter, so the mode follows the stored strategy: None
          // gives ConcurrencyMode None, and every other strategy gives Fixed.
          if (Strategy == IB.ConcurrencyStrategy.None) {
            _parent.SetAttribute("ConcurrencyMode", "None");
          } else {
            _parent.SetAttribute("ConcurrencyMode", "Fixed");
          };
          change.Complete();
        }
      }
    }

    void Validate(IB.ConcurrencyStrategy value) {
      // Only AutoIncrement, AutoGuid and AutoDateTime are checked; any other strategy passes
      // whatever the Type. Matching is by simple CLR type name, so a Type of Guid matches
      // typeof(Guid).Name.
      var typeName = _parent.GetAttributeAsString("Type");
      if (value == IB.ConcurrencyStrategy.AutoIncrement) {
        // The allowed names come from the Name of each type in TypeFns.IntegerTypes, and the Type
        // attribute must equal one of them exactly.
        var typeNames = IBCore.TypeFns.IntegerTypes.Select(t => t.Name);
        if (!typeNames.Contains(typeName))
          throw new Exception("AutoIncrement can only be set on properties with an Integer data type.");
      } else if (value == IB.ConcurrencyStrategy.AutoGuid) {
        if (!typeName.Equals(typeof(Guid).Name))
          throw new Exception("AutoGuid can only be set on properties with a Guid data type.");
      } else if (value == IB.ConcurrencyStrategy.AutoDateTime) {
        if (!typeName.Equals(typeof(DateTime).Name))
          throw new Exception("AutoDateTime can only be set on properties with a DateTime data type.");
      };

    }

  }
}

/*
 * An enum-like class for when extra getter code runs: none, before, after, both, or Default. Or
 * merges two modes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class PropertyGetterMode : EnumClass {
    protected PropertyGetterMode(string name, string description) : base(name, description) { }
    public PropertyGetterMode Or(PropertyGetterMode mode) {
      // Examples: BeforeGet.Or(AfterGet) gives Both, None.Or(BeforeGet) gives BeforeGet, and
      // X.Or(null) or X.Or(X) gives X.
      if (mode == null || mode == None || mode == this) return this;
      if (this == None) return mode;
      return Both;
    }
    public static PropertyGetterMode None = new PropertyGetterMode("None", "None");
    public static PropertyGetterMode BeforeGet = new PropertyGetterMode("BeforeGet", "Before Get");
    public static PropertyGetterMode AfterGet = new PropertyGetterMode("AfterGet", "After Get");
    public static PropertyGetterMode Both = new PropertyGetterMode("Both", "Both");
    public static PropertyGetterMode Default = new PropertyGetterMode("Default", "Default");

    /// <summary>
    /// Static initializers run in declaration order, so the five instances exist before All is
    /// built, and All exists before AllButDefault filters it.
    /// </summary>
    public static readonly ReadOnlyCollection<PropertyGetterMode> All = EnumClass.GetInstances<PropertyGetterMode>();
    public static readonly ReadOnlyCollection<PropertyGetterMode> AllButDefault = All.Where(pgm => pgm != Default).ToList().AsReadOnly();
    public const string AttributeName       = "PropertyGetterMode";

    public static IEnumerable<PropertyGetterMode> GetInstances() {
      return All;
    }
  }
}

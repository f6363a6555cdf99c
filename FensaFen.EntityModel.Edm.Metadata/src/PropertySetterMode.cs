/*
 * An enum-like class for when extra setter code runs: none, before, after, both, or Default. Or
 * merges two modes, and And keeps only what both modes share.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class PropertySetterMode : EnumClass {
    protected PropertySetterMode(string name, string description) : base(name, description) { }

    public PropertySetterMode Or(PropertySetterMode mode) {
      // BeforeSet.Or(AfterSet) gives Both. None.Or(X) gives X.
      if (mode == null || mode == None || mode == this) return this;
      if (this == None) return mode;
      return Both;
    }

    public PropertySetterMode And(PropertySetterMode mode) {
      // Both.And(BeforeSet) gives BeforeSet, and X.And(Both) or X.And(null) gives X. Two different
      // single modes, such as BeforeSet.And(AfterSet), give None.
      if (mode == null || mode == Both || mode == this) return this;
      if (this == Both) return mode;
      if (mode == None || this == None) return None;
      return None;
    }

    public static PropertySetterMode None = new PropertySetterMode("None", "None");
    public static PropertySetterMode BeforeSet = new PropertySetterMode("BeforeSet", "Before Set");
    public static PropertySetterMode AfterSet = new PropertySetterMode("AfterSet", "After Set");
    public static PropertySetterMode Both = new PropertySetterMode("Both", "Both");
    public static PropertySetterMode Default = new PropertySetterMode("Default", "Default");

    /// <summary>
    /// Declared after the instances so that, with static initializers running in order, they are
    /// all constructed first. AllButDefault depends on All being declared above it.
    /// </summary>
    public static readonly ReadOnlyCollection<PropertySetterMode> All = EnumClass.GetInstances<PropertySetterMode>();
    public static readonly ReadOnlyCollection<PropertySetterMode> AllButDefault = All.Where(psm => psm != Default).ToList().AsReadOnly();

    public static IEnumerable<PropertySetterMode> GetInstances() {
      return All;
    }
  }
}

/*
 * Defines the binding modes OneWay, TwoWay and None as EnumClass instances, each paired with a
 * System.ComponentModel BindingDirection. GetInstances lists them through EnumClass.
 */
namespace FensaFen.EntityModel.Edm.Metadata {
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;

  using FensaFen.Core;

  /// <summary>
  /// Defines the permitted direction of data binding.
  /// </summary>
  /// <remarks>Values: OneWay, TwoWay, None</remarks>
  public class BindableMode : EnumClass {

    protected BindableMode(String name, BindingDirection bd)
      : base(name, name) {
      BindingDirection = bd;
    }

    public static BindableMode OneWay = new BindableMode("OneWay", BindingDirection.OneWay);
    public static BindableMode TwoWay = new BindableMode("TwoWay", BindingDirection.TwoWay);
    /// <summary>
    /// None also carries BindingDirection.OneWay, so compare instances rather than directions to
    /// tell it from OneWay.
    /// </summary>
    public static BindableMode None = new BindableMode("None", BindingDirection.OneWay);

    /// <summary>
    /// Default is the same object as TwoWay, and DefaultValueName holds that name as a compile-time
    /// constant.
    /// </summary>
    public static BindableMode Default = TwoWay;
    public const String DefaultValueName = "TwoWay";

    /// <summary>
    /// The setter is public, and a change applies to the shared static instance.
    /// </summary>
    public BindingDirection BindingDirection { get; set; }

    public static IEnumerable<BindableMode> GetInstances() {
      return EnumClass.GetInstances<BindableMode>();
    }
  }
}

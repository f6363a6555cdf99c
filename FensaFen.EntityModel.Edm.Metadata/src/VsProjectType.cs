/*
 * Fixed set of Visual Studio project kinds, each a named EnumClass instance flagged as Silverlight
 * or not. Static helpers filter the full instance list by that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using FensaFen.Core.Util;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class VsProjectType : EnumClass {
    #region Public references

    public static VsProjectType WinformApp = new VsProjectType("Windows Forms Application", false);
    public static VsProjectType WpfApp = new VsProjectType("WPF Application", false);
    public static VsProjectType ConsoleApp = new VsProjectType("Console Application", false);
    public static VsProjectType ClassLib = new VsProjectType("Class Library", false);
    public static VsProjectType SilverlightApp = new VsProjectType("Silverlight Application", true);
    public static VsProjectType SilverlightClassLib = new VsProjectType("Silverlight Class Library", true);

    #endregion

    /// <summary>
    /// The display name is passed as both base constructor arguments; being protected, instances
    /// come from the static fields or subclasses.
    /// </summary>
    protected VsProjectType(string name, bool isSilverlight) : base(name, name) { IsSilverlight = isSilverlight; }

    public static IEnumerable<VsProjectType> GetInstances() { return GetInstances<VsProjectType>(); }
    /// <summary>
    /// Filters on IsSilverlight; the next helper takes the complementary subset.
    /// </summary>
    public static IEnumerable<VsProjectType> GetStandardVsProjectTypes() { return GetInstances().Where(p => !p.IsSilverlight); }
    public static IEnumerable<VsProjectType> GetSilverlightVsProjectTypes() { return GetInstances().Where(p => p.IsSilverlight); }

    public bool IsSilverlight { get; private set; }
  }
}

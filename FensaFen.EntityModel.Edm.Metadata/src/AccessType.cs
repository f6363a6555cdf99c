/*
 * Defines the access modifiers as EnumClass instances, each holding its C# keyword, its VB keyword
 * and a restriction level, where a lower level means less restricted. ToString(language) picks the
 * keyword for a language. GetLeastRestrictive compares two instances by level. The getter and
 * setter lists filter whatever EnumClass.GetInstances returns for this type.
 */
namespace FensaFen.EntityModel.Edm.Metadata {
  using System;
  using System.Linq;
  using System.Collections.Generic;
  using FensaFen.Core;

  /// <summary>
  /// Used to signify the access modifier associated with a particular type or member.
  /// </summary>
  /// <remarks>Values: Public, Protected, Internal, Private, None</remarks>
  public class AccessType : EnumClass {

    protected AccessType(String name, String csharpName, String vbName, int level) : base(name, name) {
      CSharpName = csharpName;
      VBName = vbName;
      RestrictionLevel = level;
    }

    public static AccessType Public = new AccessType("Public", "public", "Public", 1);
    /// <summary>
    /// Protected and Internal share level 3, so GetLeastRestrictive on the pair returns its first
    /// argument.
    /// </summary>
    public static AccessType Protected = new AccessType("Protected", "protected", "Protected", 3);
    public static AccessType Internal = new AccessType("Internal", "internal", "Friend", 3);
    public static AccessType Private = new AccessType("Private", "private", "Private", 4);
    /// <summary>
    /// None has empty keywords, and its level 5 is the value GetGetterInstances filters on.
    /// </summary>
    public static AccessType None = new AccessType("None", "", "", 5);

    public String CSharpName { get; private set; }

    public String VBName { get; private set; }

    public int RestrictionLevel { get; private set; }

    /// <summary>
    /// Any language other than VB, CSharp included, yields the C# keyword.
    /// </summary>
    public String ToString(DotNetLanguage language) {
      if (language == DotNetLanguage.CSharp) {
        return this.CSharpName;
      } else if (language == DotNetLanguage.VB) {
        return this.VBName;
      } else {
        return this.CSharpName;
      }
    }

    /// <summary>
    /// Ties return a; for example, Public (1) against Private (4) fails the 1 &gt; 4 test and
    /// returns Public.
    /// </summary>
    public static AccessType GetLeastRestrictive(AccessType a, AccessType b) {
      if (a.RestrictionLevel > b.RestrictionLevel) {
        return b;
      } else {
        return a;
      }
    }

    public static IEnumerable<AccessType> GetGetterInstances() {
      //  None is not appropriate for getters
      return GetInstances<AccessType>().Where(a => a.RestrictionLevel != 5);
    }

    public static IEnumerable<AccessType> GetSetterInstances() {
      return GetInstances<AccessType>();
    }

  }
}

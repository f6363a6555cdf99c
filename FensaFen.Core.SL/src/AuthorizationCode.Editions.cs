using System;

namespace FensaFen.Core {
  /// <summary>
  /// Error is 0, so HasFlag(Error) is always true; test with (code &amp; flag) != 0. The derived
  /// members are ORs of the bits shown, e.g. X_AnyUniversal = 512 | 1024 = 1536. Bit values 2 and 4
  /// are unassigned. Enterprise flags do not include the matching Professional bits, so a check for
  /// one does not match the other.
  /// </summary>
  [Flags]
  internal enum AuthorizationCode:int {
    /// <summary>Unverified invalid code.</summary>
    Error = 0,
    /// <summary>Reserved. O/R Mapping only (SL Design, Professional, Enterprise).</summary>
    X_InternalUseOnly = 1,
    /// <summary>Date restricted license.</summary>
    DateRestriction = 1 << 5,
    /// <summary>Reserved. WinClient at Server only (SL Design, WinClient SKUs).</summary>
    DataCenterServer = 1 << 6,
    /// <summary>.NET Express versions</summary>
    Express = 1 << 11,
    /// <summary>Windows Client @Client only.</summary>
    ProfessionalWinClient = 1 << 3,
    /// <summary>Windows Client "unlimited Desktop" @Client only. (Enterprise subsumes Professional)</summary>
    EnterpriseWinClient = 1 << 4,
    /// <summary>Silverlight @Client only.</summary>
    ProfessionalSL = 1 << 7,
    /// <summary>Professional/Enterprise Silverlight edition (SL @Client, Sever). (Enterprise subsumes Professional)</summary>
    EnterpriseSL = 1 << 8,
    /// <summary>Universal/Professional edition (SL & Client & Server). (Enterprise subsumes Professional)</summary>
    ProfessionalUniv = 1 << 9,
    /// <summary>Universal/Enterprise edition (SL & Client & Server). (Enterprise subsumes Professional)</summary>
    EnterpriseUniv = 1 << 10,

    // Derived Flags ---:
    /// <summary>All Product flags (Windows & Silverlight & Always).</summary>
    X_AnyFlags = X_InternalUseOnly | DateRestriction | DataCenterServer | Express, //2145
    /// <summary>99% legal products, WinClient (-Design; -Express).</summary>
    X_AnyProduct = ProfessionalWinClient | EnterpriseWinClient | ProfessionalSL | EnterpriseSL | ProfessionalUniv | EnterpriseUniv, // 1944
    /// <summary>Windows Client at Client only</summary>
    X_AnyWinClient = ProfessionalWinClient | EnterpriseWinClient | ProfessionalUniv | EnterpriseUniv, // 1560
    /// <summary>Silverlight only</summary>
    X_AnySilverlight = ProfessionalSL | EnterpriseSL | ProfessionalUniv | EnterpriseUniv, // 1920
    /// <summary>Universal editions</summary>
    X_AnyUniversal = ProfessionalUniv | EnterpriseUniv, // 1536
    /// <summary>Professional editions</summary>
    X_AnyProfessional = ProfessionalWinClient | ProfessionalSL | ProfessionalUniv, // 648
    /// <summary>Enterprise editions</summary>
    X_AnyEnterprise = EnterpriseWinClient | EnterpriseSL | EnterpriseUniv, // 1296

    /// <summary>Design encompasses Silverlight</summary>
    X_SLDesign = Express | ProfessionalSL, //2176

    /// <summary>Bits never set on a valid code (the reserved bit).</summary>
    InvalidMask = X_InternalUseOnly,
    /// <summary>The name the product key uses for DateRestriction.</summary>
    RestrictDate = DateRestriction,
  }
}

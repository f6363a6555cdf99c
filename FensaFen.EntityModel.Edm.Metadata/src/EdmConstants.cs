namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Constants
  /// </summary>
  public static class EdmConstants {
    /// <summary>
    /// Name of SSDL section.
    /// </summary>
    public const string SsdlSectionName = "StorageModels";
    /// <summary>
    /// Name of SSDL element.
    /// </summary>
    public const string SsdlElementName = "Schema";
    /// <summary>
    /// Name of MSL section.
    /// </summary>
    public const string MslSectionName = "Mappings";
    /// <summary>
    /// Name of MSL element.
    /// </summary>
    public const string MslElementName = "Mapping";
    /// <summary>
    /// V1 specific values. (.Net 3.5 SP1)
    /// </summary>
    public static class V1 {
      /// <summary>
      /// Edmx Namespace.
      /// </summary>
      public const string Namespace = "http://schemas.microsoft.com/ado/2007/06/edmx";
      /// <summary>
      /// CSDL Namespace
      /// </summary>
      public const string CsdlNamespace = "http://schemas.microsoft.com/ado/2006/04/edm";
      /// <summary>
      /// SSDL Namespace
      /// </summary>
      public const string SsdlNamespace = "http://schemas.microsoft.com/ado/2006/04/edm/ssdl";
      /// <summary>
      /// MSL Namespace
      /// </summary>
      public const string MslNamespace = "urn:schemas-microsoft-com:windows:storage:mapping:CS";
    }
    /// <summary>
    /// V2 specific values.
    /// </summary>
    public static class V2 {
      /// <summary>
      /// Edmx Namespace.
      /// </summary>
      public const string Namespace = "http://schemas.microsoft.com/ado/2008/10/edmx";
      /// <summary>
      /// CSDL Namespace
      /// </summary>
      public const string CsdlNamespace = "http://schemas.microsoft.com/ado/2008/09/edm";
      /// <summary>
      /// SSDL Namespace
      /// </summary>
      public const string SsdlNamespace = "http://schemas.microsoft.com/ado/2009/02/edm/ssdl";
      /// <summary>
      /// MSL Namespace
      /// </summary>
      public const string MslNamespace = "http://schemas.microsoft.com/ado/2008/09/mapping/cs";
      /// <summary>
      /// Annotation namespace used only for Designer attributes. 
      /// </summary>
      public const string AnnotationNamespace = "http://schemas.microsoft.com/ado/2009/02/edm/annotation";
    }

    /// <summary>
    /// V5 specific values.
    /// </summary>
    public static class V5 {
      /// <summary>
      /// Edmx Namespace.
      /// </summary>
      public const string Namespace = "http://schemas.microsoft.com/ado/2009/11/edmx";
      /// <summary>
      /// CSDL Namespace
      /// </summary>
      public const string CsdlNamespace = "http://schemas.microsoft.com/ado/2009/11/edm";
      /// <summary>
      /// SSDL Namespace
      /// </summary>
      public const string SsdlNamespace = "http://schemas.microsoft.com/ado/2009/11/edm/ssdl";
      /// <summary>
      /// MSL Namespace
      /// </summary>
      public const string MslNamespace = "http://schemas.microsoft.com/ado/2009/11/mapping/cs";
      /// <summary>
      /// Annotation namespace used only for Designer attributes. 
      /// </summary>
      public const string AnnotationNamespace = "http://schemas.microsoft.com/ado/2009/02/edm/annotation";
    }
  }

}

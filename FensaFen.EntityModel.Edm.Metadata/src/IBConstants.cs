using FensaFen.Core;
using System;
using System.Data.Entity.Core.Metadata.Edm;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Contains constants used for FensaFen defined EDM attributes, used in custom EDMX annotations.
  /// </summary>
  public static class IBConstants {

    /// <summary>
    /// FensaFen namespace prefix used for the custom EDMX annotations.
    /// </summary>
    public const string IbPrefix = "ib12";

    /// <summary>
    /// FensaFen namespace used for the custom EDMX annotations.
    /// </summary>
    public const string IbNamespace = "http://www.fensafen.com/edm/2012";

    /// <summary>
    /// FensaFen namespace prefix used for the custom EDMX annotations.
    /// </summary>
    public const string Ib10Prefix = "ib10";

    /// <summary>
    /// FensaFen namespace used for the custom EDMX annotations.
    /// </summary>
    public const string Ib10Namespace = "http://www.fensafen.com/edm/2010";

    /// <summary>
    /// Item category in the property window. Use for all FensaFen EDM attributes.
    /// </summary>
    public const string DesignerCategory = "DevForce Code Generation";

    /// <summary>
    /// Tag category. Defines the constants used for the Tag attribute.
    /// </summary>
    public class Tag {

      /// <summary>
      /// The designer name for the Tag attribute.
      /// </summary>
      public const string DesignerName = "Tag";

      /// <summary>
      /// The edm attribute name for the Tag attribute.
      /// </summary>
      public static string AttributeName = "Tag";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }
    /// <summary>
    /// HandleMappingIssuesMode category. Defines the constants used for the HandleMappingIssuesMode attribute.
    /// </summary>
    public class HandleMappingIssuesMode {

      /// <summary>
      /// The designer name for the HandleMappingIssuesMode attribute.
      /// </summary>
      public const string DesignerName = "Handle Mapping Mismatches/Issues";

      /// <summary>
      /// Default property value name.
      /// </summary>
      public const string DefaultValueName = "DevForceVerification";

      /// <summary>
      /// The edm attribute name for the HandleMappingIssuesMode attribute.
      /// </summary>
      public static string AttributeName = "HandleMappingIssuesMode";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }

    /// <summary>
    /// Inside IBConstants this nested class hides the top-level DevForceTemplate type of the same
    /// name, so unqualified references here resolve to the nested one. XAttributeName repeats
    /// AttributeName and IbNamespace as literals instead of referring to them, so renaming either
    /// one means editing this line too. DefaultValue must stay equal to the Standard instance's
    /// name, which is also DevForceTemplate.DefaultValueName.
    /// </summary>
    public class DevForceTemplate {

      /// <summary>
      /// The designer name for the DevForce Template attribute.
      /// </summary>
      public const string DesignerName = "DevForce Template";

      /// <summary>
      /// The default value for the DevForce Template attribute.
      /// </summary>
      public const string DefaultValue = "Standard";

      /// <summary>
      /// The edm attribute name for the DevForce Template attribute.
      /// </summary>
      public const string AttributeName = "Template";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("Template", "http://www.fensafen.com/edm/2012");
    }
    /// <summary>
    /// DevForceEnabled category. Defines the constants used for the DevForceEnabled attribute.
    /// </summary>
    public class DevForceEnabled {
      /// <summary>
      /// The designer name for the DevForceEnabled attribute.
      /// </summary>
      public const string DesignerName = "DevForce Enabled";

      /// <summary>
      /// The default value for the DevForceEnabled attribute.
      /// </summary>
      public const bool DefaultValue = false;

      /// <summary>
      /// The edm attribute name for the DevForceEnabled attribute.
      /// </summary>
      public const string AttributeName = "DevForceEnabled";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("DevForceEnabled", IBConstants.IbNamespace);

    }
    /// <summary>
    /// ODataEnabled category. Defines the constants used for the ODataEnabled attribute.
    /// </summary>
    public class ODataEnabled {
      /// <summary>
      /// The designer name for the ODataEnabled attribute.
      /// </summary>
      public const string DesignerName = "OData Enabled";

      /// <summary>
      /// The default value for the ODataEnabled attribute.
      /// </summary>
      public const bool DefaultValue = false;

      /// <summary>
      /// The edm attribute name for the ODataEnabled attribute.
      /// </summary>
      public const string AttributeName = "ODataEnabled";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("ODataEnabled", IBConstants.IbNamespace);

    }

    /// <summary>
    /// Namespace category. Defines the constants used for the Namespace attribute.
    /// </summary>
    public class Namespace {


      /// <summary>
      /// The designer name for the Namespace attribute.
      /// </summary>
      public const string DesignerName = "Namespace";

      /// <summary>
      /// The default value for the Namespace attribute.
      /// </summary>
      public const string DefaultValue = "";

      /// <summary>
      /// The edm attribute name for the Namespace attribute.
      /// </summary>
      public const string AttributeName = "Namespace";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("Namespace", IBConstants.IbNamespace);

    }

    /// <summary>
    /// LicenseKey category. Defines the constants used for the LicenseKey attribute.
    /// </summary>
    public class LicenseKey {


      /// <summary>
      /// The designer name for the LicenseKey attribute.
      /// </summary>
      public const string DesignerName = "License Key";

      /// <summary>
      /// The default value for the LicenseKey attribute.
      /// </summary>
      public const string DefaultValue = "";

      /// <summary>
      /// The edm attribute name for the LicenseKey attribute.
      /// </summary>
      public const string AttributeName = "LicenseKey";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("LicenseKey", IBConstants.IbNamespace);

    }

    /// <summary>
    /// EntityManagerName category. Defines the constants used for the EntityManagerName attribute.
    /// </summary>
    public struct EntityManagerName {

      /// <summary>
      /// The designer name for the EntityManagerName attribute.
      /// </summary>
      public const string DesignerName = "EntityManager Name";

      /// <summary>
      /// The default value for the EntityManagerName attribute.
      /// </summary>
      public const string DefaultValue = "";

      /// <summary>
      /// The edm attribute name for the EntityManagerName attribute.
      /// </summary>
      public const string AttributeName = "EntityManagerName";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("EntityManagerName", IBConstants.IbNamespace);
    }

    /// <summary>
    /// DataSourceKey category. Defines the constants used for the DataSourceKey attribute.
    /// </summary>
    public struct DataSourceKey {

      /// <summary>
      /// The designer name for the DataSourceKey attribute.
      /// </summary>
      public const string DesignerName = "DataSource Key";

      /// <summary>
      /// The default value for the DataSourceKey attribute.
      /// </summary>
      public const string DefaultValue = "";

      /// <summary>
      /// The edm attribute name for the DataSourceKey attribute.
      /// </summary>
      public const string AttributeName = "DataSourceKey";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("DataSourceKey", IBConstants.IbNamespace);

    }

    /// <summary>
    /// ValidationAttributeMode category. Defines the constants used for the ValidationAttributeMode attribute.
    /// </summary>
    public class ValidationAttributeMode {

      /// <summary>
      /// The designer name for the ValidationAttributeMode attribute.
      /// </summary>
      public const string DesignerName = "Validation Attribute Mode";

      /// <summary>
      /// The default value name for the ValidationAttributeMode attribute.
      /// </summary>
      public const string DefaultValueName = "DevForceVerification";

      /// <summary>
      /// The edm attribute name for the ValidationAttributeMode attribute.
      /// </summary>
      public static string AttributeName = "ValidationAttributeMode";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }

    /// <summary>
    /// MaxClassesPerFile category. Defines the constants used for the MaxClassesPerFile attribute.
    /// </summary>
    public struct MaxClassesPerFile {

      /// <summary>
      /// The designer name for the MaxClassesPerFile attribute.
      /// </summary>
      public const string DesignerName = "Max. Classes Per File";

      /// <summary>
      /// The default value for the MaxClassesPerFile attribute.
      /// </summary>
      public const int DefaultValue = 100;

      /// <summary>
      /// The edm attribute name for the MaxClassesPerFile attribute.
      /// </summary>
      public const string AttributeName = "MaxClassesPerFile";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("MaxClassesPerFile", IBConstants.IbNamespace);
    }

    /// <summary>
    /// Guid category. Defines the constants used for the Guid attribute.
    /// </summary>
    public struct Guid {

      /// <summary>
      /// The designer name for the Guid attribute.
      /// </summary>
      public const string DesignerName = "Guid";

      /// <summary>
      /// The default value for the Guid attribute.
      /// </summary>
      public static string DefaultValue = System.Guid.Empty.ToString();

      /// <summary>
      /// The edm attribute name for the Guid attribute.
      /// </summary>
      public const string AttributeName = "Guid";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("Guid", IBConstants.IbNamespace);
    }

    /// <summary>
    /// ShouldGenerateDeveloperClasses category. Defines the constants used for the ShouldGenerateDeveloperClasses attribute.
    /// </summary>
    public class ShouldGenerateDeveloperClasses {

      /// <summary>
      /// The designer name for the ShouldGenerateDeveloperClasses attribute.
      /// </summary>
      public const string DesignerName = "Generate Developer Classes";

      /// <summary>
      /// The default value for the ShouldGenerateDeveloperClasses attribute.
      /// </summary>
      public const bool DefaultValue = false;

      /// <summary>
      /// The edm attribute name for the ShouldGenerateDeveloperClasses attribute.
      /// </summary>
      public const string AttributeName = "GenerateDeveloperClasses";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("GenerateDeveloperClasses", IBConstants.IbNamespace);

    }

    /// <summary>
    /// InjectedBaseType category. Defines the constants used for the InjectedBaseType attribute.
    /// </summary>
    public class InjectedBaseType {

      /// <summary>
      /// The designer name for the InjectedBaseType attribute.
      /// </summary>
      public const string DesignerName = "Injected Base Type";

      /// <summary>
      /// The edm attribute name for the InjectedBaseType attribute.
      /// </summary>
      public static string AttributeName = "InjectedBaseType";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }

    /// <summary>
    /// ClientCanQuery category. Defines the constants used for the ClientCanQuery attribute.
    /// </summary>
    public class ClientCanQuery {

      /// <summary>
      /// The designer name for the ClientCanQuery attribute.
      /// </summary>
      public const string DesignerName = "\tCan Query";

      /// <summary>
      /// The default value name for the ClientCanQuery attribute.
      /// </summary>
      public const string DefaultValueName = "Default";

      /// <summary>
      /// The edm attribute name for the ClientCanQuery attribute.
      /// </summary>
      public static string AttributeName = "CanQuery";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }

    /// <summary>
    /// ClientCanSave category. Defines the constants used for the ClientCanSave attribute.
    /// </summary>
    public class ClientCanSave {
      /// <summary>
      /// The designer name for the ClientCanSave attribute.
      /// </summary>
      public const string DesignerName = "\tCan Save";

      /// <summary>
      /// The default value name for the ClientCanSave attribute.
      /// </summary>
      public const string DefaultValueName = "Default";

      /// <summary>
      /// The edm attribute name for the ClientCanSave attribute.
      /// </summary>
      public static string AttributeName = "CanSave";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }

    /// <summary>
    /// ClientQueryAllowIncludes category. Defines the constants used for the ClientQueryAllowIncludes attribute.
    /// </summary>
    public class ClientQueryAllowIncludes {

      /// <summary>
      /// The designer name for the ClientQueryAllowIncludes attribute.
      /// </summary>
      public const string DesignerName = "Allow includes on client query";

      /// <summary>
      /// The default value name for the ClientQueryAllowIncludes attribute.
      /// </summary>
      public const string DefaultValueName = "Default";

      /// <summary>
      /// The edm attribute name for the ClientQueryAllowIncludes attribute.
      /// </summary>
      public const string AttributeName = "ClientQueryAllowIncludes";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("ClientQueryAllowIncludes", IBConstants.IbNamespace);
    }

    /// <summary>
    /// ClientQueryAllowProjections category. Defines the constants used for the ClientQueryAllowProjections attribute.
    /// </summary>
    public class ClientQueryAllowProjections {

      /// <summary>
      /// The designer name for the ClientQueryAllowProjections attribute.
      /// </summary>
      public const string DesignerName = "Allow projections on client query";

      /// <summary>
      /// The default value name for the ClientQueryAllowProjections attribute.
      /// </summary>
      public const string DefaultValueName = "Default";

      /// <summary>
      /// The edm attribute name for the ClientQueryAllowProjections attribute.
      /// </summary>
      public const string AttributeName = "ClientQueryAllowProjections";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("ClientQueryAllowProjections", IBConstants.IbNamespace);
    }

    /// <summary>
    /// DisplayName category. Defines the constants used for the DisplayName attribute.
    /// </summary>
    public class DisplayName {


      /// <summary>
      /// The designer name for the DisplayName attribute.
      /// </summary>
      public const string DesignerName = "Display Name";

      /// <summary>
      /// The default value for the DisplayName attribute.
      /// </summary>
      public const string DefaultValue = "";

      /// <summary>
      /// The edm attribute name for the DisplayName attribute.
      /// </summary>
      public const string AttributeName = "DisplayName";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("DisplayName", IBConstants.IbNamespace);
    }

    /// <summary>
    /// ShouldGenerateBindingAttributes category. Defines the constants used for the ShouldGenerateBindingAttributes attribute.
    /// </summary>
    public class ShouldGenerateBindingAttributes {


      /// <summary>
      /// This is the label shown in the designer property grid under DesignerCategory.
      /// </summary>
      public const string DesignerName = "Generate Binding Attributes";


      /// <summary>
      /// This flag defaults to true, unlike the other boolean annotations here, which default to
      /// false.
      /// </summary>
      public const bool DefaultValue = true;

      /// <summary>
      /// The edm attribute name for the ShouldGenerateBindingAttributes attribute.
      /// </summary>
      public const string AttributeName = "GenerateBindingAttributes";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("GenerateBindingAttributes", IBConstants.IbNamespace);
    }

    /// <summary>
    /// AttributesToSuppress category. Defines the constants used for the AttributesToSuppress attribute.
    /// </summary>
    public class AttributesToSuppress {

      /// <summary>
      /// The designer name for the AttributesToSuppress attribute.
      /// </summary>
      public const string DesignerName = "Attributes to Suppress";

      /// <summary>
      /// The default value for the AttributesToSuppress attribute.
      /// </summary>
      public const AttributeType DefaultValue = AttributeType.None;

      /// <summary>
      /// The edm attribute name for the AttributesToSuppress attribute.
      /// </summary>
      public const string AttributeName = "AttributesToSuppress";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("AttributesToSuppress", IBConstants.IbNamespace);
    }

    /// <summary>
    /// IsCollectionReadOnly category. Defines the constants used for the IsCollectionReadOnly attribute.
    /// </summary>
    public class IsCollectionReadOnly {

      /// <summary>
      /// The designer name for the IsCollectionReadOnly attribute.
      /// </summary>
      public const string DesignerName = "Is collection read only";

      /// <summary>
      /// The default value for the IsCollectionReadOnly attribute.
      /// </summary>
      public const bool DefaultValue = false;

      /// <summary>
      /// The edm attribute name for the IsCollectionReadOnly attribute.
      /// </summary>
      public const string AttributeName = "IsCollectionReadOnly";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get("IsCollectionReadOnly", IBConstants.IbNamespace);
    }

    /// <summary>
    /// BindableMode category. Defines the constants used for the BindableMode attribute.
    /// </summary>
    public class BindableMode {

      /// <summary>
      /// The designer name for the BindableMode attribute.
      /// </summary>
      public const string DesignerName = "Bindable Mode";

      /// <summary>
      /// The default value for the BindableMode attribute.
      /// </summary>
      public const string DefaultValueName = "TwoWay";

      /// <summary>
      /// The edm attribute name for the BindableMode attribute.
      /// </summary>
      public static string AttributeName = "BindableMode";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }

    /// <summary>
    /// ConcurrencyStrategy category. Defines the constants used for the ConcurrencyStrategy attribute.
    /// </summary>
    public class ConcurrencyStrategy {

      /// <summary>
      /// The designer name for the ConcurrencyStrategy attribute.
      /// </summary>
      public const string DesignerName = "Concurrency Strategy";

      /// <summary>
      /// The default value for the ConcurrencyStrategy attribute.
      /// </summary>
      public const string DefaultValueName = "None";

      /// <summary>
      /// The edm attribute name for the ConcurrencyStrategy attribute.
      /// </summary>
      public static string AttributeName = "ConcurrencyStrategy";

      /// <summary>
      /// XML element name for .edmx annotations
      /// </summary>
      public static XName XAttributeName = XName.Get(AttributeName, IBConstants.IbNamespace);
    }
  }
}

using System;
using System.Collections.Generic;
using System.CodeDom;
using System.Linq;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Mapping;
using System.CodeDom.Compiler;
using System.Data.Entity.Core.Metadata;
using System.Data;
using System.Data.Entity.Core.Objects;
using FensaFen.Core;

using FensaFen.CodeGen;
using FensaFen.Core.Util;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Wraps the conceptual model's item collection and lazily builds wrappers for its container and
  /// types. Each wrapper list is built once on first access and cached, so later reads return the
  /// same wrapper instances.
  /// </summary>
  public class CsdlWrapper : BaseMetadataWrapper {
    public CsdlWrapper(EdmxWrapper parent, EdmItemCollection edmItemCollection)
      : base(parent, edmItemCollection) {    }

    public EdmItemCollection Value {
      get { return (EdmItemCollection)WrappedItem; }
    }

    private EntityContainerWrapper _entityContainerWrapper;
    /// <summary>
    /// Provides access to the EntityContainerWrapper wrapper for the EntityContainer
    /// from the underlying model.
    /// </summary>
    public EntityContainerWrapper EntityContainer {
      get {
        // Only the first EntityContainer in the model is used; any further containers are ignored.
        if (_entityContainerWrapper == null)
          _entityContainerWrapper = new EntityContainerWrapper(this,Value.GetItems<EntityContainer>().FirstOrDefault());
        return _entityContainerWrapper;
      }
    }

    private List<EntityTypeWrapper> _entityTypes;
    /// <summary>
    /// Provides access to the EntityTypeWrapper wrappers for the EntityTypes
    /// from the underlying model.
    /// </summary>
    public IEnumerable<EntityTypeWrapper> EntityTypes {
      get {
        if (_entityTypes == null)
          _entityTypes = Value.GetItems<EntityType>().Select(et => new EntityTypeWrapper(this, et)).ToList();
        return _entityTypes;
      }
    }

    private List<ComplexTypeWrapper> _complexTypes;
    /// <summary>
    /// Provides access to the ComplexTypeWrapper wrappers for the ComplexTypes
    /// from the underlying model.
    /// </summary>
    public IEnumerable<ComplexTypeWrapper> ComplexTypes {
      get {
        if (_complexTypes == null)
          _complexTypes = Value.GetItems<ComplexType>().Select(et => new ComplexTypeWrapper(this, et)).ToList();
        return _complexTypes;
      }
    }

    private List<EnumTypeWrapper> _enumTypes;
    /// <summary>
    /// Provides access to the EnumTypeWrapper wrappers for the EnumTypes
    /// from the underlying model.
    /// </summary>
    public IEnumerable<EnumTypeWrapper> EnumTypes {
      get {
        if (_enumTypes == null)
          _enumTypes = Value.GetItems<EnumType>().Select(et => new EnumTypeWrapper(this, et)).ToList();
        return _enumTypes;
      }
    }

    /// <summary>
    /// Convenience method for combining EntityTypes and ComplexTypes
    /// </summary>
    public IEnumerable<EntityOrComplexTypeWrapper> AllEntityOrComplexTypes {
      get {
        // Entity types come first, then complex types; the result is re-evaluated on each access
        // but draws on the cached lists.
        return EntityTypes.Cast<EntityOrComplexTypeWrapper>().Concat(
          ComplexTypes.Cast<EntityOrComplexTypeWrapper>());
      }
    }

    private List<AssociationTypeWrapper> _associationTypes;
    /// <summary>
    /// Provides access to the AssociationTypeWrapper wrappers for the AssociationTypes
    /// from the underlying model.
    /// </summary>
    public IEnumerable<AssociationTypeWrapper> AssociationTypes {
      get {
        if (_associationTypes == null)
          _associationTypes = Value.GetItems<AssociationType>().Select(et => new AssociationTypeWrapper(this, et)).ToList();
        return _associationTypes;
      }
    }

    /// <summary>
    /// Taken from the first entity type only; a model with no entity types yields an empty string
    /// rather than null.
    /// </summary>
    public string ObjectModelNamespace {
      get {
        var firstEntityType = EntityTypes.FirstOrDefault();
        if (firstEntityType == null) return string.Empty;
        return firstEntityType.Value.NamespaceName;
      }
    }

    // a number of these may be simpler with just a "setter" method call, 
    // these will be "pushed" to this instance so the state is available
    // at creation time

    /// <summary>
    ///  Specifies that this instance is the first CsdlWrapper used for code generation.
    /// </summary>
    public bool IsPrimaryEdmx { get; set; }

    /// <summary>
    ///  Specifies that this instance is the first CsdlWrapper in a particular namespace
    /// </summary>
    public bool IsFirstEdmxInNamespace { get; set; }

    /// <summary>
    ///  Gets or sets what the code gen namespace should be for this set of code.
    /// </summary>
    public string CodeGenNamespace { get; set; }

    /// <summary>
    /// Name of DevForce EntityManager to be generated.
    /// </summary>
    public string EntityManagerName {
      // Falls back to the container name when the model sets no EntityManagerName attribute.
      get { return GetAttributeAsString(EntityContainer.Value, "EntityManagerName", EntityContainer.Name); }
    }

    /// <summary>
    /// An enum representing the ClientQueryAllowIncludes's settings for DevForce entity classes. 
    /// Inferred from the underlying model.
    /// </summary>
    public TriStateBoolean ClientQueryAllowIncludes {
      get { return GetAttributeAsEnumClass(EntityContainer.Value, "ClientQueryAllowIncludes", TriStateBoolean.Default); }
    }

    /// <summary>
    /// An enum representing the ClientQueryAllowProjections's settings for DevForce entity classes. 
    /// Inferred from the underlying model.
    /// </summary>
    public TriStateBoolean ClientQueryAllowProjections {
      get { return GetAttributeAsEnumClass(EntityContainer.Value, "ClientQueryAllowProjections", TriStateBoolean.Default); }
    }


    /// <summary>
    /// An enum representing the ValidationAttributeMode's settings for a DevForce Validator class. 
    /// Inferred from the underlying model.
    /// </summary>
    public ValidationAttributeMode ValidationAttributeMode {
      get { return GetAttributeAsEnumClass(EntityContainer.Value, IBConstants.ValidationAttributeMode.AttributeName, ValidationAttributeMode.Default); }
    }
    /// <summary>
    /// Tag string used with enhanced T4.  Specifies output subdirectory
    /// </summary>
    public string Tag {
      get { return GetAttributeAsString(EntityContainer.Value, IBConstants.Tag.AttributeName, string.Empty); }
    }

    /// <summary>
    /// Type name of base class to be injected into generated code
    /// </summary>
    public string InjectedBaseTypeName {
      get { return GetAttributeAsString(EntityContainer.Value, IBConstants.InjectedBaseType.AttributeName, string.Empty); }
    }

    /// <summary>
    /// Whether or not to generate LicenseKey, OEM & Developer classes.
    /// Field will be hidden if user does not have correct rights to enabled this option.
    /// </summary>
    public bool ShouldGenerateDeveloperClasses {
      get {
        // Defaults to false when the attribute is absent.
        return GetAttributeAsBool(EntityContainer.Value, "GenerateDeveloperClasses", false);
      }
    }

    /// <summary>
    /// Whether or not DevForce binding attributes should be output
    /// </summary>
    public bool ShouldGenerateBindingAttributes {
      get {
        // Defaults to true, so binding attributes are generated unless the model turns them off.
        return GetAttributeAsBool(EntityContainer.Value, "GenerateBindingAttributes", true);
      }
    }

    /// <summary>
    /// Whether or not ODataEnabled is true and can be generated.
    /// Field will be hidden if user does not have correct rights to enabled this option.
    /// </summary>
    public bool ODataEnabled {
      // The authorization check runs before the model attribute is read, so without the Universal
      // right this is always false whatever the model says.
      get {
        // Note: you always have to have full rights to use even the OData build option
        if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.Universal)) return false;

        return GetAttributeAsBool(EntityContainer.Value, "ODataEnabled", false);
      }
    }

    /// <summary>
    /// Name of data source for this set.
    /// Example: the web service name in the web.config that should be used for
    /// code gen data source.
    /// If nothing is specified in the model, this defaults to the entity container name
    /// </summary>
    public string DataSourceKeyName {
      // Falls back to the container name when no DataSourceKey attribute is set.
      get { return GetAttributeAsString(EntityContainer.Value, "DataSourceKey", EntityContainer.Name); }
    }

    /// <summary>
    /// Sets the maximum classes that DevForce will write out per file.
    /// </summary>
    public int MaxClassesPerFile {
      // Defaults to 100 classes per file when the model does not set the attribute.
      get { return GetAttributeAsInt32(EntityContainer.Value, "MaxClassesPerFile", IBConstants.MaxClassesPerFile.DefaultValue); }
    }

    private string _licenseKey;
    /// <summary>
    /// Provides the license key for the running DevForce installation.
    /// </summary>
    public string LicenseKey {
      // Built once from this instance's Guid and then cached; because the Guid is also cached,
      // repeated reads return the same key.
      get {
        if (string.IsNullOrEmpty(_licenseKey))
            _licenseKey = AuthHelper.Instance.BuildLicenseKey(Guid);
        return _licenseKey;
      }
    }

    /// <summary>
    /// An enumeration value driving the template selection for DevForce entity classes. Inferred from the underlying model.
    /// </summary>
    public DevForceTemplate DevForceTemplate
    {
      get { return GetAttributeAsEnumClass(EntityContainer.Value, "Template", DevForceTemplate.Default); }
    }

    private string _guid;
    /// <summary>
    /// Unique id generated for each run of the code generator.
    /// </summary>
    public string Guid
    {
      // Created on first read and kept for the life of this instance, so every value derived from
      // it within one run agrees.
      get
      {
        if (string.IsNullOrEmpty(_guid)) _guid = System.Guid.NewGuid().ToString();
        return _guid;
      }
    }
  }
}

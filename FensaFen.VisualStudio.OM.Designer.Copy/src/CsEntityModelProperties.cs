/*
 * Supplies DevForce code-generation settings for the entity designer's property grid when the
 * designer surface is selected. Each setting is a pair of classes. One is a property class that
 * finds the model's EntityContainer element, reads its setting from an attribute there, and writes
 * changes inside a designer change scope. The other is a MEF-exported factory that the designer
 * calls to build a fresh property object for the element it passes in. The DataSource Key setting
 * also scans the project's other .edmx items and rejects a key another model already uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel.Composition;
using Microsoft.Data.Entity.Design.Extensibility;

using EnvDTE;
using System.IO;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.VisualStudio.DTE;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// Exposes the mapping-mismatch handling mode as an enum-class value stored on the
  /// EntityContainer element.
  /// </summary>
  class HandleMappingIssuesProperty {
    /// <summary>
    /// After the constructor runs, this points to the first EntityContainer below the element the
    /// designer passed in, not to that element itself.
    /// </summary>
    private XElement _parent;
    PropertyExtensionContext _context;

    public HandleMappingIssuesProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      // The EntityContainer name is looked up in the passed element's default namespace, and First
      // throws InvalidOperationException if no such descendant exists, so the factory call fails
      // for a model without one.
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First();
    }

    [Category("DevForce Code Generation")]
    [DefaultValue("Fix")]
    [TypeConverter(typeof(HandleMappingIssuesModeTypeConverter))]
    [DisplayName("Handle Mapping Mismatches/Issues")]
    [Description("Determines how to handle CSDL/SSDL mapping mismatches discovered during the save of an entity model.")]
    public HandleMappingIssuesMode Mode {
      get {
        // HandleMappingIssuesMode.Default is passed to the helper as the fallback mode.
        return _parent.GetAttributeAsEnumClass(IBConstants.HandleMappingIssuesMode.XAttributeName,HandleMappingIssuesMode.Default);
      }
      set {
        // Every edit goes through a scope opened on the designer context, and the string names the
        // edit as the designer records it.
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Handle Mapping Mismatches/Issues")) {
          _parent.SetAttributeWithEnumClass(IBConstants.HandleMappingIssuesMode.XAttributeName, value,HandleMappingIssuesMode.Default);
          // Completing the scope before the using block disposes it marks the edit as finished; if
          // the helper throws first, Complete is skipped.
          scope.Complete();
        }
      }
    }

  }

  /// <summary>
  /// The DesignerSurface selection makes the designer offer this property when the design surface
  /// itself is selected, and the Shared policy lets MEF reuse one factory instance for every
  /// request.
  /// </summary>
  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class HandleMappingIssuesModeFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      // Each call wraps the given element in a new property object, so no state is kept between
      // selections.
      return new HandleMappingIssuesProperty(element, context);
    }

    #endregion
  }

  /// <summary>
  /// Lets the property grid convert HandleMappingIssuesMode values to and from text, with no
  /// members of its own beyond the generic base.
  /// </summary>
  public class HandleMappingIssuesModeTypeConverter : EnumClassTypeConverter<HandleMappingIssuesMode> {}

  /// <summary>
  /// Holds the choice of validation attribute kind on the EntityContainer, read and written the
  /// same way as the mapping-issues mode.
  /// </summary>
  class ValidationAttributeModeProperty {
    private XElement _parent;
    PropertyExtensionContext _context;

    public ValidationAttributeModeProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First(); 
    }

    [Category("DevForce Code Generation")]
    [DefaultValue("DevForceVerification")]
    [TypeConverter(typeof(ValidationAttributeModeTypeConverter))]
    [DisplayName("Validation Attribute Mode")]
    [Description("The type of attribute to generate to handle validation.")]
    public ValidationAttributeMode Kind {
      get {
        // ValidationAttributeMode.Default is the fallback handed to the helper.
        return _parent.GetAttributeAsEnumClass(IBConstants.ValidationAttributeMode.XAttributeName, ValidationAttributeMode.Default);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Validation Attribute Mode")) {
          _parent.SetAttributeWithEnumClass(IBConstants.ValidationAttributeMode.XAttributeName, value, ValidationAttributeMode.Default);
          scope.Complete();
        }
      }
    }
  
  }

  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class ValidationAttributeModeFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new ValidationAttributeModeProperty(element, context);
    }

    #endregion
  }

  public class ValidationAttributeModeTypeConverter : EnumClassTypeConverter<ValidationAttributeMode> {}

  /// <summary>
  /// Stores the on/off switch for DevForce code generation as a boolean attribute on the
  /// EntityContainer.
  /// </summary>
  class DevForceEnabledProperty {
    private XElement _parent;
    PropertyExtensionContext _context;

    public DevForceEnabledProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First();  
    }

    [Category("DevForce Code Generation")]
    [DefaultValue(true)]
    [DisplayName("DevForce Enabled")]
    [Description("Whether DevForce code generation is enabled")]
    public bool Enabled {
      get {
        // The getter passes true as the fallback, matching the DefaultValue(true) shown in the
        // grid.
        return _parent.GetAttributeAsBool(IBConstants.DevForceEnabled.XAttributeName, true);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("DevForce Enabled")) {
          _parent.SetAttribute(IBConstants.DevForceEnabled.XAttributeName, value, true);
          scope.Complete();
        }
      }
    }
  }

  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class DevForceEnabledNameFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new DevForceEnabledProperty(element, context);
    }

    #endregion
  }

  /// <summary>
  /// Holds the type name used as the base for generated entities, with no default value.
  /// </summary>
  class InjectedBaseTypeProperty {
    private string _containerName;
    private XElement _parent;
    PropertyExtensionContext _context;

    public InjectedBaseTypeProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First();
      _containerName = _parent.GetAttributeAsString("Name");
    }

    [Category("DevForce Code Generation")]
    [DisplayName("Injected Base Type")]
    [Description("The base type for all generated entities.")]
    public string InjectedBaseType {
      get {
        return _parent.GetAttributeAsString(IBConstants.InjectedBaseType.XAttributeName);
      }
      set {
        // The null-or-empty check keeps Replace from being called on null; an empty string is
        // written unchanged.
        if (!string.IsNullOrEmpty(value)) {
          // All spaces are removed, so an entry such as "My Base . Entity" is stored as
          // "MyBase.Entity".
          value = value.Replace(" ", "");
        }
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Injected Base Type")) {
          _parent.SetAttribute(IBConstants.InjectedBaseType.XAttributeName, value);
          scope.Complete();
        }
      }
    }
  }

  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class InjectedBaseTypeFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new InjectedBaseTypeProperty(element, context);
    }

    #endregion
  }

  /// <summary>
  /// Holds the class-count limit per generated file as an integer attribute, with 100 passed as the
  /// fallback.
  /// </summary>
  class MaxClassesPerFileProperty {
    private XElement _parent;
    PropertyExtensionContext _context;

    public MaxClassesPerFileProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First();  
    }

    [Category("DevForce Code Generation")]
    [DefaultValue(100)]
    [DisplayName("Max. Classes Per File")]
    [Description("The maximum number of classes that a generated file will contain after code generation.")]
    public int MaxClassesPerFile {
      get {
        return _parent.GetAttributeAsInt(IBConstants.MaxClassesPerFile.XAttributeName, 100);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Max. Classes Per File")) {
          // The explicit int type argument selects the generic SetAttribute overload, with 100
          // passed as its default argument.
          _parent.SetAttribute<int>(IBConstants.MaxClassesPerFile.XAttributeName, value, 100);
          scope.Complete();
        }
      }
    }
  }
 
  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class MaxClassesPerFileFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new MaxClassesPerFileProperty(element, context);
    }

    #endregion
  }

  /// <summary>
  /// Stores whether a developer class file is generated for each entity, with false passed as the
  /// fallback when reading and writing.
  /// </summary>
  class ShouldGenerateDeveloperClassesProperty {
    private XElement _parent;
    PropertyExtensionContext _context;

    public ShouldGenerateDeveloperClassesProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First();  
    }

    [Category("DevForce Code Generation")]
    [DefaultValue(false)]
    [DisplayName("Generate Developer Classes")]
    [Description("Whether to generate a developer class file for every entity.")]
    public bool GenerateDeveloperClasses {
      get {
        return _parent.GetAttributeAsBool(IBConstants.ShouldGenerateDeveloperClasses.XAttributeName, false);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Generate Developer Classes")) {
          _parent.SetAttribute(IBConstants.ShouldGenerateDeveloperClasses.XAttributeName, value, false);
          scope.Complete();
        }
      }
    }
  }

  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class ShouldGenerateDeveloperClassesFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new ShouldGenerateDeveloperClassesProperty(element, context);
    }

    #endregion
  }


  /// <summary>
  /// Holds the EntityManager name, which falls back to the EntityContainer's Name attribute.
  /// </summary>
  class EntityManagerNameProperty {
    private string _containerName;
    private XElement _parent;
    PropertyExtensionContext _context;

    public EntityManagerNameProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First(); 
      // The container name is read once at construction and reused as the fallback by both the
      // getter and the setter.
      _containerName = _parent.GetAttributeAsString("Name");
    }

    [Category("DevForce Code Generation")]
    [DefaultValue("")]
    [DisplayName("EntityManager Name")]
    [Description("The name for this model and the name for the generated EntityManager subclass.  Any models with the same name in this project will be generated into the same EntityManager. ")]
    public string EntityManagerName {
      get {
        // If the container is named NorthwindEntities, that name is the fallback handed to the
        // helper.
        string name=_parent.GetAttributeAsString(IBConstants.EntityManagerName.XAttributeName, _containerName);
        return name;
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("EntityManager Name")) {
          // Clearing the field in the grid resets the value to the container name, so a cleared
          // entry with a container named NorthwindEntities is written as NorthwindEntities.
          if (string.IsNullOrEmpty(value)) {
            value = _containerName;
          }
          _parent.SetAttribute(IBConstants.EntityManagerName.XAttributeName, value, _containerName);
          scope.Complete();
        }
      }
    }
  }

  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class EntityManagerNameFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new EntityManagerNameProperty(element, context);
    }

    #endregion
  }


  /// <summary>
  /// Stores whether Bindable, Editable and Display attributes are generated for entity properties,
  /// with true as the fallback.
  /// </summary>
  class ShouldGenerateBindingAttributesProperty {
    private XElement _parent;
    PropertyExtensionContext _context;

    public ShouldGenerateBindingAttributesProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First();
    }

    [Category("DevForce Code Generation")]
    [DefaultValue(true)]
    [DisplayName("Generate Binding Attributes")]
    [Description("Whether to generate binding attributes for entity properties.  These attributes include Bindable, Editable and Display.")]
    public bool ShouldGenerate {
      get {
        return _parent.GetAttributeAsBool(IBConstants.ShouldGenerateBindingAttributes.XAttributeName, true);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Generate Binding Attributes")) {
          _parent.SetAttribute(IBConstants.ShouldGenerateBindingAttributes.XAttributeName, value, true);
          scope.Complete();
        }
      }
    }
  }

  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class ShouldGenerateBindingAttributesNameFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new ShouldGenerateBindingAttributesProperty(element, context);
    }

    #endregion
  }



  /// <summary>
  /// Holds the connection-settings key for the model and rejects a key that another .edmx in the
  /// same project already uses.
  /// </summary>
  class DataSourceKeyProperty {
    private string _containerName;
    private XElement _parent;
    PropertyExtensionContext _context;

    public DataSourceKeyProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = _parent.Descendants(XName.Get("EntityContainer", parent.GetDefaultNamespace().NamespaceName)).First();
      _containerName = _parent.GetAttributeAsString("Name");
    }

    [Category("DevForce Code Generation")]
    [DefaultValue("")]
    [DisplayName("DataSource Key")]
    [Description("The name identifying the database connection settings.  This should correspond to a connectionStrings element in the configuration file.")]
    public string DataSourceKey {
      get {
        // The container name is the fallback, which is also what GetDataSourceKeyName returns for
        // another model that has no key attribute.
        return _parent.GetAttributeAsString(IBConstants.DataSourceKey.XAttributeName, _containerName);
      }
      set {
        // The uniqueness check runs before the change scope opens, so a rejected key throws out of
        // the setter and leaves the model untouched.
        CheckIfUniqueWithinProject(value);
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("DataSource Key")) {
          // Unlike the getter, the setter passes an empty string rather than the container name as
          // its default.
          _parent.SetAttribute(IBConstants.DataSourceKey.XAttributeName, value, "");
          scope.Complete();
        }
      }
    }

    /// <summary>
    /// Any exception while collecting or parsing other models is caught and counts as no clash, so
    /// the new key is accepted. A model that fails to read or parse is skipped and the remaining
    /// models are still compared.
    /// </summary>
    private void CheckIfUniqueWithinProject(string dsKeyName) {
      // The starting value of true is always replaced, either by the result of Any or by the outer
      // catch.
      bool exists = true;
      try {
        var docs = GetOtherEdmxProjectItems();
        exists = docs.Any(pi => {
          try {
            // Object.Equals on two strings compares them ordinally, so "Northwind" and "northwind"
            // do not count as a clash.
            return Object.Equals(dsKeyName, GetDataSourceKeyName(pi));
          } catch {
            return false;
          }
        });
      } catch {
        // This catch covers failures in collecting the project items, including any that happen
        // while Any enumerates them.
        exists = false;
      }
      // The OMException is thrown outside both try blocks, so it always reaches the property
      // setter's caller.
      if (exists) {
        throw new OMException("DataSourceKey name '{0}' is already in use by another Entity Data Model within this project. ",dsKeyName);
      }
    }

    private IEnumerable<ProjectItem> GetOtherEdmxProjectItems() {
      // The current model's own item is excluded so it cannot clash with itself. The suffix test
      // is case-sensitive and has no dot, so "Model.EDMX" is skipped while any name ending in
      // "edmx" matches.
      var pis = _context.Project.GetProjectItems(true, pi => _context.ProjectItem != pi && pi.FileNames[0].EndsWith("edmx"));
      return pis;
    }

    private Object GetDataSourceKeyName(ProjectItem pi) {
      // An item whose text cannot be read yields an empty string, XElement.Load then throws on it,
      // and the lambda in the check turns that into "no clash".
      var edmxContents = GetProjectItemContents(pi);
      return GetDataSourceKeyName(edmxContents);
    }

    private String GetDataSourceKeyName(string edmxContents) {
      var root = XElement.Load(new StringReader(edmxContents), LoadOptions.None);
      // The container is searched in a fixed EDM namespace rather than the root's default
      // namespace. A model using a different namespace makes First throw, and that model is then
      // skipped.
      var container = root.Descendants(XName.Get("EntityContainer", "http://schemas.microsoft.com/ado/2008/09/edm")).First();
      // The key is looked up as an attribute in the extension namespace, not the EDM namespace.
      var attrib = container.Attribute(XName.Get("DataSourceKey", "http://www.fensafen.com/edm/2010"));
      // A model without the attribute is treated as using its container's Name as its key,
      // matching the fallback in this class's getter.
      if (attrib == null) {
        return container.GetAttributeAsString("Name");
      } else {
        return attrib.Value;
      }
    }



    private string GetProjectItemContents(ProjectItem projectItem) {
      try {
        // Reads the item's text from its EnvDTE TextDocument, so what is compared is the editor's
        // text for that item.
        var textDocument = projectItem.Document.Object("TextDocument") as TextDocument;
        // A document that is not a text document yields an empty string instead of an exception.
        if (textDocument == null) return string.Empty;
        // An edit point at the start, read up to the end point, returns the whole document text.
        var editPoint = textDocument.StartPoint.CreateEditPoint();
        var contents = editPoint.GetText(textDocument.EndPoint);
        return contents;
      } catch {
        return string.Empty;
      }
    }


  }

  /// <summary>
  /// Registered like the other factories, this one builds a new DataSourceKeyProperty, whose
  /// constructor reads the container name for its fallbacks.
  /// </summary>
  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class DataSourceKeyFactory : IEntityDesignerExtendedProperty {

    #region IEntityDesignerExtendedProperty Members

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new DataSourceKeyProperty(element, context);
    }

    #endregion
  }


}

// Stand-in for Microsoft.Data.Entity.Design.Extensibility (the EDM designer's extension points): only the
// members the designer extension calls.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using EnvDTE;

namespace Microsoft.Data.Entity.Design.Extensibility {

  /// <summary>Called by the designer after a model is loaded and before it is saved.</summary>
  public interface IModelTransformExtension {
    void OnAfterModelLoaded(ModelTransformExtensionContext context);
    void OnBeforeModelSaved(ModelTransformExtensionContext context);
  }

  /// <summary>Called by the designer's model wizards.</summary>
  public interface IModelGenerationExtension {
    void OnAfterModelGenerated(ModelGenerationExtensionContext context);
    void OnAfterModelUpdated(UpdateModelExtensionContext context);
  }

  public class ModelTransformExtensionContext {
    public ModelTransformExtensionContext(XDocument currentDocument, Project project, ProjectItem projectItem) {
      CurrentDocument = currentDocument;
      Project = project;
      ProjectItem = projectItem;
      Errors = new List<ExtensionError>();
    }
    /// <summary>The model (.edmx) as the designer holds it; saved after the extensions ran.</summary>
    public XDocument CurrentDocument { get; private set; }
    public Project Project { get; private set; }
    public ProjectItem ProjectItem { get; private set; }
    public ICollection<ExtensionError> Errors { get; private set; }
  }

  public enum WizardKind { None, Generate, UpdateModel }

  public class ModelGenerationExtensionContext {
    public ModelGenerationExtensionContext(WizardKind wizardKind) { WizardKind = wizardKind; }
    public WizardKind WizardKind { get; private set; }
  }

  public class UpdateModelExtensionContext {
  }

  public enum ExtensionErrorSeverity { Error, Warning, Message }

  public class ExtensionError {
    public ExtensionError(string message, int errorCode, ExtensionErrorSeverity severity) {
      Message = message;
      ErrorCode = errorCode;
      Severity = severity;
    }
    public string Message { get; private set; }
    public int ErrorCode { get; private set; }
    public ExtensionErrorSeverity Severity { get; private set; }
  }

  /// <summary>Gives the object whose properties the designer's property window shows for the selected element.</summary>
  public interface IEntityDesignerExtendedProperty {
    object CreateProperty(XElement element, PropertyExtensionContext context);
  }

  /// <summary>
  /// The kinds of designer selection for which an extended property is offered. The short names are other names
  /// of the same selections: Model is the designer surface (the model itself), EntityType, Property, Navigation
  /// and ComplexType are the conceptual model's.
  /// </summary>
  [Flags]
  public enum EntityDesignerSelection {
    DesignerSurface = 1 << 0,
    ConceptualModelEntityType = 1 << 1,
    ConceptualModelProperty = 1 << 2,
    ConceptualModelNavigationProperty = 1 << 3,
    ConceptualModelComplexProperty = 1 << 4,
    ConceptualModelComplexType = 1 << 5,
    ConceptualModelComplexTypeProperty = 1 << 6,
    Association = 1 << 7,
    Function = 1 << 8,
    FunctionImport = 1 << 9,
    ComplexPropertyWithProperties = 1 << 10,
    Model = DesignerSurface,
    EntityType = ConceptualModelEntityType,
    Property = ConceptualModelProperty,
    NavigationProperty = ConceptualModelNavigationProperty,
    Navigation = ConceptualModelNavigationProperty,
    ComplexType = ConceptualModelComplexType,
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class EntityDesignerExtendedPropertyAttribute : Attribute {
    public EntityDesignerExtendedPropertyAttribute(EntityDesignerSelection selection) { Selection = selection; }
    public EntityDesignerSelection Selection { get; private set; }
  }

  public class PropertyExtensionContext {
    public PropertyExtensionContext(Project project, ProjectItem projectItem) {
      Project = project;
      ProjectItem = projectItem;
    }
    public Project Project { get; private set; }
    public ProjectItem ProjectItem { get; private set; }
    /// <summary>Changes to the model's XML are made inside a change scope (one undo step in the designer).</summary>
    public EntityDesignerChangeScope CreateChangeScope(string undoName) { return new EntityDesignerChangeScope(undoName); }
  }

  public class EntityDesignerChangeScope : IDisposable {
    internal EntityDesignerChangeScope(string undoName) { UndoName = undoName; }
    public string UndoName { get; private set; }
    public bool IsCompleted { get; private set; }
    public void Complete() { IsCompleted = true; }
    public void Dispose() { }
  }
}

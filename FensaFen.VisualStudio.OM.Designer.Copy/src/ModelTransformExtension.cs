/*
 * Hooks the Entity Designer's loading and saving of an EDMX model. Both hooks first require a
 * project targeting framework major version 4; otherwise they report an error and stop. After
 * load, the conceptual schema gains an ib10 namespace declaration. Before save, attributes on the
 * conceptual EntityContainer choose a path: when enabled, the in-memory model is fixed up, a text
 * template named after the EDMX is generated if absent and the Entity Framework code generator is
 * detached; otherwise the template is deleted and that generator is reattached.
 */
namespace FensaFen.VisualStudio.OM.Designer {

  using System;
  using System.Linq;
  using System.Runtime.Versioning;
  using System.ComponentModel.Composition;
  using System.Xml.Linq;
  using System.IO;
  using Microsoft.Data.Entity.Design.Extensibility;
  using EnvDTE;
  using FensaFen.VisualStudio.DTE;

  using FensaFen.Core;
  using FensaFen.EntityModel.Edm.Metadata;

  [Export(typeof(IModelTransformExtension))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  internal partial class ModelTransformExtension : IModelTransformExtension {
    private DTEHelper _dteHelper;
    private ModelTransformExtensionContext _context;

    /// <summary>
    /// These defaults apply when the EDMX lacks the attributes, so a model with no settings is
    /// treated as enabled with HandleMappingIssuesMode.Default.
    /// </summary>
    public class EdmxSettings {
      public EdmxSettings() {
        IsDevForceEnabled = true;
        this.HandleMappingIssuesMode = HandleMappingIssuesMode.Default;
      }

      public Boolean IsDevForceEnabled {
        get; set;
      }

      public HandleMappingIssuesMode HandleMappingIssuesMode {
        get; set;
      }
    }

    #region IModelTransformExtension Members

    /// <summary>
    /// The framework check runs before anything else, so a rejected project gets no namespace
    /// declaration.
    /// </summary>
    void IModelTransformExtension.OnAfterModelLoaded(ModelTransformExtensionContext context) {
      _context = context;

      if (!IsEntityFrameworkV2Model(context.Project)) {
        try {
          String msg = "DevForce requires EF version 2 and .NET 4.0 in order to support this project: " + context.ProjectItem.Name;
          context.Errors.Add(new ExtensionError(msg, 0, ExtensionErrorSeverity.Error));
          GetDTEHelper().WriteToOutputWindow("DevForce", msg);
        } catch {
        }
        return;
      }

      // Add ib10 namespace to the edmx if needed
      XDocument doc = context.CurrentDocument;
      // First requires a ConceptualModels element in the EDMX namespace, and the first child
      // element under it is taken as the schema that receives the declaration.
      XElement csm = doc.Descendants(XName.Get("ConceptualModels", "http://schemas.microsoft.com/ado/2008/10/edmx")).First();
      XElement sch = csm.Elements().First();
      XName xmlns = XNamespace.Xmlns + "ib10";
      XAttribute attrib = sch.Attribute(xmlns);
      // The declaration is added only when absent, because adding a second xmlns:ib10 attribute to
      // the same element would throw on a later load.
      if (attrib == null) {
        sch.Add(new XAttribute(xmlns, "http://www.edm-extensions.example/edm/2010"));
      }
    }

    void IModelTransformExtension.OnBeforeModelSaved(ModelTransformExtensionContext context) {
      _context = context;

      if (!IsEntityFrameworkV2Model(context.Project)) {
        try {
          // Not EntityFramework 4.0 model so just skip and go home. 
          String msg = "DevForce requires EF version 2 and .NET 4.0 in order to support this project: " + context.ProjectItem.Name;
          context.Errors.Add(new ExtensionError(msg, 0, ExtensionErrorSeverity.Error));
          GetDTEHelper().WriteToOutputWindow("Build", msg);
        } catch {
        }
        return;
      }

      EdmxSettings settings = GetDevForceSettings(context);

      if (settings.IsDevForceEnabled) {
        // Tweak the model for DevForce generation
        FixupEDMX(context, settings.HandleMappingIssuesMode);
        // Add the DevForce template if it is missing
        AddDevForceTemplate(context);
        // Delete EFCodeGenerator files
        Action<ProjectItem> removeTool = new Action<ProjectItem>(projectItem => RemoveEFCustomTool(projectItem));
        // BeginInvoke runs the removal on a thread-pool thread and EndInvoke blocks until it
        // finishes and rethrows any exception, so the save hook still waits for it.
        removeTool.EndInvoke(removeTool.BeginInvoke(context.ProjectItem, null, null));
      } else {
        // Delete our template
        RemoveDevForceTemplate(context);
        // Restore EF codegen
        Action<ProjectItem> restoreTool = new Action<ProjectItem>(projectItem => RestoreEFCustomTool(projectItem));
        restoreTool.EndInvoke(restoreTool.BeginInvoke(context.ProjectItem, null, null));
      }
    }

    /// <summary>
    /// Detaches the generator only when CustomTool is exactly EntityModelCodeGenerator, so a
    /// different tool chosen for the item is left in place.
    /// </summary>
    private static void RemoveEFCustomTool(ProjectItem projectItem) {
      String customTool = (String)projectItem.Properties.Item("CustomTool").Value;

      // We need to clear out the EFCodeGenerator ourselves
      if (customTool.Equals("EntityModelCodeGenerator")) {
        projectItem.Properties.Item("CustomTool").Value = String.Empty;
        // The .Designer.cs file doesn't get removed when CustomTool is reset, so do it ourselves
        foreach (ProjectItem item in projectItem.ProjectItems) {
          if (item.Name.Contains(".Designer.")) {
            item.Delete();
          }
        }
      }
    }

    private static void RestoreEFCustomTool(ProjectItem projectItem) {
      String customTool = (String)projectItem.Properties.Item("CustomTool").Value;

      // Just set to EF Code Gen
      projectItem.Properties.Item("CustomTool").Value = "EntityModelCodeGenerator";
    }

    /// <summary>
    /// The template is named after the full EDMX file name, so Model.edmx pairs with Model.edmx.tt;
    /// an existing template is left untouched so edits to it survive.
    /// </summary>
    private void AddDevForceTemplate(ModelTransformExtensionContext context) {
      // Ensure that the template exists
      String edmxName = context.ProjectItem.Name;
      String ttName = edmxName + ".tt";
      ProjectItem projectItem = DTEHelper.GetProjectItemByName(context.Project, ttName);
      if (projectItem == null) {
        // Gets the EDMX name, not the template name; AddTemplateFileCore appends .tt itself.
        AddTemplateFile(context.ProjectItem, edmxName);
      }
    }

    private void RemoveDevForceTemplate(ModelTransformExtensionContext context) {
      // Remove the template if it exists
      String edmxName = context.ProjectItem.Name;
      String ttName = edmxName + ".tt";
      ProjectItem projectItem = DTEHelper.GetProjectItemByName(context.Project, ttName);
      if (projectItem != null) {
        projectItem.Delete();
      }
    }

    /// <summary>
    /// Walks root, Runtime, ConceptualModels, Schema and EntityContainer; if any step is missing,
    /// the EdmxSettings defaults are returned unchanged.
    /// </summary>
    private EdmxSettings GetDevForceSettings(ModelTransformExtensionContext context) {
      EdmxSettings result = new EdmxSettings();

      try {
        XElement root = context.CurrentDocument.Elements().FirstOrDefault();
        XNamespace ns = "http://schemas.microsoft.com/ado/2008/09/edm";
        XNamespace edmx = "http://schemas.microsoft.com/ado/2008/10/edmx";

        XElement runtime = root.Element(edmx + "Runtime");
        if (runtime == null) {
          return result;
        }
        XElement cms = runtime.Element(edmx + "ConceptualModels");
        if (cms == null) {
          return result;
        }
        XElement schema = cms.Element(ns + "Schema");
        if (schema == null) {
          return result;
        }
        XElement container = schema.Element(ns + "EntityContainer");
        if (container == null) {
          return result;
        }
        XAttribute attribute = container.Attribute(IBConstants.DevForceEnabled.XAttributeName);
        if (attribute != null) {
          // Only the text false, in any letter case, disables generation: False disables it, while
          // no or an empty string leaves it enabled.
          result.IsDevForceEnabled = attribute.Value.ToLower() != "false";
        }
        attribute = container.Attribute(IBConstants.HandleMappingIssuesMode.XAttributeName);
        if (attribute != null) {
          // An unparsable mode is ignored and the default mode stays.
          try {
            result.HandleMappingIssuesMode = EnumClass.Parse<HandleMappingIssuesMode>(attribute.Value);
          } catch { }
        }
        return result;
      } catch (FensaFenException) {
        throw;
      } catch (Exception) {
        GetDTEHelper().WriteToOutputWindow("DevForce", "Unable to check for 'DevForceGenerationEnabled' in file: " + context.ProjectItem.Name);
        return result;
      }
    }

    /// <summary>
    /// Reads the project's TargetFrameworkMoniker and accepts major version 4:
    /// .NETFramework,Version=v4.0 gives true, v3.5 gives false, and a missing property or
    /// unparsable moniker also gives false.
    /// </summary>
    private bool IsEntityFrameworkV2Model(Project project) {
      Boolean result = false;
      try {
        Property version = project.Properties.Item("TargetFrameworkMoniker");
        FrameworkName name = new FrameworkName(version.Value.ToString());
        result = name.Version.Major == 4;
      } catch { }
      return result;
    }

    #endregion IModelTransformExtension Members

    /// <summary>
    /// Same blocking BeginInvoke/EndInvoke pair, so the caller waits for the file to be written and
    /// added.
    /// </summary>
    private void AddTemplateFile(ProjectItem projectItem, String ttName) {
      Action<ProjectItem, String> addCore = new Action<ProjectItem, String>((p, s) => AddTemplateFileCore(p, s));
      addCore.EndInvoke(addCore.BeginInvoke(projectItem, ttName, null, null));
    }

    /// <summary>
    /// Copies DomainModelTemplate.tt from the folder holding this extension's assembly to &lt;edmx
    /// name&gt;.tt, filling $edmxname$ and $templateFullFileName$ with the EDMX name and the source
    /// template's full path.
    /// </summary>
    private void AddTemplateFileCore(ProjectItem projectItem, String edmxName) {
      String templateFileName = edmxName + ".tt";
      String myPath = Path.GetDirectoryName(GetType().Assembly.Location);
      String ttDefaultFullFileName = myPath + @"\DomainModelTemplate.tt";
      if (!File.Exists(ttDefaultFullFileName)) {
        GetDTEHelper().WriteToOutputWindow("DevForce", "Unable to locate template file: " + ttDefaultFullFileName);
        return;
      }

      // The EDMX item's first file name gives the folder, so the template lands beside the EDMX,
      // not necessarily at the project root.
      String projDir = Path.GetDirectoryName(projectItem.FileNames[0]);
      if (String.IsNullOrEmpty(projDir)) {
        GetDTEHelper().WriteToOutputWindow("DevForce", "Unable to locate project directory: " + projDir);
        return;
      }
      String ttFullFileName = projDir + @"\" + templateFileName;

      String text = File.ReadAllText(ttDefaultFullFileName);
      text = text.Replace("$edmxname$", edmxName).Replace("$templateFullFileName$", ttDefaultFullFileName);
      File.WriteAllText(ttFullFileName, text);
      DTEHelper.AddFileToProject(projectItem.ContainingProject, ttFullFileName);
    }

    /// <summary>
    /// Returns false without touching the model when the mode is Skip; otherwise it returns
    /// whatever EdmxFixupProcessor.FixupEDMX reports for the in-memory root element.
    /// </summary>
    private Boolean FixupEDMX(ModelTransformExtensionContext context, HandleMappingIssuesMode mode) {

      if (mode == HandleMappingIssuesMode.Skip) {
        return false;
      }

      GetDTEHelper().WriteToOutputWindow("Attempting to locate and handle any CSDL/SSDL mismatches in: " + context.ProjectItem.Name);
      EdmxFixupProcessor fixer = new EdmxFixupProcessor();

      // NOTE: This is updating the in-memory document, and is what the designer 
      //       gets to use. There is NO WAY to just modify the file on disk 
      //       so this is a *critical* update. Before this extension can 
      //       execute, the designer loads up the document and copies it
      //       into its own internal hashmap. If we don't update *this* doc
      //       here and now, we're not fixing things for the designer.
      //       This is as early a touch point as we get, and it's too late
      //       to update the file directly since the Designer will overwrite
      //       our changes.
      XElement root = context.CurrentDocument.Elements().FirstOrDefault();
      return fixer.FixupEDMX(root, mode, GetDTEHelper());
    }

  }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Entity.Design.Extensibility;

using EnvDTE80;
using EnvDTE;
using System.Runtime.Versioning;
using System.Reflection;
using FensaFen.VisualStudio.DTE;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// Extends the EDM designer: converts older DevForce annotations when a model is loaded,
  /// and adds or removes the DevForce code generation template when a model is saved.
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [Export(typeof(IModelTransformExtension))]
  [Export(typeof(IModelGenerationExtension))]
  internal class ModelTransformExtension
      : IModelTransformExtension, IModelGenerationExtension {

    private const string TargetWindowName = "DevForce";

    // Cached values
    private DTEHelper _dteHelper;
    private ModelTransformExtensionContext _context;
    private bool _isNewModel;

    #region MEF extensions

    /// <summary>
    /// Remembers whether the wizard produced a new model from a database, so the later load knows
    /// not to flip the enabled default.
    /// </summary>
    void IModelGenerationExtension.OnAfterModelGenerated(ModelGenerationExtensionContext context) {
      _isNewModel = context.WizardKind == WizardKind.Generate;
    }

    void IModelGenerationExtension.OnAfterModelUpdated(UpdateModelExtensionContext context) {
    }

    /// <summary>
    /// Read in the in-memory edmx and prepare for loading by the EDM designer.
    /// </summary>
    void IModelTransformExtension.OnAfterModelLoaded(ModelTransformExtensionContext context) {

      _context = context;  // cache EF context for later use

      // A project not targeting 4.5 is neither converted nor announced; the reason is written to
      // the DevForce output pane.
      if (!CheckFramework(context, TargetWindowName)) { _isNewModel = false; return; }

      TryAddFensaFenNamespace();
      _isNewModel = false;

      GetDTEHelper().WriteToOutputWindow("DevForce 2012 EDM Extension for .NET 4.5:  loaded " + context.ProjectItem.Name);

    }

    void IModelTransformExtension.OnBeforeModelSaved(ModelTransformExtensionContext context) {

      _context = context;

      // On save the message goes to the Build pane, and a project not targeting 4.5 is saved
      // without any template or tool changes.
      if (!CheckFramework(context, "Build")) return;

      var edmxSettings = GetDevForceSettings(context);
      if (edmxSettings.IsDevForceEnabled) {

        // Throws when no licence is found, which stops the rest of the save handling.
        CheckLicense();
        FixupEDMX(context, edmxSettings.HandleMappingIssuesMode);

        // Don't do anything to VS project items asynchronously,
        // this can deadlock with concurrent access from other MEF components.

        AddDevForceTemplate(context, edmxSettings.TemplateName);

        Action<ProjectItem> deleteEFDesignerTool = (projectItem) => {
          RemoveEFCustomTool(projectItem);
        };

        // BeginInvoke immediately followed by EndInvoke blocks until the delegate finishes, so the
        // project item is changed before OnBeforeModelSaved returns and no work is left running
        // after the save.
        deleteEFDesignerTool.EndInvoke(deleteEFDesignerTool.BeginInvoke(context.ProjectItem, null, null));

      } else {

        RemoveDevForceTemplate(context);

        // Don't do anything to VS project items asynchronously,
        // this can deadlock with concurrent access from other MEF components.

        Action<ProjectItem> restoreEFDesignerTool = (projectItem) => {
          RestoreEFCustomTool(projectItem);
        };

        // Same blocking pattern as the enabled branch: the custom tool is restored before the save
        // continues, never in the background.
        restoreEFDesignerTool.EndInvoke(restoreEFDesignerTool.BeginInvoke(context.ProjectItem, null, null));

      }

    }

    /// <summary>
    /// DevForce 2012 EDM Extension license check.
    /// </summary>
    private void CheckLicense() {

      // check that we have at least a limited trial authorization for DevForce 2012
      if (!FensaFen.Core.AuthHelper.Instance.IsAuthorizedFor(FensaFen.Core.AuthorizationRight.Any))
        throw new FensaFen.Core.FensaFenLicenseException(
            "A current DevForce 2012 license was not found on this machine.  Please install DevForce, or contact FensaFen support for assistance.");

    }

    private bool CheckFramework(ModelTransformExtensionContext context, string targetWindow) {
      // check that we are running under EF 5
      if (IsEntityFrameworkV5Model(context.Project)) { return true; }

      // Decides only which message is written; the result is false in both cases.
      var wasDevForceEnabledInV2 = WasDevForceEnabledInV2Model(context);

      string msg = null;
      if (wasDevForceEnabledInV2) {
        msg = string.Format("DevForce 2012 requires EF version 5 and .NET 4.5 in order to support model {0}.  To use DevForce 2012 change the target framework for this project to 4.5.", context.ProjectItem.Name);
      } else {
        msg = string.Format("The DevForce 2012 EDM Extension cannot be used with model {0}. If you wish to use DevForce 2012 change the target framework for this project to 4.5.", context.ProjectItem.Name);
      }

      // A failed write must not stop the load or save; the caller still gets false.
      try {
        GetDTEHelper().WriteToOutputWindow(targetWindow, msg);
      } catch {
        // just ignore the write error
      }

      return false;
    }

    private void TryAddFensaFenNamespace() {

      var doc = _context.CurrentDocument;
      var conceptModelsElement = doc
          .Descendants(XName.Get("ConceptualModels", "http://schemas.microsoft.com/ado/2009/11/edmx"))
          .First();

      var schemaElements = conceptModelsElement.Elements();
      var schemaEle = schemaElements.First();

      // The xmlns:ib12 declaration on the first schema element marks a model as already converted,
      // so the conversion runs once per model.
      var ibnXmlns = XNamespace.Xmlns + "ib12";
      var ibnAtt = schemaEle.Attribute(ibnXmlns);

      // first check if ibnAtt is not null, this is for edmx schemas that were once 
      // previewed as 5 but then closed and reopened and thus already got the new ibn namespace

      if (ibnAtt == null) {
        // try to convert elements that are model v2 to model v3
        if (!TryModelConvert(schemaEle)) {
          // otherwise add the namespace, and flip the default unless this is a new model
          ibnAtt = new XAttribute(ibnXmlns, "http://www.fensafen.com/edm/2012");
          schemaEle.Add(ibnAtt);
          // A model created by the wizard in this session keeps the default for DevForceEnabled;
          // an existing model gets an explicit true.
          if (!_isNewModel) {
            FlipDevForceEnabledDefault();
          }
        }
      }
    }

    private bool TryModelConvert(XElement schemaEle) {

      // switch ib10 namespace to be ib12
      var ib10AttParents =
          (from x in schemaEle.DescendantsAndSelf()
           where x.Attributes().Any(a => a.Name.LocalName == "ib10")
           select x).ToList();

      foreach (XElement x in ib10AttParents) {

        // Removes the ib10 prefix declaration and adds an ib12 declaration for the 2012 namespace
        // on the same element.
        var ib10Ons = x.Attributes().Where(a => a.Name.LocalName == "ib10").ToList();
        // same as below except for ib10.
        var ib12NS = XNamespace.Xmlns + "ib12";
        foreach (var att in ib10Ons) {
          var newAtt = new XAttribute(ib12NS, "http://www.fensafen.com/edm/2012");
          att.Remove();
          x.Add(newAtt);
        }
      }

      // switch attributes with ib10 namespace to be ib12
      var ibAttParents =
          (from x in schemaEle.DescendantsAndSelf()
           where x.Attributes().Any(a => a.Name.Namespace.NamespaceName == "http://www.fensafen.com/edm/2010")
           select x).ToList();

      // Each attribute in the 2010 namespace is recreated with the same local name and value in
      // the 2012 namespace.
      foreach (XElement x in ibAttParents) {
        // we use toList here because we will be removing the attributes as we loop
        var ibAnnots =
            (from a in x.Attributes()
             where a.Name.Namespace.NamespaceName == "http://www.fensafen.com/edm/2010"
             select a).ToList();
        foreach (XAttribute a in ibAnnots) {
          var newName = XName.Get(a.Name.LocalName, "http://www.fensafen.com/edm/2012");
          var newAtt = new XAttribute(newName, a.Value);
          a.Remove();
          x.Add(newAtt);
        }
      }

      // Conversion is reported only when an ib10 declaration was found; attributes in the 2010
      // namespace alone are renamed but return false, so the caller still adds the namespace.
      var result = ib10AttParents.Any();
      if (result) {
        FlipDevForceEnabledDefault();
        GetDTEHelper().WriteToOutputWindow(TargetWindowName, string.Format("Model {0} converted to DevForce 2012.", _context.ProjectItem.Name));
      }
      return result;

    }

    private static void RemoveEFCustomTool(ProjectItem projectItem) {

      // Check to see if the EF Designer tool has been cleared - if it has then it means that this
      // is being called during the build and we do not want to remove the generated Designer.cs file.
      var customTool = (String)projectItem.Properties.Item("CustomTool").Value;
      // A cleared custom tool means this already ran, as during a build; only when the EF
      // generator is still set are the tool and the generated Designer file removed, so an earlier
      // generated file is not deleted again.
      if (customTool.Equals("EntityModelCodeGenerator")) {
        // It hasn't, so clear it - this shouldn't cause it to regenerate
        // But first delete any existing Designer file
        projectItem.Properties.Item("CustomTool").Value = string.Empty;

        foreach (ProjectItem item in projectItem.ProjectItems) {
          if (item.Name.Contains(".Designer.")) {
            item.Delete();
          }

        }
      }
      // Now delete the Context file
      string efName = Path.GetFileNameWithoutExtension(projectItem.Name), 
          ctxFile = string.Format("{0}.Context.tt", efName),
          objFile = string.Format("{0}.tt", efName); // EF OM conflict - needed for v5
      foreach (ProjectItem projItem in projectItem.ProjectItems) {
        var fname = projItem.Name;
        if (fname == ctxFile || fname == objFile) projItem.Delete();
      }

    }

    private static void RestoreEFCustomTool(ProjectItem projectItem) {

      var customTool = (String)projectItem.Properties.Item("CustomTool").Value;
      projectItem.Properties.Item("CustomTool").Value = "EntityModelCodeGenerator";

    }

    private void AddDevForceTemplate(ModelTransformExtensionContext context, string templateName) {

      // Choosing the DoNotGenerate template adds nothing, and an existing template is left as it
      // is.
      if (templateName == FensaFen.EntityModel.Edm.Metadata.DevForceTemplate.DoNotGenerate.TemplateName) {
        return;
      }

      const string template_key = "TemplateName";
      var projectItemName = context.ProjectItem.Name;
      // The name keeps the model's extension, so Model.edmx gives Model.edmx.tt.
      var templateFileName = projectItemName + ".tt";

      // Add a template if it does not exist already.
      var templateItem = DTEHelper.GetProjectItemByName(context.Project, templateFileName);
      if (templateItem != null) {

        var currentTemplateName = DTEHelper.GetCustomAttribute(templateItem, template_key);
        // A template with no stored name and a request for the default template is kept and only
        // tagged with the default name, rather than being deleted and copied again.
        if (currentTemplateName == null && templateName == FensaFen.EntityModel.Edm.Metadata.DevForceTemplate.Default.TemplateName) {
          DTEHelper.SetCustomAttribute(templateItem, template_key, templateName);
          return;
        }
        // A stored name that differs from the requested one, including a stored name missing for a
        // non-default template, causes the template to be deleted so it is regenerated below.
        if (currentTemplateName != templateName) {
          templateItem.Delete();
          templateItem = null;
        }
      }

      if (templateItem == null) {
        AddTemplateFile(context.ProjectItem, projectItemName, templateName);
        templateItem = DTEHelper.GetProjectItemByName(context.Project, templateFileName);
        DTEHelper.SetCustomAttribute(templateItem, template_key, templateName);
      }

    }

    private void RemoveDevForceTemplate(ModelTransformExtensionContext context) {

      var projectItemName = context.ProjectItem.Name;
      var templateFileName = projectItemName + ".tt";

      var templateItem = DTEHelper.GetProjectItemByName(context.Project, templateFileName);
      if (templateItem != null) {

        // full file names of the files generated by the template
        var names =
            (from pr in templateItem.ProjectItems.OfType<ProjectItem>()
             select pr.get_FileNames(0)).ToList();

        templateItem.Delete();

        // everything else was removed from this template (associated model files)
        names.Where(s => !s.EndsWith(".ReadMe")).ToList().ForEach(f => {
          var item = GetDTEHelper().GetProjectItemByFileName(f);
          if (item != null) item.Delete();
        });

      }
    }

    private void FlipDevForceEnabledDefault() {

      var rootDoc = _context.CurrentDocument;
      var rootEle = rootDoc.Elements().FirstOrDefault();
      var schemaName = XName.Get("EntityContainer", "http://schemas.microsoft.com/ado/2009/11/edm");
      var ecEle = rootEle.Descendants(schemaName).First();
      if (ecEle == null) return;
      // An explicit DevForceEnabled value already present is kept; only a missing one is set to
      // true.
      if (ecEle.Attribute(FensaFen.EntityModel.Edm.Metadata.IBConstants.DevForceEnabled.XAttributeName) == null) {
        // check if we are over-riding V2 in which case we need an explicit value
        XHelper.SetAttribute(ecEle, FensaFen.EntityModel.Edm.Metadata.IBConstants.DevForceEnabled.XAttributeName, true);
      }
    }

    private bool WasDevForceEnabledInV2Model(ModelTransformExtensionContext context) {
      var rootDoc = context.CurrentDocument;
      var rootEle = rootDoc.Elements().FirstOrDefault();
      var hasIbModels =
          rootEle.DescendantsAndSelf()
          .Where(x => x.Attributes().Any(a => a.Name.LocalName == "ib10"))
          .Any();

      // A model without any ib10 attribute was never annotated by the older version, so it counts
      // as not enabled.
      if (!hasIbModels) return false;

      var schemaName = XName.Get("EntityContainer", "http://schemas.microsoft.com/ado/2008/09/edm");
      var ecEle = rootEle.Descendants(schemaName).First();
      if (ecEle == null) return false;
      var devEnabledName = XName.Get("DevForceEnabled", "http://www.fensafen.com/edm/2010");
      var devEnabledAtt = ecEle.Attribute(devEnabledName);
      // In the older model format a missing DevForceEnabled attribute meant enabled; any value
      // other than "false" (in any case) also means enabled.
      if (devEnabledAtt == null) {
        return true;
      } else {
        return devEnabledAtt.Value.ToLower() != "false";
      }
    }

    public class EdmxSettings {

      public EdmxSettings() {
        IsDevForceEnabled = false;
        HandleMappingIssuesMode = FensaFen.EntityModel.Edm.Metadata.HandleMappingIssuesMode.Default;
      }

      public bool IsDevForceEnabled { get; set; }

      public FensaFen.EntityModel.Edm.Metadata.HandleMappingIssuesMode HandleMappingIssuesMode { get; set; }

      public string TemplateName { get; set; }

    }

    private EdmxSettings GetDevForceSettings(ModelTransformExtensionContext context) {

      var edmxSettings = new EdmxSettings();
      try {
        var rootDoc = context.CurrentDocument;
        var rootEle = rootDoc.Elements().FirstOrDefault();
        var schemaName = XName.Get("EntityContainer", "http://schemas.microsoft.com/ado/2009/11/edm");
        var ecEle = rootEle.Descendants(schemaName).First();
        if (ecEle == null) return edmxSettings;
        var devForceAtt = ecEle.Attribute(FensaFen.EntityModel.Edm.Metadata.IBConstants.DevForceEnabled.XAttributeName);
        if (devForceAtt != null) {
          // Here, unlike the older format, a missing attribute leaves the default of false.
          edmxSettings.IsDevForceEnabled = devForceAtt.Value.ToLower() != "false";
        }
        var template = XHelper.GetAttributeAsEnumClass<FensaFen.EntityModel.Edm.Metadata.DevForceTemplate>(ecEle,
            FensaFen.EntityModel.Edm.Metadata.IBConstants.DevForceTemplate.XAttributeName,
            FensaFen.EntityModel.Edm.Metadata.DevForceTemplate.Standard);
        edmxSettings.TemplateName = template.TemplateName;
        // set mapping issue settings
        var hmAttrib = ecEle.Attribute(FensaFen.EntityModel.Edm.Metadata.IBConstants.HandleMappingIssuesMode.XAttributeName);
        if (hmAttrib != null) {
          try {
            // An unreadable mode value keeps the Default mode instead of failing the save.
            edmxSettings.HandleMappingIssuesMode = FensaFen.Core.EnumClass.Parse<FensaFen.EntityModel.Edm.Metadata.HandleMappingIssuesMode>(hmAttrib.Value);
          } catch (Exception) {
            // Cannot parse - so ignore it.
          }
        }

        return edmxSettings;

      } catch (FensaFen.Core.FensaFenException) {
        throw;

      } catch (Exception) {
        GetDTEHelper().WriteToOutputWindow(TargetWindowName, "Unable to check for 'DevForceGenerationEnabled' in file: " + context.ProjectItem.Name);
        return edmxSettings;

      }

    }

    private bool IsEntityFrameworkV5Model(Project project) {
      var result = false;
      try {

        Property prop = project.Properties.Item("TargetFrameworkMoniker");
        var name = new FrameworkName(prop.Value.ToString());
        // Only a 4.5 target framework, such as ".NETFramework,Version=v4.5", passes; a missing or
        // unparsable moniker yields false.
        result = (name.Version.Major == 4 && name.Version.Minor == 5);
      } catch {
        // ignore
      }
      return result;

    }

    private void AddTemplateFile(ProjectItem projectItem, string edmxName, string templateName) {

      Action<ProjectItem, String, string> addTemplateFileCore = (arg1, arg2, arg3) => {
        AddTemplateFileCore(arg1, arg2, arg3);
      };

      // EndInvoke waits for the copy to finish, so the caller can look up the new template item
      // straight after this returns.
      addTemplateFileCore.EndInvoke(addTemplateFileCore.BeginInvoke(projectItem, edmxName, templateName, null, null));
    }

    private void AddTemplateFileCore(ProjectItem projectItem, string edmxName, string templateName) {
      var templateFileName = edmxName + ".tt";

      // Find the active code generation tool template directory
      var assemblyLocation = Path.GetDirectoryName(GetType().Assembly.Location);
      // The template is copied from the folder that holds this assembly, named after the template,
      // for example Standard.tt.
      var sourceFile = assemblyLocation + @"\" + templateName + ".tt";

      if (!File.Exists(sourceFile)) {
        GetDTEHelper().WriteToOutputWindow(TargetWindowName, "Unable to locate template file: " + sourceFile);
        return;
      }

      // Find the folder the template file, the model, and the object model are stored in.
      var containingFolder = Path.GetDirectoryName(projectItem.get_FileNames(0));

      // Stops when the model's folder cannot be found, so no file is written at a relative path.
      if (string.IsNullOrEmpty(containingFolder)) {
        GetDTEHelper().WriteToOutputWindow(TargetWindowName, "Unable to locate project directory: " + containingFolder);
        return;
      }

      var destinationFile = containingFolder + @"\" + templateFileName;
      // Fills the $edmxname$ and $templateFullFileName$ placeholders before the file is written
      // next to the model.
      var text = File.ReadAllText(sourceFile)
                         .Replace("$edmxname$", edmxName)
                         .Replace("$templateFullFileName$", sourceFile);
      File.WriteAllText(destinationFile, text);

      // Add file to project
      DTEHelper.AddFileToProject(projectItem.ContainingProject, destinationFile);
    }

    #endregion

    private bool FixupEDMX(ModelTransformExtensionContext context, FensaFen.EntityModel.Edm.Metadata.HandleMappingIssuesMode mode) {
      // Skip mode leaves the CSDL/SSDL mismatches untouched and reports nothing.
      if (mode == FensaFen.EntityModel.Edm.Metadata.HandleMappingIssuesMode.Skip) return false;

      GetDTEHelper().WriteToOutputWindow(TargetWindowName, "Attempting to locate and handle any CSDL/SSDL mismatches in: " + context.ProjectItem.Name);
      var processor = new EdmxFixupProcessor();
      var rootDoc = context.CurrentDocument;
      var rootEle = rootDoc.Elements().FirstOrDefault();
      return processor.FixupEDMX(rootEle, mode, GetDTEHelper());
    }

    /// <summary>
    /// Allows for lazy instantiation of the DTEHelper class.
    /// </summary>
    /// <returns>The cached DTEHelper instance, created on first use.</returns>
    private DTEHelper GetDTEHelper() {
      // Needs _context to be set, so it can only be used after a load or save has cached the
      // context.
      return _dteHelper ?? (_dteHelper = new DTEHelper((DTE2)_context.Project.DTE));
    }

  }

}

/*
 * Lets the designer surface edit a data source key kept on the model's entity container, and
 * rejects a key that another entity data model in the same project already uses. The setter runs
 * the uniqueness check first, so a clash throws before any change scope opens and nothing is
 * written. The check walks the project's other edmx items, reads each one's text from its editor
 * document and parses its first EntityContainer. It compares that container's key, or its Name
 * when the key attribute is absent, which is the same fallback the getter uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using EnvDTE;
using FensaFen.VisualStudio.DTE;

namespace FensaFen.VisualStudio.OM.Designer {
  internal class DataSourceKeyProperty {

    public DataSourceKeyProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      // The selected element is replaced by its entity container, so every read and write below
      // targets the container whatever was selected, and _containerName is captured once here.
      _parent = SchemaHelper.GetEntityContainer(parent);
      _containerName = _parent.GetAttributeAsString("Name");
    }
    private string _containerName;
    private XElement _parent;

    #region DataSourceKey
    [Category("DevForce Code Generation")]
    [DefaultValue("")]
    [DisplayName("DataSource Key")]
    [Description("The name identifying the database connection settings.  This should correspond to a connectionStrings element in the configuration file.")]
    public string DataSourceKey {
      get {
        return _parent.GetAttributeAsString(IBConstants.DataSourceKey.XAttributeName, _containerName);
      }
      set {
        CheckIfUniqueWithinProject(value);
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("DataSource Key")) {
          _parent.SetAttribute(IBConstants.DataSourceKey.XAttributeName, value, "");
          scope.Complete();
        }
      }
    }

    private void CheckIfUniqueWithinProject(String dsKeyName) {
      var isUnique = true;
      try {
        // Example: setting "Sales" while another model's container is named Sales and has no key
        // attribute makes the lambda return true, so OMException is thrown.
        var edmxProjectItems = GetOtherEdmxProjectItems();
        // Object.Equals lets a null key compare without throwing.
        // A model that cannot be read or parsed is skipped; the others are still compared.
        isUnique = !edmxProjectItems.Any(pi => {
          try {
            return Object.Equals(dsKeyName, GetDataSourceKeyName(pi));
          } catch {
            return false;
          }
        });
      } catch {
        // A failure while listing the other models makes the check pass, so a broken project query
        // does not block the edit.
        isUnique = true;
      }

      if (!isUnique) {
        throw new OMException("DataSourceKey name '{0}' is already in use by another Entity Data Model within this project. ", dsKeyName);
      }
    }
    
    private IEnumerable<ProjectItem> GetOtherEdmxProjectItems() {
      // Leaves out the item being edited, so a model cannot clash with its own key, and keeps only
      // items whose first file name ends in edmx.
      var projectItems = DTEHelper.GetProjectItems(this._context.Project, true, pi => (_context.ProjectItem != pi) && pi.FileNames[0].EndsWith("edmx"));
      return projectItems;
    }

    private Object GetDataSourceKeyName(ProjectItem pi) {
      var xmlText = GetProjectItemContents(pi);
      var dsKeyName = GetDataSourceKeyName(xmlText);
      return dsKeyName;
    }

    private String GetDataSourceKeyName(String edmxContents) {
      var edmx = XElement.Load(new System.IO.StringReader(edmxContents));
      var eceName = XName.Get("EntityContainer", "http://schemas.microsoft.com/ado/2009/11/edm");
      // First throws when the document has no EntityContainer in that namespace; the caller's
      // lambda catches this.
      var ece = edmx.Descendants(eceName).First();
      var dsKeyAttr = ece.Attribute(XName.Get("DataSourceKey", "http://www.fensafen.com/edm/2012"));
      if (dsKeyAttr == null) {
        var dsKey = ece.GetAttributeAsString("Name");
        return dsKey;
      } else {
        return dsKeyAttr.Value;
      }
    }

    private String GetProjectItemContents(ProjectItem projectItem) {
      try {
        // A failure at any step, or a document that is not a text document, yields an empty
        // string, which XElement.Load then cannot parse.
        var textDoc = projectItem.Document.Object("TextDocument") as TextDocument;
        if (textDoc == null) return String.Empty;

        EditPoint prvwEditPoint = textDoc.StartPoint.CreateEditPoint();
        var prvwTxt =  prvwEditPoint.GetText(textDoc.EndPoint);
        return prvwTxt;
      }
      catch {
        return String.Empty;
      }
    }

    private PropertyExtensionContext _context;
    #endregion

  }
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  internal class DataSourceKeyFactory : IEntityDesignerExtendedProperty {
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new DataSourceKeyProperty(element, context);
    }
  }
}

/*
 * Walks a Visual Studio project's code model and sorts its classes into two maps: classes carrying
 * a DataAnnotations MetadataType attribute, and all other project-located classes keyed by full
 * name. After that scan, each annotated class resolves its metadata class name against the second
 * map. It then copies the attributes on that class's properties and fields into a lookup keyed by
 * member name. Resolution failures become strings in Errors rather than exceptions.
 * GetAttributesAsStrings answers queries from this state, which is built once in the constructor
 * and reflects the project as it stood then.
 */
using EnvDTE;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE80;

namespace FensaFen.VisualStudio.OM.CodeGenerator {

  public class MetadataTypeHelper {
    public MetadataTypeHelper(Project project) {
      var codeModel = project.CodeModel;
      var activeLang = codeModel.Language;
      _metadataTypeMap = new Dictionary<String, MetadataTypeInfo>();
      _codeClassMap = new Dictionary<String, List<CodeClass>>();

      // Project-level elements are scanned first, then each entry of project.ProjectItems without
      // descending into an item's own ProjectItems. A class reached more than once, or split into
      // partial parts, adds one list entry per visit.
      UpdateMetadata(codeModel.CodeElements);
      foreach (ProjectItem item in project.ProjectItems) {
        if (item.FileCodeModel != null) {
          UpdateMetadata(item.FileCodeModel.CodeElements);
        }
      }

      // Resolution waits until every class is mapped, since a metadata class may be visited after
      // the class that names it; a null result means success.
      Errors = _metadataTypeMap.Values.Select(mi => mi.LookupMetadata(_codeClassMap)).Where(error => error != null).ToList();
    }

    public List<String> Errors { get; private set; }

    private Dictionary<string, MetadataTypeInfo> _metadataTypeMap;
    private Dictionary<String, List<CodeClass>> _codeClassMap;

    /// <summary>
    /// Returned for every miss, so the same instance goes to all callers.
    /// </summary>
    private List<string> EmptyStringList = new List<string>();

    public List<String> GetAttributesAsStrings(String typeName, String propertyName) {
      MetadataTypeInfo metadataTypeInfo = null;
      if (_metadataTypeMap.TryGetValue(typeName, out metadataTypeInfo)) {
        // The map stays null when LookupMetadata could not find this type's metadata class, so
        // such a type yields an empty list instead of throwing.
        if (metadataTypeInfo.MetadataAttributeMap == null) return EmptyStringList;
        var codeAttributes = metadataTypeInfo.GetCodeAttributes(propertyName);
        // Example: FullName System.ComponentModel.DataAnnotations.RequiredAttribute with Value
        // ErrorMessage = "x" renders as the name followed by (ErrorMessage = "x").
        return codeAttributes.Select(ca => GetAttributeAsString(ca)).ToList();
      }
      return EmptyStringList;
    }

    private void UpdateMetadata(CodeElements ces) {
      foreach (CodeElement ce in ces) {
        try {
          // Other element kinds are ignored. Classes recurse into Children, so nested classes are
          // registered under their own full names.
          if (ce.Kind == vsCMElement.vsCMElementNamespace) {
            if (CanSkipNamespace(ce.FullName)) continue;
            UpdateMetadata(((CodeNamespace)ce).Members);
          } else if (ce.Kind == vsCMElement.vsCMElementClass) {
            // Only classes whose code lives in the project are kept, so classes from references
            // are never mapped.
            if (ce.InfoLocation != vsCMInfoLocation.vsCMInfoLocationProject) continue;
            var cc = (CodeClass)ce;
            var metadataInfo = GetMetadataTypeInfo(cc);
            if (metadataInfo != null) {
              _metadataTypeMap[metadataInfo.TypeFullName] = metadataInfo;
            } else {
              AddCodeClassToMap(cc);
            }
            UpdateMetadata(cc.Children);
          }
        } catch (COMException) {
          throw new Exception("Unable to resolve MetadataType info for: " + ce.FullName);
        }
      }
    }

    private void AddCodeClassToMap(CodeClass cc) {
      List<CodeClass> ccs = null;
      if (!_codeClassMap.TryGetValue(cc.FullName, out ccs)) {
        ccs = new List<CodeClass>();
        _codeClassMap.Add(cc.FullName, ccs);
      }
      ccs.Add(cc);
    }

    /// <summary>
    /// Dotted names always return false; filtering happens at a root namespace, which stops
    /// recursion into its whole subtree.
    /// </summary>
    private Boolean CanSkipNamespace(String ns) {
      if (ns.Contains(".")) {
        return false;
      }
      if (ns == "FensaFen") return true;
      if (ns == "System") return true;
      if (ns == "Microsoft") return true;
      if (ns == "MS") return true;
      if (ns == "Ionic") return true;
      return false;
    }

    private MetadataTypeInfo GetMetadataTypeInfo(CodeClass codeClass) {
      // Parts yields every partial declaration, so the attribute is found on whichever part
      // carries it.
      var parts = ((CodeClass2)codeClass).Parts.OfType<CodeClass>();
      var cas = parts.SelectMany(cc => cc.Attributes.OfType<CodeAttribute>());
      var metadataTypeAttribute = cas.FirstOrDefault(ca => ca.FullName != null && ca.FullName.StartsWith("System.ComponentModel.DataAnnotations.MetadataTypeAttribute"));
      if (metadataTypeAttribute != null) return new MetadataTypeInfo(metadataTypeAttribute);
      return null;
    }

    private String GetAttributeAsString(CodeAttribute codeAttribute) {
      return codeAttribute.FullName + "(" + codeAttribute.Value + ")";
    }


    #region MetadataTypeInfo Nested Class

    internal class MetadataTypeInfo {
      public MetadataTypeInfo(CodeAttribute codeAttribute) {
        var cc = (CodeClass)codeAttribute.Parent;
        TypeFullName = cc.FullName;
        // Example: TypeFullName Zoo.Cat with Name Cat gives Namespace Zoo; a class with no
        // namespace has no "." prefix and throws here.
        if (!TypeFullName.EndsWith("." + cc.Name)) throw new Exception("MetadataTypeName: Unable to extract namespace");
        Namespace = TypeFullName.Substring(0, TypeFullName.Length - (cc.Name.Length + 1));
        // Value holds the attribute's argument text; for typeof(Cat.MetadataClass) the text
        // between the first ( and first ) is Cat.MetadataClass.
        var assignment = codeAttribute.Value;
        var startIx = assignment.IndexOf('(');
        var endIx = assignment.IndexOf(')');
        MetadataTypeName = assignment.Substring(startIx + 1, endIx - (startIx + 1));
      }

      public String TypeFullName { get; private set; }
      // like Cat.MetadataClass or MetadataClass
      public String MetadataTypeName { get; private set; }
      // full namespace of the class we are extending
      public String Namespace { get; private set; }
      // class containing the metadata
      public CodeClass MetadataCodeClass { get; private set; }
      // <name, CodeAttribute should contain both the name and value(name(value) is the fullName)
      public Dictionary<String, List<CodeAttribute>> MetadataAttributeMap { get; set; }

      private List<CodeAttribute> EmptyCodeAttributeList = new List<CodeAttribute>();

      public List<CodeAttribute> GetCodeAttributes(String propertyName) {
        List<CodeAttribute> codeAttributes;
        // Assumes ExtractMetadata has created the map; GetAttributesAsStrings checks for null
        // before calling.
        if (MetadataAttributeMap.TryGetValue(propertyName, out codeAttributes)) {
          return codeAttributes;
        }
        return EmptyCodeAttributeList;
      }

      private void ExtractMetadata(CodeClass codeClass) {
        MetadataCodeClass = codeClass;
        // Created only once, so when several entries for the same class are extracted their
        // members merge, and a later entry with the same member name replaces the earlier list.
        if (MetadataAttributeMap == null) MetadataAttributeMap = new Dictionary<String, List<CodeAttribute>>();
        foreach (CodeElement ce in codeClass.Members) {
          if (ce.Kind == vsCMElement.vsCMElementProperty) {
            var cp = (CodeProperty)ce;
            var propName = cp.Name;
            var cas = cp.Attributes.OfType<CodeAttribute>().ToList();
            // Keyed by bare member name, so a metadata class may annotate with either properties
            // or fields.
            MetadataAttributeMap[propName] = cas;
          } else if (ce.Kind == vsCMElement.vsCMElementVariable) {
            var cv = (CodeVariable)ce;
            var propName = cv.Name;
            var cas = cv.Attributes.OfType<CodeAttribute>().ToList();
            MetadataAttributeMap[propName] = cas;
          }
        }
      }




      public String LookupMetadata(Dictionary<String, List<CodeClass>> codeClassMap) {
        // Plain suffix match: MetadataClass matches both Zoo.Cat.MetadataClass and
        // Other.MetadataClass.
        var metaClassNames = codeClassMap.Keys.Where(name => name.EndsWith(MetadataTypeName)).ToList();
        if (metaClassNames.Count == 0) {
          return "Unable to locate the metadata class: " + MetadataTypeName;
        } else if (metaClassNames.Count == 1) {
          var metaClasses = codeClassMap[metaClassNames[0]];
          metaClasses.ForEach(mcc => ExtractMetadata(mcc));
          return null;
        } else {
          // should only happen with nested class declarations - if MetadataTypeName doesn't contain first nesting
          var hasPeriod = MetadataTypeName.Contains('.');
          // With several candidates, only an undotted name is retried as Namespace plus name, e.g.
          // Zoo.MetadataClass for Namespace Zoo; otherwise control falls through to the error.
          if (!hasPeriod) {
            var tryName = Namespace + "." + MetadataTypeName;
            var name = metaClassNames.FirstOrDefault(n => n == tryName);
            if (name != null) {
              var metaClasses = codeClassMap[name];
              metaClasses.ForEach(mcc => ExtractMetadata(mcc));
              return null;
            }
          }
        }
        return "Unable to locate the metadata class: " + MetadataTypeName;
      }

    }

    #endregion

  }

}

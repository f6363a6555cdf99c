/*
 * Reconciles StoreGeneratedPattern settings between the conceptual (CSDL) and storage (SSDL) parts
 * of an EDMX document. FixupEDMX is the entry point: it stores the output helper, then the core
 * step collects each CSDL entity property annotated with a pattern other than "None", maps it to
 * its SSDL property through EdmxMappingService, and compares the two values. Depending on the
 * mode, mismatches are either corrected in the SSDL or only flagged with XML comments, while
 * complex-type properties are only flagged. Results are reported through the Visual Studio output
 * window, not by exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {
  using FensaFen.Core;
  using FensaFen.Util;
  using FensaFen.VisualStudio.DTE;


  public class EdmxFixupProcessor {

    public readonly XNamespace EdmxNs = "http://schemas.microsoft.com/ado/2009/11/edmx";
    public readonly XNamespace CsdlNs = "http://schemas.microsoft.com/ado/2009/11/edm";
    public readonly XNamespace MslNs = "http://schemas.microsoft.com/ado/2009/11/mapping/cs";
    public readonly XNamespace SsdlNs = "http://schemas.microsoft.com/ado/2009/11/edm/ssdl";
    public readonly XNamespace CsdlAnnotationNs = "http://schemas.microsoft.com/ado/2009/02/edm/annotation";


    public EdmxFixupProcessor() {
    }

    /// <summary>
    /// Exceptions swallowed here - 'failed' handled by output
    /// </summary>
    /// <param name="edmxEle"></param>
    /// <param name="mode"></param>
    /// <param name="dteHelper"></param>
    /// <returns>True if the fixup completed, false otherwise</returns>
    public bool FixupEDMX(XElement edmxEle, HandleMappingIssuesMode mode, DTEHelper dteHelper) {
      // Skip leaves the document untouched and reports that no fixup ran.
      if (mode == HandleMappingIssuesMode.Skip) return false;
      _edmxEle = edmxEle;
      _mode = mode;
      // This must be set before the core step, because HandleComplexTypeProperties and the
      // reporting code write through it.
      _dteHelper = dteHelper;
      try {
        FixupEDMXCore(edmxEle, mode);
        return true;
      } catch {
        _dteHelper.WriteToOutputWindow("DevForce", "Unable to complete CSDL/SSDL cleanup either because of model complexity or lack of mapping data.");
        return false;
      }

    }

    private bool FixupEDMXCore(XElement edmxEle, HandleMappingIssuesMode mode) {

      var runtimeEle = edmxEle.Element(EdmxNs + "Runtime");
      var cEles = runtimeEle.Element(EdmxNs + "ConceptualModels");
      var schemaEle = cEles.Element(CsdlNs + "Schema");

      // fix for CSDL/SSDL 'StoreGeneratedPattern mismatch' issue
      var cEtEles = schemaEle.Descendants(CsdlNs + "EntityType");
      var cQNames = BuildCQNames(cEtEles);
      // Handle complexTypes fixup in a separate step.
      HandleComplexTypeProperties(cEles);

      var mappingService = new EdmxMappingService(edmxEle);
      // These are selected in the same order as cQNames, so HandleFixup can pair them by position
      // with Zip; a null entry means no SSDL property was found for that CSDL property.
      var sQNames = cQNames.Select(cqn => mappingService.GetSsdlProperty(cqn)).ToList();

      var modifiedFlags = HandleFixup(mode, cQNames, sQNames);
      if (modifiedFlags.Any(b => b == null)) {
        _dteHelper.WriteToOutputWindow("Unable to complete CSDL/SSDL cleanup either because of model complexity or lack of mapping data.");

      }
      if (modifiedFlags.Any(b => b != null && b.Value)) {
        if (mode == HandleMappingIssuesMode.Fix) {
          _dteHelper.WriteToOutputWindow("Fixes for CSDL/SSDL mismatches made to the EDMX - search EDMX for 'CSDL/SSDL mismatch'.");
        } else {
          _dteHelper.WriteToOutputWindow("Suggested fixes for CSDL/SSDL mismatches added as comments to the EDMX - search EDMX for 'CSDL/SSDL mismatch'.");
        }
        return true;
      }
      return false;
    }

    // returns a list that contains :
    //   null if unable to process this item
    //   true if this item was 'fixed up'
    //   false if this item did not need fixup
    private List<Boolean?> HandleFixup(HandleMappingIssuesMode mode, List<EdmxQName> cQNames, List<EdmxQName> sQNames) {
      // Example: a CSDL annotation of "Identity" against an SSDL value of "Computed" in Fix mode
      // rewrites the SSDL attribute to "Identity", adds a comment naming both values and yields
      // true. In any other mode that reaches here, only the comment is added. Equal values yield
      // false. BuildCQNames kept only properties that carry the annotation.
      var modifiedFlags = cQNames.Zip(sQNames, (cqn, sqn) => {
        if (sqn == null) return (bool?)null;
        var csdlAAttr = cqn.Element.Attribute(this.CsdlAnnotationNs + "StoreGeneratedPattern");
        var ssdlAttr = sqn.Element.Attribute("StoreGeneratedPattern");
        if (ssdlAttr == null) {
          // Clearing the element's existing comments first stops repeated saves from piling up
          // warnings; it removes every comment child, not only earlier warnings.
          RemoveCommentNodes(sqn.Element);
          if (mode == HandleMappingIssuesMode.Fix) {
            sqn.Element.Add(new XComment("ib12:warning - CSDL/SSDL mismatch - fixed by adding StoreGeneratedPattern=" + csdlAAttr.Value));
            sqn.Element.Add(new XAttribute("StoreGeneratedPattern", csdlAAttr.Value));
          } else {
            sqn.Element.Add(new XComment("ib12:warning - CSDL/SSDL mismatch - may need to set StoreGeneratedPattern=" + csdlAAttr.Value));
          }
          return true;
        } else if (csdlAAttr.Value != ssdlAttr.Value) {
          RemoveCommentNodes(sqn.Element);
          if (mode == HandleMappingIssuesMode.Fix) {
            sqn.Element.Add(new XComment("ib12:warning - CSDL/SSDL mismatch - fixed by updating StoreGeneratedPattern from " + ssdlAttr.Value + " to " + csdlAAttr.Value));
            ssdlAttr.Value = csdlAAttr.Value;
          } else {
            sqn.Element.Add(new XComment("ib12:warning - CSDL/SSDL mismatch - may need to change StoreGeneratedPattern from " + ssdlAttr.Value + " to " + csdlAAttr.Value));
          }
          return true;
        }
        return false;
      }).ToList();

      return modifiedFlags;
    }

    private void HandleComplexTypeProperties(XElement cEle) {
      var ctEles = cEle.Descendants(CsdlNs + "ComplexType");
      // No SSDL lookup is made for complex-type properties, so any of them with a non-"None"
      // annotation is only marked with a warning comment, whatever the mode.
      var pEles = ctEles.SelectMany(e => e.Descendants(CsdlNs + "Property")).ToList();
      var problemEles = pEles.Where(e => {
        var csdlAAttr = e.Attribute(this.CsdlAnnotationNs + "StoreGeneratedPattern");
        return (csdlAAttr != null) && (csdlAAttr.Value != "None");
      });
      if (problemEles.Any()) {
        _dteHelper.WriteToOutputWindow("Possible CSDL/SSDL mismatch involving complex types (unable to fix automatically) - search EDMX for 'CSDL/SSDL mismatch'.");
        problemEles.ForEach(p => {
          RemoveCommentNodes(p);
          p.Add(new XComment("ib12:warning - possible CSDL/SSDL mismatch on StoreGeneratedPattern (unable to fix automatically)"));
        });
      }

    }

    private List<EdmxQName> BuildCQNames(IEnumerable<XElement> cEtEles) {
      var plist1 = cEtEles.SelectMany(e => e.Descendants(CsdlNs + "Property")).ToList();
      var plist2 = plist1.Where(e => {
        var csdlAAttr = e.Attribute(this.CsdlAnnotationNs + "StoreGeneratedPattern");
        // Properties without the annotation, or with "None", need no matching SSDL setting and are
        // dropped.
        return (csdlAAttr != null) && (csdlAAttr.Value != "None");
      });
      var cqNames = plist2.Select(p => EdmxQName.CreateCsdlQName(p)).ToList();
      return cqNames;
    }

    private static void RemoveCommentNodes(XElement element) {
      var commentNodes = element.Nodes().Where(n => n.NodeType == System.Xml.XmlNodeType.Comment).ToList();
      if (commentNodes.Any()) {
        commentNodes.ForEach(n => n.Remove());
      }
    }


    XElement _edmxEle;
    HandleMappingIssuesMode _mode;
    DTEHelper _dteHelper;
  }
}

using System;
using System.Collections.Generic;
using System.ServiceModel.Description;
using System.Xml;

namespace FensaFen.Core.Wcf.Extensions
{
  /// <summary>
  /// A client side registered policy importer that sets the client endpoint binding element to use GZip encoding.
  /// </summary>
  public class GZipMessageEncodingBindingElementImporter : IPolicyImportExtension
  {
    /// <summary>
    /// Initial&#105;&#122;&#101;s a new instance of the &#60;see cref="GZipMessageEncodingBindingElementImporter" &#47;&#62; class. 
    /// </summary>
    public GZipMessageEncodingBindingElementImporter()
    {
    }

    void IPolicyImportExtension.ImportPolicy(MetadataImporter importer, PolicyConversionContext context)
    {
      if (importer == null)
      {
        throw new ArgumentNullException("importer");
      }

      if (context == null)
      {
        throw new ArgumentNullException("context");
      }

      ICollection<XmlElement> bindingAssertions = context.GetBindingAssertions();

      foreach (XmlElement assertion in bindingAssertions)
      {
        // Only an assertion with exactly this namespace and local name turns compression on; other
        // assertions are left for other importers.
        if (assertion.NamespaceURI == "http://schemas.microsoft.com/ws/06/2004/mspolicy/netgzip1" && assertion.LocalName == "GZipEncoding")
        {
          // Removing the assertion marks it as handled, so WCF does not report it as unrecognized
          // policy.
          bindingAssertions.Remove(assertion);

          context.BindingElements.Add(new GZipMessageEncodingBindingElement());
          // Returning at once adds at most one encoder and stops enumerating the collection just
          // modified.
          return;
        }
      }
    }
  }
}

/*
 * Base settings shared by extension configuration elements, read and written with XmlSerializer.
 * Each collection appears twice. A plain property, marked XmlIgnore, is used by code and the
 * editor and simply reads or replaces the wrapper's WrappedCollection. A hidden Wrapper property
 * is what the serializer writes as an XML array.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace FensaFen.Core.Configuration
{
  public abstract class ExtensionElement
  {
    protected ExtensionElement()
    {
      Tag = string.Empty;
      // Both wrappers must exist before ProbeAssemblyNames or Options is touched, because those
      // accessors dereference the wrapper directly.
      ProbeAssemblyNameWrapper = new SimpleElementCollection.Wrapper();
      OptionsWrapper = new SimpleElementCollection.Wrapper();
    }

    [DescriptionAttribute("Names of assemblies to search for dynamically loaded types - Applicable to both Client and Server")]
    [XmlIgnore]
    public SimpleElementCollection ProbeAssemblyNames {
      get {
        return ProbeAssemblyNameWrapper.WrappedCollection;
      }
      set {
        ProbeAssemblyNameWrapper.WrappedCollection = value;
      }
    }

    [ConfigEditor(IsVisible = false)]
    [XmlArray("probeAssemblyNames")]
    [XmlArrayItem("probeAssemblyName")]
    public SimpleElementCollection.Wrapper ProbeAssemblyNameWrapper { get; set; }

    /// <summary>
    /// XmlSerializer finds this method by naming convention, so a null or empty collection writes
    /// no probeAssemblyNames element at all.
    /// </summary>
    public bool ShouldSerializeProbeAssemblyNameWrapper() {
      return ProbeAssemblyNames != null && ProbeAssemblyNames.Count > 0;
    }



    [DescriptionAttribute("Property bag of options available for the key - Applicable to both Client and Server")]
    [XmlIgnore]
    public SimpleElementCollection Options {
      get {
        return OptionsWrapper.WrappedCollection;
      }
      set {
        OptionsWrapper.WrappedCollection = value;
      }
    }

    [ConfigEditor(IsVisible = false)]
    [XmlArray("options")]
    [XmlArrayItem("option")]
    public SimpleElementCollection.Wrapper OptionsWrapper { get; set; }

    public bool ShouldSerializeOptionsWrapper() {
      return Options != null && Options.Count > 0;
    }


    [DescriptionAttribute("A free-form field for developer's custom use")]
    [XmlAttribute("tag"), System.ComponentModel.DefaultValueAttribute("")]
    public string Tag { get; set; }

  }
  
}

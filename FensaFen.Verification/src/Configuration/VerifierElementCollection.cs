using System.Configuration;
using FensaFen.Verification;

namespace FensaFen.Util.Configuration {
  /// <summary>
  /// The &lt;verifiers&gt; element: a list of <see cref="VerifierElement"/> entries (&lt;add .../&gt;).
  /// </summary>
  public class VerifierElementCollection : ConfigurationElementCollection {
    protected override ConfigurationElement CreateNewElement() { return new VerifierElement(); }
    protected override object GetElementKey(ConfigurationElement pElement) { return ((VerifierElement)pElement).Key; }
  }
}

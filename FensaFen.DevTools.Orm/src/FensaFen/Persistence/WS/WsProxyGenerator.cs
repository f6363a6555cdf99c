using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.IO;
using System.Web.Services.Description;
using System.Web.Services.Discovery;

namespace FensaFen.Persistence.WS {
  /// <summary>
  /// Builds the client proxy of a web service as CodeDom, and saves it as source.
  /// (The classic web-service persistence assembly is not in the repository; these are the parts
  /// the mapper's web-service data sources use.)
  /// </summary>
  public interface IWsProxyGenerator {
    CodeCompileUnit GenerateProxyClass(WsProxyGeneratorOptions pOptions);
    void SaveGeneratedClass(string pFileName, WsProxyGeneratorOptions pOptions);
  }

  /// <summary>Options of a proxy generation.</summary>
  public class WsProxyGeneratorOptions {
    public enum LanguageOptions {
      CSharp,
      VisualBasic
    }

    public string Namespace { get; set; }
    public bool GenerateConfig { get; set; }
    public string ConfigFileName { get; set; }
    public LanguageOptions Language { get; set; }
  }

  /// <summary>
  /// The classic (ASMX) proxy generator: imports every service description the discovery found.
  /// </summary>
  public class BasicWsProxyGenerator : IWsProxyGenerator {
    private readonly DiscoveryClientProtocol mDiscoveryClientProtocol;

    public BasicWsProxyGenerator(DiscoveryClientProtocol pDiscoveryClientProtocol) {
      // The protocol should already hold resolved documents. Its Documents are read again on each
      // generation.
      mDiscoveryClientProtocol = pDiscoveryClientProtocol;
    }

    public CodeCompileUnit GenerateProxyClass(WsProxyGeneratorOptions pOptions) {
      ServiceDescriptionImporter lImporter = new ServiceDescriptionImporter();
      // Imports the SOAP bindings as a client proxy class.
      lImporter.ProtocolName = "Soap";
      lImporter.Style = ServiceDescriptionImportStyle.Client;
      // Schema types get properties instead of public fields.
      lImporter.CodeGenerationOptions = System.Xml.Serialization.CodeGenerationOptions.GenerateProperties;
      foreach (DictionaryEntry lEntry in mDiscoveryClientProtocol.Documents) {
        // Schemas are added so the types the descriptions refer to can be resolved. Other
        // documents, such as discovery documents, are ignored.
        if (lEntry.Value is ServiceDescription) lImporter.AddServiceDescription((ServiceDescription)lEntry.Value, null, null);
        else if (lEntry.Value is System.Xml.Schema.XmlSchema) lImporter.Schemas.Add((System.Xml.Schema.XmlSchema)lEntry.Value);
      }
      // A null namespace puts the proxy in the global namespace.
      CodeNamespace lNamespace = new CodeNamespace(pOptions.Namespace ?? string.Empty);
      CodeCompileUnit lUnit = new CodeCompileUnit();
      lUnit.Namespaces.Add(lNamespace);
      ServiceDescriptionImportWarnings lWarnings = lImporter.Import(lNamespace, lUnit);
      // Only NoCodeGenerated stops generation. The message names every warning flag that was set.
      if ((lWarnings & ServiceDescriptionImportWarnings.NoCodeGenerated) != 0) {
        throw new InvalidOperationException("No proxy code could be generated from the service description (" + lWarnings + ").");
      }
      return lUnit;
    }

    public void SaveGeneratedClass(string pFileName, WsProxyGeneratorOptions pOptions) {
      // The proxy is regenerated from the documents on every save.
      CodeCompileUnit lUnit = GenerateProxyClass(pOptions);
      // Any value other than CSharp gives Visual Basic.
      string lLanguage = pOptions.Language == WsProxyGeneratorOptions.LanguageOptions.CSharp ? "CSharp" : "VisualBasic";
      using (CodeDomProvider lProvider = CodeDomProvider.CreateProvider(lLanguage))
      using (StreamWriter lWriter = new StreamWriter(pFileName)) {
        lProvider.GenerateCodeFromCompileUnit(lUnit, lWriter, new CodeGeneratorOptions());
      }
    }
  }
}

// Stand-in for the T4 host of the IDE (the text templating service): it runs one template file of a project
// and hands out the IDE's automation object as a service, as the IDE's host does.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.TextTemplating;

namespace VisualStudio.ProjectFolder {
  public class TemplateHost : ITextTemplatingEngineHost, IServiceProvider {
    private readonly FolderDte _dte;

    public TemplateHost(FolderDte dte, string templateFile) {
      _dte = dte;
      TemplateFile = Path.GetFullPath(templateFile);
      Parameters = new Dictionary<string, string>();
      Errors = new CompilerErrorCollection();
      FileExtension = ".txt";
    }

    public string TemplateFile { get; private set; }
    /// <summary>Values handed out by ResolveParameterValue, by parameter name (e.g. "namespaceHint").</summary>
    public IDictionary<string, string> Parameters { get; private set; }
    public CompilerErrorCollection Errors { get; private set; }
    public string FileExtension { get; private set; }

    public object GetService(Type serviceType) {
      if (serviceType == typeof(EnvDTE.DTE) || serviceType == typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) return _dte.Proxy;
      return null;
    }

    public string ResolveParameterValue(string directiveId, string processorName, string parameterName) {
      string value;
      return Parameters.TryGetValue(parameterName, out value) ? value : string.Empty;
    }

    public string ResolvePath(string path) {
      return Path.IsPathRooted(path) ? path : Path.Combine(Path.GetDirectoryName(TemplateFile), path);
    }

    public void SetFileExtension(string extension) { FileExtension = extension; }

    public void LogErrors(CompilerErrorCollection errors) { Errors.AddRange(errors); }

    /// <summary>Writes the template's own output next to it, as the IDE does.</summary>
    public string WriteOutput(string text) {
      var fileName = Path.ChangeExtension(TemplateFile, FileExtension);
      File.WriteAllText(fileName, text);
      return fileName;
    }

    public object GetHostOption(string optionName) { return null; }
    public bool LoadIncludeText(string requestFileName, out string content, out string location) {
      location = ResolvePath(requestFileName);
      content = File.Exists(location) ? File.ReadAllText(location) : string.Empty;
      return File.Exists(location);
    }
    public AppDomain ProvideTemplatingAppDomain(string content) { return AppDomain.CurrentDomain; }
    public string ResolveAssemblyReference(string assemblyReference) { return assemblyReference; }
    public Type ResolveDirectiveProcessor(string processorName) { throw new NotSupportedException(processorName); }
    public void SetOutputEncoding(Encoding encoding, bool fromOutputDirective) { }
    public IList<string> StandardAssemblyReferences { get { return new List<string>(); } }
    public IList<string> StandardImports { get { return new List<string> { "System" }; } }
  }
}

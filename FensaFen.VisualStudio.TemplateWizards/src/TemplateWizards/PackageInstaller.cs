/*
 * Installs NuGet packages into a newly generated project, as listed in the template's $wizarddata$
 * XML. The constructor parses that XML into a package list and repository setting. Only if at
 * least one package is listed does it fetch NuGet's installer and package-source services through
 * the Visual Studio component model. InstallNugetPackages then builds an aggregate repository from
 * the configured sources, installs each package in turn, and gathers any failures into one message
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace FensaFen.VisualStudio.TemplateWizards {
  public class PackageInstaller {
    private Boolean _installPackages;
    private dynamic NuGetPackageInstaller { get; set; }
    private dynamic PackageSourceProvider { get; set; }

    public PackageInstaller(Object automationObject, Dictionary<String, String> replacementsDictionary) {
      // With no package entries the constructor stops here and leaves _installPackages false, so
      // InstallNugetPackages does nothing and the NuGet services and DTE are never fetched.
      if (!LoadWizardData(replacementsDictionary["$wizarddata$"]))
        return; // nothing to do

      ComposeForNuget(automationObject);

      DTE = (DTE2)automationObject;
      _installPackages = true;
    }

    public void InstallNugetPackages(Project project) {
      if (!_installPackages) return;
      // If no installer service was obtained, the user is warned with the project name and no
      // package is attempted.
      bool ok = NuGetPackageInstaller != null;
      if (!ok) {
        MessageBox.Show(String.Format("The NuGet packages for project {0} could not be installed because the NuGet Package Manager was not found.", project.Name));
        return;
      }
      dynamic repository = GetRepository();
      var messages = new List<string>();

      // Each package is tried on its own, so a failure is recorded and the loop moves on; Version
      // is null when the template gave none or an empty one.
      foreach (var pkg in Packages) {
        DTE.StatusBar.Text = String.Format("Installing NuGet package {0}.{1}", pkg.Id, pkg.Version);
        try {
          Boolean ignoreDependencies = false, skipAssemblyReferences = false;
          NuGetPackageInstaller.InstallPackage(repository, project, pkg.Id, pkg.Version, ignoreDependencies, skipAssemblyReferences);
        } catch (Exception ex) {
          messages.Add(String.Format("Package {0} not installed: {1}", pkg.Id, ex.Message));
        }
      }
      // Failures are shown together under one heading, one per line; two failures give three
      // lines.
      if (messages.Count > 0) {
        var msg = "Not all required packages installed:";
        messages.ForEach(s => msg = msg + "\n" + s);
        MessageBox.Show(msg);
      }
    }

    /// <summary>
    /// The NuGet contracts are resolved by type name from a container over Visual Studio's default
    /// export provider, and First throws if a contract has no export.
    /// </summary>
    private void ComposeForNuget(object automationObject) {
      using (var svcProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)automationObject)) {
        IComponentModel componentModel = (IComponentModel)svcProvider.GetService(typeof(SComponentModel));
        using (CompositionContainer container = new CompositionContainer(componentModel.DefaultExportProvider)) {
          Type iVsPackageInstaller = Type.GetType("NuGet.VisualStudio.IVsPackageInstaller, NuGet.VisualStudio");
          var nugetPi = container.GetExports(iVsPackageInstaller, null, null);
          this.NuGetPackageInstaller = nugetPi.First().Value;
          Type iVsPackageSourceProvider = Type.GetType("NuGet.VisualStudio.IVsPackageSourceProvider, NuGet.VisualStudio");
          var nwIvsPackageSourceProvider = container.GetExports(iVsPackageSourceProvider, null, null);
          this.PackageSourceProvider = nwIvsPackageSourceProvider.First().Value;
        }
      }
    }

    #region Local Classes
    private class RepositoryType {
      public RepositoryType(XElement packagesEl) {
        Type = packagesEl.GetOptionalAttributeValue("repository");
        Id = packagesEl.GetOptionalAttributeValue("repositoryId");

        // A missing or empty repository attribute, or the value default, means only the configured
        // NuGet sources are used.
        IsDefault = String.IsNullOrEmpty(Type) || Type == "default";
      }

      public Boolean IsDefault { get; private set; }
      public String Type { get; private set; }
      public String Id { get; private set; }

      /// <summary>
      /// Only the extension type with an id gives a folder: the first value name under the
      /// enabled-extensions registry key that starts with Id is taken, and packages is appended to
      /// the directory stored in it.
      /// </summary>
      public String GetPackageSource() {
        if (Type != "extension" || String.IsNullOrEmpty(Id)) return null;

        var vsInstanceId = "11.0";
        var enabledExtensionsKey = String.Format(@"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions", vsInstanceId);

        using (RegistryKey extensions = Registry.CurrentUser.OpenSubKey(enabledExtensionsKey)) {
          var id = extensions.GetValueNames().FirstOrDefault(n => n.StartsWith(Id));
          if (!String.IsNullOrEmpty(id))
            return Path.Combine((string)extensions.GetValue(id), "packages");
        }
        return null;
      }
    }

    private class PackageType {
      private String _version;

      public String Id { get; set; }

      public String Version {
        get { return _version; }
        // Empty version strings are stored as null.
        set { _version = String.IsNullOrEmpty(value) ? null : value; }
      }
    }

    #endregion
    #region Private Fns

    /// <summary>
    /// The root element must have local name packages in any namespace, and each package child
    /// needs an id attribute; true is returned only when at least one package is listed.
    /// </summary>
    private bool LoadWizardData(string wizardData) {
      var wizData = XDocument.Parse(wizardData);
      var packagesEl = wizData.Elements().FirstOrDefault(e => e.Name.LocalName == "packages");

      RepositoryInfo = new RepositoryType(packagesEl);

      Packages = packagesEl.Elements().Where(e => e.Name.LocalName == "package")
          .Select(e => new PackageType() { Id = e.Attribute("id").Value, Version = e.GetOptionalAttributeValue("version") }).ToList();

      return Packages.Count > 0;
    }

    /// <summary>
    /// Collects every configured source, puts any extension folder first, and creates a NuGet.Core
    /// AggregateRepository through reflection from PackageRepositoryFactory.Default and that source
    /// list.
    /// </summary>
    private object GetRepository() {
      var packageSources = PackageSourceProvider.LoadPackageSources() as IEnumerable<object>;
      var sources = new List<String>();
      foreach (var m in packageSources) {
        var dm = m as dynamic;
        sources.Add(dm.Source as string);
      }
      if (!RepositoryInfo.IsDefault) {
        var src = RepositoryInfo.GetPackageSource();
        if (!String.IsNullOrEmpty(src)) {
          sources.Insert(0, src);
        }
      }
      var nugetRepositoryFactoryType = Type.GetType("NuGet.PackageRepositoryFactory, NuGet.Core");
      PropertyInfo pInfo = nugetRepositoryFactoryType.GetProperty("Default", BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty);
      var repositoryFactory = pInfo.GetValue(null);
      var aggregateRepositoryType = Type.GetType("NuGet.AggregateRepository, NuGet.Core");
      var rreturn = Activator.CreateInstance(aggregateRepositoryType, repositoryFactory, sources, true);
      return rreturn;
    }

    #endregion
    #region Properties
    private RepositoryType RepositoryInfo { get; set; }

    private List<PackageType> Packages { get; set; }

    private DTE2 DTE { get; set; }
    #endregion
  }
}

// The example host: Visual Studio's part in opening the Object Mapper, done over the stand-in.
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FensaFen.DevTools.Orm;
using FensaFen.DevTools.Orm.VSPackage;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio.StandIn {
  public static class Program {
    public static readonly Guid CommandSet = new Guid("437cd2c5-f1d5-43d2-b71e-f5dfa64542ba");
    public const int OpenMapperCommand = 0x100;

    [STAThread]
    public static void Main(string[] args) {
      Application.EnableVisualStyles();
      var package = Open(args.Length > 0 ? args[0] : null);
      // The loop runs while the mapper's window is open; a mapper that did not open ends the host.
      var mapper = Application.OpenForms.OfType<EntityGeneratorDialog>().FirstOrDefault(f => f.Visible);
      if (mapper != null) Application.Run(mapper);
      GC.KeepAlive(package);
    }

    /// <summary>
    /// Creates the package, sites it on the service provider (which initialises it) and invokes its
    /// menu command. A solution file in the given folder is opened first, and the database stand-ins
    /// are loaded, as the IDE has them, where the mapper looks for its Rdb helper and schema provider.
    /// </summary>
    public static OrmVSPackage Open(string pSolutionFolder) {
      foreach (var name in new[] { "PostgreSqlProvider", "PostgreSqlSchemaProvider" }) Assembly.Load(name);
      var dte = new Dte();
      if (pSolutionFolder != null) {
        foreach (var sln in Directory.GetFiles(pSolutionFolder, "*.sln")) { dte.Solution.Open(sln); break; }
      }
      var package = new OrmVSPackage();
      ((IVsPackage)package).SetSite(new ServiceProvider(dte));
      var commands = (OleMenuCommandService)((IServiceProvider)package).GetService(typeof(IMenuCommandService));
      commands.FindCommand(new CommandID(CommandSet, OpenMapperCommand)).Invoke();
      return package;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FensaFen.Install.DatabaseInstaller;
using Microsoft.Win32;
using Xunit;

namespace FensaFen.Install.Tests {
  /// <summary>
  /// One test per installer helper, each through the helper's own entry. The helpers find their
  /// folders beside the running assembly (no install registry key here): this output folder.
  /// </summary>
  public class InstallerTests {
    /// <summary>
    /// This test assembly's output folder. The helpers look for their folders beside it.
    /// </summary>
    private static readonly string ExePath = AppDomain.CurrentDomain.BaseDirectory;
    // The template folder that TemplateInstaller's code copies from and to, read from its source.
    private static readonly string Folder = System.Text.RegularExpressions.Regex.Match(
      File.ReadAllText(Path.Combine(ExePath, "../../../../../TemplateInstaller/src/Install.cs")), @"Visual C#\\([^\\]+)\\").Groups[1].Value;
    private static readonly string UnitsPath = Path.Combine(ExePath, "Instructional Units");

    [Fact]
    public void DatabaseInstallerRewritesTheConnectionStringsOfTheInstructionalUnits() {
      // The connection element and the .orm attribute both start as "Data Source=old" and must be
      // rewritten.
      var ibconfig = Write(Path.Combine(UnitsPath, "Lesson1", "FensaFen.ibconfig"),
        "<fensaFenConfig><rdbKey><connection>Data Source=old</connection></rdbKey></fensaFenConfig>");
      var orm = Write(Path.Combine(UnitsPath, "Lesson1", "Model", "Lesson.orm"), "<orm dbConnectionString=\"Data Source=old\" name=\"x\" />");
      var backup = Write(Path.Combine(UnitsPath, "Lesson1", "Model", "Lesson.orm.bak"), "<orm dbConnectionString=\"Data Source=old\" />");
      try {
        // the state a known SQL Server login leaves; no SQL Server answers on this machine
        Helper.TargetDir = ExePath + "\\"; // as Program sets it from the executables path
        Helper.SQLServerName = "localhost";
        Helper.SQLAccountName = "tutor";
        Helper.SQLAccountPassword = "pw";
        Helper.CanLoginToSqlServer = true;
        CommitHelper.IBNorthwindCommit(true);

        // Built from the server, account and password set above, with the catalog NorthwindIB.
        const string expected = "Provider=SQLOLEDB.1;Persist Security Info=False;User ID=tutor;Password=pw;Initial Catalog=NorthwindIB;Data Source=localhost";
        Assert.Equal("<fensaFenConfig><rdbKey><connection>" + expected + "</connection></rdbKey></fensaFenConfig>", File.ReadAllText(ibconfig));
        Assert.Equal("<orm dbConnectionString=\"" + expected + "\" name=\"x\" />", File.ReadAllText(orm));
        // The .bak file keeps its old text; only the .orm file is rewritten.
        Assert.Equal("<orm dbConnectionString=\"Data Source=old\" />", File.ReadAllText(backup));
        // The attach fails without a server, yet the configuration files are still rewritten. Each
        // summary line ends in \n.
        Assert.Equal("Unable to attach NorthwindIB database\nFixed up FensaFen Configuration and Mapping Files.\n", Helper.Summary);
      } finally {
        // Removed so the next test starts without an Instructional Units folder.
        Directory.Delete(UnitsPath, true);
      }
    }

    [Fact]
    public void DatabaseInstallerFindsNoDataFolderOfTheDefaultInstanceWithoutItsSetupKey() {
      // a throwaway machine registry that has the SQL Server key but not the default instance's Setup key
      var registry = Path.Combine(Path.GetTempPath(), "ff-registry-" + Guid.NewGuid().ToString("N"));
      // Saved so the finally block can put it back.
      var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
      try {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        // Makes "SQLHOST" this machine's name, so that name stands for the default instance.
        Environment.SetEnvironmentVariable("COMPUTERNAME", "SQLHOST");
        var domain = AppDomain.CreateDomain("sql", null, new AppDomainSetup { ApplicationBase = ExePath });  // reads it afresh
        domain.DoCallBack(GetDataFolderOfTheDefaultInstance);
        var path = domain.GetData("path");
        AppDomain.Unload(domain);
        // Without the Setup key the result is an empty string, not null.
        Assert.Equal(string.Empty, path);
      } finally {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
        Environment.SetEnvironmentVariable("COMPUTERNAME", computerName);
        if (Directory.Exists(registry)) Directory.Delete(registry, true);
      }
    }

    private static void GetDataFolderOfTheDefaultInstance() {
      // Only the SQL Server key is created, with no instance Setup key under it.
      Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\MicroSoft SQL Server").Close();
      AppDomain.CurrentDomain.SetData("path", Helper.GetPathFromSqlServerName("SQLHOST"));
    }

    [Fact]
    public void TutorialInstallerRunsTheTutorialsAndWaitsForThem() {
      var marker = Path.Combine(ExePath, "tutorials.ran");
      // Any earlier marker is deleted, so its presence proves this run.
      File.Delete(marker);
      // A shell script sleeps 1 s before writing the marker. The marker exists after Main only if
      // Main waited.
      var tutorials = Write(Path.Combine(UnitsPath, "FensaFenTutorials.exe"), "#!/bin/sh\nsleep 1\necho done > \"" + marker + "\"\n");
      try {
        // Made executable so that it can be started directly.
        Run("chmod", "+x \"" + tutorials + "\"");
        TutorialInstaller.Install.Main();
        Assert.True(File.Exists(marker));
      } finally {
        Directory.Delete(UnitsPath, true);
        File.Delete(marker);
      }
    }

    [Fact]
    public void TutorialUninstallerDeletesTheInstructionalUnits() {
      Write(Path.Combine(UnitsPath, "Lesson1", "Lesson.orm"), "x");
      TutorialUninstaller.Uninstall.Main();
      Assert.False(Directory.Exists(UnitsPath));
    }

    [Fact]
    public void TutorialUninstallerDeletesTheInstructionalUnitsOfTheFolderTheInstallKeyNames() {
      // setup's key, in a throwaway machine registry that the uninstaller's process is started on
      var product = Path.Combine(Path.GetTempPath(), "ff-product-" + Guid.NewGuid().ToString("N"));
      // The registry folder sits beside the product folder; both are deleted in the finally block.
      var registry = product + "-registry";
      Write(Path.Combine(product, "Instructional Units", "Lesson1", "Lesson.orm"), "x");
      try {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        var domain = AppDomain.CreateDomain("setup", null, new AppDomainSetup { ApplicationBase = ExePath });  // reads it afresh
        domain.SetData("product", product);
        // The key's default value is set to the product folder.
        domain.DoCallBack(SetInstallKey);
        AppDomain.Unload(domain);
        // A separate process gets the same registry path, so the uninstaller reads the key written
        // above.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(ExePath, "TutorialUninstaller.exe") + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        using (var process = Process.Start(start)) process.WaitForExit();
        Assert.False(Directory.Exists(Path.Combine(product, "Instructional Units")));
      } finally {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
        Directory.Delete(product, true);
        if (Directory.Exists(registry)) Directory.Delete(registry, true);
      }
    }

    private static void SetInstallKey() {
      using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\FensaFen2010"))
        key.SetValue("", AppDomain.CurrentDomain.GetData("product"));
    }

    [Fact]
    public void InstallCommonWithoutAProductKeyReturnsErrorAndSaysWhy() {
      // -1 tells "Main never returned" apart from any exit code.
      var exitCode = -1;
      // Collects the text of each message box shown during the call.
      var messages = MessageBoxes.Answer(() => exitCode = FensaFen.Install.Common.Program.Main(new string[0]));
      Assert.Equal((int)FensaFen.Install.Common.Packages.Error, exitCode);
      // Exactly one message box, naming the missing registration.
      Assert.Contains("This product is not registered", Assert.Single(messages));
    }

    [Fact]
    public void GettingStartedOpensTheFirstSplashPage() {
      var resources = Path.Combine(ExePath, "Learning Resources");
      var marker = Path.Combine(ExePath, "splash.opened");
      File.Delete(marker);
      // a stand-in for the page's browser: Mono's shell open runs an executable file itself
      var page = Write(Path.Combine(resources, "SplashPage_Welcome.htm"), "#!/bin/sh\necho \"$0\" > \"" + marker + "\"\n");
      // Main hooks this static handler onto the domain. An equal delegate is built here so the
      // finally block can unhook it.
      var handler = (UnhandledExceptionEventHandler)Delegate.CreateDelegate(typeof(UnhandledExceptionEventHandler),
        typeof(GettingStarted.Install).GetMethod("CurrentDomain_UnhandledException", BindingFlags.Static | BindingFlags.NonPublic));
      try {
        Run("chmod", "+x \"" + page + "\"");
        GettingStarted.Install.Main();
        // The page is opened without waiting, so this polls up to 50 × 100 ms = 5 s for the
        // marker.
        for (var i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        // "$0" is the script's own path, so the marker holds the page that was opened.
        Assert.Equal(page, File.ReadAllText(marker).Trim());
      } finally {
        AppDomain.CurrentDomain.UnhandledException -= handler;
        Directory.Delete(resources, true);
        File.Delete(marker);
      }
    }

    [Fact]
    public void TemplateInstallerCopiesTheTemplatesIntoTheUsersTemplatesFolder() {
      var documents = Path.Combine(Path.GetTempPath(), "ff-documents-" + Guid.NewGuid().ToString("N"));
      var backups = Path.Combine(ExePath, "TemplateBackups");
      Directory.CreateDirectory(Path.Combine(ExePath, "RemotingServer"));
      // The readme is not a zip, and VBWinApp.zip under Visual C# belongs to the other language.
      // The asserts expect neither to be copied.
      Write(Path.Combine(backups, "Visual Basic", Folder, "VBWinApp.zip"), "vb");
      Write(Path.Combine(backups, "Visual Basic", Folder, "readme.txt"), "-");
      Write(Path.Combine(backups, "Visual C#", Folder, "CSWinApp.zip"), "cs");
      Write(Path.Combine(backups, "Visual C#", Folder, "VBWinApp.zip"), "vb");
      var shellFolders = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
      // Saved for the finally block; null means the value was absent, so it is deleted there.
      var personal = shellFolders.GetValue("Personal");
      shellFolders.SetValue("Personal", documents);
      try {
        var messages = MessageBoxes.Answer(TemplateInstaller.Install.Main);

        Assert.Equal(new[] { "New templates installed for the current user" }, messages);
        var templates = Path.Combine(documents, "Visual Studio 2010", "Templates", "ProjectTemplates");
        Assert.Equal(new[] { "VBWinApp.zip" }, FileNames(Path.Combine(templates, "Visual Basic", Folder)));
        Assert.Equal(new[] { "CSWinApp.zip" }, FileNames(Path.Combine(templates, "Visual C#", Folder)));
      } finally {
        if (personal == null) shellFolders.DeleteValue("Personal"); else shellFolders.SetValue("Personal", personal);
        Directory.Delete(backups, true);
        if (Directory.Exists(documents)) Directory.Delete(documents, true);
      }
    }

    [Fact]
    public void ToolBoxInstallerListsTheSuitesAndReportsThatCOMIsMissing() {
      using (var form = new FensaFen.Install.ToolBoxInstaller.ToolBoxInstallerForm()) {
        var list = (CheckedListBox)typeof(FensaFen.Install.ToolBoxInstaller.ToolBoxInstallerForm)
          .GetField("mCheckedListBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        // Two suites: .NET checked, DevExpress unchecked.
        Assert.Equal(new[] { ".NET (Permanent)", "DevExpress" }, new[] { list.Items[0].ToString(), list.Items[1].ToString() });
        Assert.Equal(new[] { CheckState.Checked, CheckState.Unchecked }, new[] { list.GetItemCheckState(0), list.GetItemCheckState(1) });
      }
      // The program's entry point is invoked with the single argument "install".
      var entry = typeof(FensaFen.Install.ToolBoxInstaller.ToolBoxInstallerForm).Assembly.EntryPoint;
      var messages = MessageBoxes.Answer(() => entry.Invoke(null, new object[] { new[] { "install" } }));
      Assert.Equal(new[] { "Unable to install/uninstall the Visual Studio Toolbox\n\nUnmanaged activation is not supported" }, messages);
    }

    [Fact]
    public void ToolBoxFormRefusesAnUnlicensedSuiteAndKeepsTheDotnetSuite() {
      using (var form = new FensaFen.Install.ToolBoxInstaller.ToolBoxInstallerForm()) {
        var list = (CheckedListBox)typeof(FensaFen.Install.ToolBoxInstaller.ToolBoxInstallerForm)
          .GetField("mCheckedListBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        form.Show();
        // Checking DevExpress and unchecking .NET are both refused with a message each, leaving
        // the states as they were.
        var messages = MessageBoxes.Answer(() => { list.SetItemChecked(1, true); list.SetItemChecked(0, false); });
        Assert.Equal(new[] { CheckState.Checked, CheckState.Unchecked }, new[] { list.GetItemCheckState(0), list.GetItemCheckState(1) });
        Assert.Equal(2, messages.Count());
        Assert.StartsWith("You are not authorized to use the DevExpress suite with this version of ", messages.First());
        Assert.StartsWith("The '.NET (Permanent)' suite is required by ", messages.Last());
      }
    }

    /// <summary>
    /// Creates any missing parent folders and returns the path for inline use.
    /// </summary>
    private static string Write(string pPath, string pText) {
      Directory.CreateDirectory(Path.GetDirectoryName(pPath));
      File.WriteAllText(pPath, pText);
      return pPath;
    }

    /// <summary>
    /// Bare file names in the order Directory.GetFiles gives. The callers compare single names, so
    /// the order does not matter.
    /// </summary>
    private static string[] FileNames(string pFolder) {
      var names = new List<string>();
      foreach (var file in Directory.GetFiles(pFolder)) names.Add(Path.GetFileName(file));
      return names.ToArray();
    }

    /// <summary>
    /// Waits for the program to exit, so its effect is in place before the next step.
    /// </summary>
    private static void Run(string pProgram, string pArguments) {
      using (var process = Process.Start(new ProcessStartInfo(pProgram, pArguments) { UseShellExecute = false })) {
        process.WaitForExit();
      }
    }
  }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FensaFen.DevTools.DeploymentTester.Tests {
  public class DeploymentTesterTests {

    [Fact]
    public void ListsABuiltProjectsFilesDeploysTheCheckedOnesAndReportsAVbProject() {
      var dir = Path.Combine(Path.GetTempPath(), "dt-" + Guid.NewGuid().ToString("N"));
      // This makes a project folder with its project file and the listed files under bin/Debug.
      var project = Project(dir, "Shop", "Shop.csproj", "Shop.exe", "Shop.exe.config", "Shop.Model.dll");
      var vbProject = Project(dir, "VbShop", "VbShop.vbproj", "VbShop.exe");
      var server = Path.Combine(dir, "server");
      Directory.CreateDirectory(server);
      // A file already on the server, which the clear option must remove.
      File.WriteAllText(Path.Combine(server, "stale.dll"), "");

      using (var form = new MainForm()) {
        form.Show();
        Text(form, "mSourcePathTextBox", project);
        var grid = Field<DataGridView>(form, "mDataGridView");
        // Cell 2 holds each file's path; the names are sorted ordinally to match the expected
        // order.
        Assert.Equal(new[] { "Shop.Model.dll", "Shop.exe", "Shop.exe.config" },
          grid.Rows.Cast<DataGridViewRow>().Select(r => Path.GetFileName((string)r.Cells[2].Value)).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        Assert.Equal("C#", Field<TextBox>(form, "mProjectLanguageTextBox").Text);
        Assert.True(Field<Button>(form, "mDeployButton").Enabled);

        Text(form, "mServerPathTextBox", server);
        var clear = Field<CheckBox>(form, "mServerClearCheckBox");
        // Focus first, so ValidateChildren treats the box as left by the user.
        clear.Focus();
        clear.Checked = true;
        form.ValidateChildren();
        // This unchecks Shop.exe in the check column (cell 1); EndEdit commits the change before
        // deploying.
        grid.Rows.Cast<DataGridViewRow>().Single(r => ((string)r.Cells[2].Value).EndsWith("Shop.exe")).Cells[1].Value = false;
        grid.EndEdit();
        Field<Button>(form, "mDeployButton").PerformClick();
        // The server holds only the checked files, and stale.dll is gone.
        Assert.Equal(new[] { "Shop.Model.dll", "Shop.exe.config" }, Names(server));
        // The client path gets all built files, including the unchecked one.
        Assert.Equal(new[] { "Shop.Model.dll", "Shop.exe", "Shop.exe.config" }, Names(Field<TextBox>(form, "mClientPathTextBox").Text));

        Text(form, "mSourcePathTextBox", vbProject);
        Assert.Equal("Visual Basic", Field<TextBox>(form, "mProjectLanguageTextBox").Text);
        Assert.False(Field<Button>(form, "mDeployButton").Enabled);
        Assert.Equal("Visual Basic projects are not supported", Field<ErrorProvider>(form, "mErrorProvider").GetError(Field<TextBox>(form, "mSourcePathTextBox")));
      }
    }

    [Fact]
    public void FlagsAMissingFolderProjectFileOrBuildWhereTheyAreChosen() {
      var dir = Path.Combine(Path.GetTempPath(), "dt-" + Guid.NewGuid().ToString("N"));
      var unbuilt = Project(dir, "Unbuilt", "Unbuilt.csproj");
      // Without bin the project counts as unbuilt.
      Directory.Delete(Path.Combine(unbuilt, "bin"), true);
      var noProject = Path.Combine(dir, "NoProject");
      Directory.CreateDirectory(noProject);
      using (var form = new MainForm()) {
        form.Show();
        var errors = Field<ErrorProvider>(form, "mErrorProvider");
        var source = Field<TextBox>(form, "mSourcePathTextBox");
        var buildType = Field<ComboBox>(form, "mBuildTypeComboBox");

        Text(form, "mSourcePathTextBox", Path.Combine(dir, "Missing"));
        Assert.StartsWith("Source Path does not exist", errors.GetError(source));
        Text(form, "mSourcePathTextBox", noProject);
        Assert.StartsWith("No project file found", errors.GetError(source));
        Text(form, "mSourcePathTextBox", unbuilt);
        // A project file was found, so the source box error clears and the missing build is
        // flagged on the build type box instead.
        Assert.Equal("", errors.GetError(source));
        Assert.StartsWith("No Debug build found", errors.GetError(buildType));
        Assert.False(Field<Button>(form, "mDeployButton").Enabled);
      }
    }

    private static string Project(string pDir, string pName, string pProjectFile, params string[] pBuiltFiles) {
      var path = Path.Combine(pDir, pName);
      Directory.CreateDirectory(Path.Combine(path, "bin", "Debug"));
      File.WriteAllText(Path.Combine(path, pProjectFile), "<Project />");
      // Each built file holds its own name as content.
      foreach (var file in pBuiltFiles) File.WriteAllText(Path.Combine(path, "bin", "Debug", file), file);
      return path;
    }

    private static string[] Names(string pDir) {
      // Ordinal order keeps the comparison independent of culture.
      return Directory.GetFiles(pDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Types into a bound text box and leaves it, as the user does.</summary>
    private static void Text(Form pForm, string pTextBox, string pText) {
      var box = Field<TextBox>(pForm, pTextBox);
      box.Focus();
      box.Text = pText;
      // Validating fires as when the user leaves the box; DoEvents then runs the messages it
      // queued.
      pForm.ValidateChildren();
      Application.DoEvents();
    }

    private static T Field<T>(Form pForm, string pName) {
      // The controls are private fields; a wrong name gives a null field and a
      // NullReferenceException.
      return (T)pForm.GetType().GetField(pName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pForm);
    }
  }
}

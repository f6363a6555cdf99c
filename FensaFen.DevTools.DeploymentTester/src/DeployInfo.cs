using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace FensaFen.DevTools.DeploymentTester {
  /// <summary>
  /// What the main form shows and deploys: a project folder (its project file gives the language),
  /// the build output folder for the build type (bin\Debug or bin\Release under the project folder),
  /// the files found there with their client/server flags, and the server and client folders they are
  /// copied to. A change of the source path or build type re-checks the project; each change raises
  /// PropertyChanged once (the bound controls then re-read every property). It is an IEditableObject (with nothing to undo) because
  /// Mono's CurrencyManager hands an item's PropertyChanged on to the bound controls only while the
  /// item is being edited.
  /// </summary>
  public class DeployInfo : INotifyPropertyChanged, IEditableObject {

    public event PropertyChangedEventHandler PropertyChanged;

    public DeployInfo() {
      Check();
    }

    public string SourcePath {
      get { return mSourcePath; }
      set {
        if (mSourcePath == value) return;
        mSourcePath = value;
        Changed("SourcePath");
      }
    }

    public BuildType BuildType {
      get { return mBuildType; }
      set {
        if (mBuildType == value) return;
        mBuildType = value;
        Changed("BuildType");
      }
    }

    public string ServerPath {
      get { return mServerPath; }
      set {
        if (mServerPath == value) return;
        mServerPath = value;
        Changed("ServerPath");
      }
    }

    public string ClientPath {
      get { return mClientPath; }
      set {
        if (mClientPath == value) return;
        mClientPath = value;
        Changed("ClientPath");
      }
    }

    public bool ClearBeforeDeployServer {
      get { return mClearBeforeDeployServer; }
      set {
        if (mClearBeforeDeployServer == value) return;
        mClearBeforeDeployServer = value;
        Changed("ClearBeforeDeployServer");
      }
    }

    public bool ClearBeforeDeployClient {
      get { return mClearBeforeDeployClient; }
      set {
        if (mClearBeforeDeployClient == value) return;
        mClearBeforeDeployClient = value;
        Changed("ClearBeforeDeployClient");
      }
    }

    /// <summary>The build output folder of the project for the build type.</summary>
    public string BuildPath { get; private set; } = String.Empty;

    public DotNetLanguage DotNetLanguage { get; private set; }

    public string ProjectLanguageDescription {
      get {
        switch (DotNetLanguage) {
          case DotNetLanguage.CSharp: return "C#";
          case DotNetLanguage.VB: return "Visual Basic";
          default: return String.Empty;
        }
      }
    }

    /// <summary>True when the project and its build output were found, so files can be deployed.</summary>
    public bool Ok { get; private set; }

    public ErrorType ErrorType { get; private set; }

    public string Message { get; private set; } = String.Empty;

    /// <summary>Warnings of the last deploy; empty again after the next change.</summary>
    public string Warnings { get; private set; } = String.Empty;

    /// <summary>The files of the build output, each marked for the client, the server or both.</summary>
    public BindingList<FileNameInfo> FileNameList { get; } = new BindingList<FileNameInfo>();

    /// <summary>
    /// Copies the files marked for the server to the server folder and those marked for the client
    /// to the client folder, creating the folders and, where asked, emptying them first.
    /// </summary>
    public void Deploy() {
      if (!Ok) throw new InvalidOperationException(Message);
      if (String.IsNullOrEmpty(ServerPath)) throw new InvalidOperationException("No Server Deployment Path given");
      if (String.IsNullOrEmpty(ClientPath)) throw new InvalidOperationException("No Client Deployment Path given");
      var serverFiles = FileNameList.Where(f => f.IncludeOnServer).Select(f => f.FileName).ToList();
      var clientFiles = FileNameList.Where(f => f.IncludeOnClient).Select(f => f.FileName).ToList();
      DeployTo(ServerPath, ClearBeforeDeployServer, serverFiles);
      DeployTo(ClientPath, ClearBeforeDeployClient, clientFiles);
      Message = String.Format("Deployed {0} files to {1} and {2} files to {3}", serverFiles.Count, ServerPath, clientFiles.Count, ClientPath);
      Warnings = String.Empty;
      if (serverFiles.Count == 0) Warnings += "No files were marked for the server.\n";
      if (clientFiles.Count == 0) Warnings += "No files were marked for the client.\n";
      OnPropertyChanged("Message");
    }

    private static void DeployTo(string pPath, bool pClear, System.Collections.Generic.List<string> pFiles) {
      if (pClear && Directory.Exists(pPath)) {
        foreach (var dir in Directory.GetDirectories(pPath)) Directory.Delete(dir, true);
        foreach (var file in Directory.GetFiles(pPath)) File.Delete(file);
      }
      Directory.CreateDirectory(pPath);
      FileHelper.CopyFiles(pFiles, pPath);
    }

    private void Changed(string pPropertyName) {
      Warnings = String.Empty;
      if (pPropertyName == "SourcePath" || pPropertyName == "BuildType") Check();
      OnPropertyChanged(pPropertyName);
    }

    /// <summary>
    /// Finds the project file and the build output of the source path and lists the output files.
    /// </summary>
    private void Check() {
      Ok = false;
      ErrorType = ErrorType.None;
      DotNetLanguage = DotNetLanguage.None;
      BuildPath = String.Empty;
      FileNameList.Clear();
      if (String.IsNullOrEmpty(SourcePath)) {
        Message = "Select the Source Path of a built project";
        return;
      }
      if (!Directory.Exists(SourcePath)) {
        Fail(ErrorType.InvalidSourcePath, "Source Path does not exist: " + SourcePath);
        return;
      }
      if (Directory.GetFiles(SourcePath, "*.csproj").Length > 0) {
        DotNetLanguage = DotNetLanguage.CSharp;
      } else if (Directory.GetFiles(SourcePath, "*.vbproj").Length > 0) {
        DotNetLanguage = DotNetLanguage.VB;
        Fail(ErrorType.Other, "Visual Basic projects are not supported");
        return;
      } else {
        Fail(ErrorType.NoProjectFileFound, "No project file found in " + SourcePath);
        return;
      }
      BuildPath = Path.Combine(Path.Combine(SourcePath, "bin"), BuildType.ToString());
      if (!Directory.Exists(BuildPath)) {
        Fail(ErrorType.InvalidBuildPath, "No " + BuildType + " build found: " + BuildPath);
        return;
      }
      foreach (var file in Directory.GetFiles(BuildPath).OrderBy(f => f)) {
        FileNameList.Add(new FileNameInfo(file));
      }
      if (String.IsNullOrEmpty(ServerPath)) mServerPath = Path.Combine(Path.Combine(SourcePath, "Deployment"), "Server");
      if (String.IsNullOrEmpty(ClientPath)) mClientPath = Path.Combine(Path.Combine(SourcePath, "Deployment"), "Client");
      Ok = true;
      Message = String.Format("{0} files in {1}", FileNameList.Count, BuildPath);
    }

    void IEditableObject.BeginEdit() { }
    void IEditableObject.EndEdit() { }
    void IEditableObject.CancelEdit() { }

    private void Fail(ErrorType pErrorType, string pMessage) {
      ErrorType = pErrorType;
      Message = pMessage;
    }

    private void OnPropertyChanged(string pPropertyName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pPropertyName));
    }

    private string mSourcePath = String.Empty;
    private BuildType mBuildType;
    private string mServerPath = String.Empty;
    private string mClientPath = String.Empty;
    private bool mClearBeforeDeployServer;
    private bool mClearBeforeDeployClient;
  }
}

/*
 * Build type, whose name picks the bin output folder, and project language.
 */
namespace FensaFen.DevTools.DeploymentTester {
  public enum BuildType { 
    Debug,
    Release
  }
  public enum DotNetLanguage { 
    None,
    VB,
    CSharp
  }
  
}

// Stand-in for Microsoft.VisualStudio.Web.Silverlight: a Silverlight project and a web project that takes
// its outputs.
namespace Microsoft.VisualStudio.Web.Silverlight {

  public interface IVsSilverlightProject {
  }

  public interface IVsSilverlightProjectConsumer {
    void LinkToSilverlightProject(string destinationFolder, bool enableSilverlightDebugging, bool useCfgFolder, IVsSilverlightProject project);
  }
}

#if SILVERLIGHT
namespace System.ComponentModel.DataAnnotations {
  public enum DatabaseGeneratedOption {
    None, Identity, Computed
  }
}
#endif

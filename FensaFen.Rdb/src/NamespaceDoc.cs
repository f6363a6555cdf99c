/*
 * Declares an empty public class that holds no state and does no work.
 */
namespace FensaFen.Rdb {

  public class NamespaceDoc {

    #region Doc

    public NamespaceDoc() {
    }

    #endregion
  }
}

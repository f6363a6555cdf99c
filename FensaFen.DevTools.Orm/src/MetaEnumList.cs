/*
 * List of enum definitions with a linear lookup by Id that returns null when none matches.
 */
namespace FensaFen.DevTools.Orm {
  public class MetaEnumList : MetaBaseList<MetaEnum> {
    public MetaEnumList()
      : base() {
    }

    public MetaEnum GetById(string pId) {
      foreach (MetaEnum metaEnum in InnerList) {
        if (metaEnum.Id == pId) {
          return metaEnum;
        }
      }
      return null;
    }
  }
}

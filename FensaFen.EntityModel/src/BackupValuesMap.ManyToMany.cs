using System.Linq;

namespace FensaFen.EntityModel {
  internal partial class ManyToManyChangeMap {

    /// <summary>
    /// True when a change memo of any navigation property names the entity (matched by reference).
    /// </summary>
    public bool ContainsEntity(object entity) {
      return this.Values.Any(memos => memos.Any(cm => cm.Entity == entity));
    }
  }
}

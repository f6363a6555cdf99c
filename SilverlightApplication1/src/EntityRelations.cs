/*
 * Empty IEntityRelations implementation tagged with a fixed GUID; it declares no relations.
 */
using FensaFen.EntityModel;
using FensaFen.Core;

namespace SilverlightApplication1 {
  [FensaFenGuid("d1e2fa67-b142-4277-8e99-40902f6ff731")]
  public class EntityRelations : IEntityRelations {
    static EntityRelations() {
    }
  }

}

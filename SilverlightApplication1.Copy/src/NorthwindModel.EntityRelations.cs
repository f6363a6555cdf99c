/*
 * Declares an empty IEntityRelations implementation, identified by a fixed GUID attribute.
 */
using FensaFen.Core;
using FensaFen.EntityModel;

namespace SilverlightApplication1
{
    [FensaFenGuid("d1e2fa67-b142-4277-8e99-40902f6ff731")]
    public class EntityRelations : IEntityRelations
    {
        static EntityRelations() {}

        public EntityRelations() {}
    }
}

/*
 * Contract pairing a Garvinex session with an entity query or entity for security checks.
 */
using Garvinex.Server.SessionManagement;
using FensaFen.Persistence;

namespace FensaFen.Persistence
{
	public interface IDynamicEntitySecurityManager
	{
		void QuerySecurityCheck(Session pGarvinexSession, IEntityQuery pEntityQuery);
		void SaveSecurityCheck(Session pGarvinexSession, Entity pEntity);
	}
}

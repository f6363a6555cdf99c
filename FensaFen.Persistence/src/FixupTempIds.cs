namespace FensaFen.Persistence
{
	/// <summary>
	/// Determines the behavior of temporary Id fix-ups during a save operation.
	/// </summary>
	/// <remarks>
	/// Primary key values will change during a save operation as temporary ids are replaced with permanent ids. Any data structure which uses primary key
	/// values to index references is potentially at risk after a save operation.  This includes Dictionaries and Sets, EntityCache, and EntityRelationCache.
	/// For example, after the save, Dictionaries keyed by by primary keys will need to be rebuilt. Fortunately, since EntityCache and EntityRelationCache objects
	/// have default behavior of fixing up indices automatically after a save operation, the FensaFen _implementation_ of PersistenceManager is already fixed to fix-up
	/// saved entities.
	/// </remarks>
	public enum FixupTempIds
	{
		///<summary>
		///Fix-ups include entities as well as data structures such as EntityCache and EntityRelationCache objects.
		///</summary>
		All,

		///<summary>
		///Fix-ups include only the saved given entities.
		///</summary>
		InSaveListOnly
	}
}

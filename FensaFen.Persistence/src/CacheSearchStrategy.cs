namespace FensaFen.Persistence
{
	/// <summary>
	/// Determines how the entity cache is searched.
	/// </summary>
	public enum CacheSearchStrategy
	{
		/// <summary>
		/// Uses the default indexes.
		/// </summary>
		DefaultIndexing = 0,

		/// <summary>
		/// Uses dynamically built indexes.
		/// </summary>
		DynamicIndexing = 1
	}
}

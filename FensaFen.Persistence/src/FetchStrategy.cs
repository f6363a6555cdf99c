namespace FensaFen.Persistence
{
	/// <summary>
	/// Determines how to fetch entities.
	/// </summary>
	public enum FetchStrategy
	{
		/// <summary>
		/// Fetch only from the internal entity cache.
		/// </summary>
		CacheOnly,

		/// <summary>
		/// Fetch from the internal entity cache first, then from the data source if not found in cache first.
		/// </summary>
		CacheThenDataSource,

		/// <summary>
		/// Fetch only from the data source, and will not check the internal entity cache.
		/// </summary>
		DataSourceOnly,

		/// <summary>
		/// Fetch from the data source first, then look in the internal entity cache if nothing is returned from the data source.
		/// </summary>
		DataSourceThenCache
	}
}

namespace FensaFen.Persistence
{
	/// <summary>
	/// Denotes the type of query operation to use for an <see cref="EntityQuery"/>.
	/// </summary>
	public enum EntityQueryOpType
	{
		/// <summary>
		/// Indicates the <see cref="EntityQuery"/> should return zero results.
		/// </summary>
		Zero = 0,

		/// <summary>
		/// Indicates the <see cref="EntityQuery"/> should return at most one result.
		/// </summary>
		One = 1,

		/// <summary>
		/// Indicates the <see cref="EntityQuery"/> should return at most two results.
		/// </summary>
		Two = 2,

		/// <summary>
		/// Indicates the <see cref="EntityQuery"/> should return one or more results.
		/// </summary>
		OneOrMore = 3
	}
}

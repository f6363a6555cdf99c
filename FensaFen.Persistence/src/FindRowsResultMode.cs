using System;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Denotes a bitfield used by 
	/// <see cref="Entity.FindRows(DataRow[],EntityState[],FindRowsResultMode,out DataRowCollection)">FindRows</see> methods on an
	/// Entity to indicate query results.
	/// </summary>
	[Flags]
	public enum FindRowsResultMode
	{
		/// <summary>
        /// 	Indicates no results returned from a 
		/// <see cref="Entity.FindRows(DataRow[],EntityState[],FindRowsResultMode,out DataRowCollection)">FindRows</see>
        /// method call.
		/// </summary>
		None = 0,

		/// <summary>
		/// Indicates native support of production of result rows via direct examination of all rowData, 
		/// including navigation properties to directly related rows.
		/// </summary>
		Implemented = 0x01,

		/// <summary>
		/// Indicates result rows should be merged into a from another data source, e.g., Entity table from some underlying base table.
		/// </summary>
		RequiresDataSourceMerge = 0x02,

		/// <summary>
		/// Indicates that an entity native (non data source) query could not finish because system encountered a sub-query situation.
		/// A sub-query situation is assumed whenever one-or-more rowDatas involved in the computation may have additional related rows
		/// that still need to be examined.
		/// </summary>
		InvolvesSubqueries = 0x04,

		/// <summary>
		/// Indicates the result is the rows returned by the data source plus the matching rows added locally,
		/// without rerunning the query over the cache.
		/// </summary>
		ExcludesQueryResult = 0x08,

		/// <summary>
		/// Indicates a query that cannot be evaluated locally (e.g. pass-through SQL): the result is what the data source returns.
		/// </summary>
		Sync = None,

		/// <summary>
		/// Indicates a query with subqueries whose result is the data source rows plus the local ones (no query inversion).
		/// </summary>
		BothReturnParentsOnly = Implemented | InvolvesSubqueries | ExcludesQueryResult
	}
}

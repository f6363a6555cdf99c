using System;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Denotes the current status of a <see cref="IDataSourceKey"/> that is assigned to a data 
	/// source..
	/// </summary>
	[Serializable]
	public enum DataSourceKeyStatus
	{
		/// <summary>
		/// Denotes a key that is ok.
		/// </summary>
		Ok = 1,

		/// <summary>
        /// Denotes a data source key that cannot be located.
		/// </summary>
		UnableToLocate = 2,

		/// <summary>
        /// Denotes a data source key that _can_ be located but cannot connect to
        /// the key.
		/// </summary>
		UnableToConnect = 3
	}
}

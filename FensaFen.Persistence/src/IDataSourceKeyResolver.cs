using FensaFen.Persistence;
using FensaFen.Util;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Provides an interface for an object that can resolve a <see cref="FensaFen.Util.IDataSourceKey"/>.
	/// </summary>
	public interface IDataSourceKeyResolver
	{
		/// <summary>
		/// Method that resolves a data source name and extended information string to an
		/// <see cref="FensaFen.Util.IDataSourceKey"/> object.
		/// </summary>
		/// <param name="pKeyName">Data source name.</param>
		/// <param name="pKeyExtension">Initialization information string specific to the data source type being connected to.</param>
		IDataSourceKey GetKey(string pKeyName, string pKeyExtension);
	}
}

using System;
using System.Xml.Serialization;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Denotes the calling privileges required to perform an operation (create/insert, 
	/// read/select, update, delete) on a data source for an entity.
	/// </summary>
	[Serializable]
	public enum DataSourceAccessType
	{
		/// <summary>
		/// The privilege level is set to allow writes to the data source (content may be written).
		/// </summary>
		[XmlEnum(Name = "ReadWrite")] ReadWrite,

		/// <summary>
		/// The privilege level is set to disallow writes to the data source (content may not be written).
		/// </summary>
		[XmlEnum(Name = "ReadOnly")] ReadOnly,

		/// <summary>
		/// The entity class does not have a database operation configured for it.
		/// </summary>
		[XmlEnum(Name = "None")] None,

		/// <summary>
		/// The column is written by neither the insert nor the update the server builds.
		/// </summary>
		[XmlEnum(Name = "Create")] Create
	}
}

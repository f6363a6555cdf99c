using System;
using FensaFen.Util;

namespace FensaFen.Persistence
{

	/// <summary>
	/// Arguments for the <see cref="FensaFen.Persistence.ServiceManager.ServiceStartup"/> event.
	/// </summary>
	public class ServiceStartupEventArgs : EventArgs
	{
		#region Private Fields
		///<summary>
		/// The FensaFen configuration obtained from the ServiceStartup event.
		/// </summary>
		private FensaFenConfig mFensaFenConfig;
		#endregion Private Fields

		#region Public Properties
		/// <summary>
		/// Gets the FensaFenConfig object created/retrieved from the ServiceStartup event.
		/// </summary>
		public FensaFenConfig FensaFenConfig
		{
			get { return mFensaFenConfig; }
		}
		#endregion Public Properties

		#region Constructors
		/// <summary>
		/// Constructs a new ServiceStartupEventArgs object.
		/// </summary>
		/// <param name="pConfig">An FensaFen configuration object</param>
		public ServiceStartupEventArgs(FensaFenConfig pConfig)
		{
			// Stored as passed, without a null check. The property has no setter, so the config
			// cannot change after construction.
			mFensaFenConfig = pConfig;
		}
		#endregion Constructors
	}
}

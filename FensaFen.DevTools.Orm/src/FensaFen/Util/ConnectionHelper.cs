using System;
using System.Data;

namespace FensaFen.Util
{
	/// <summary>
	/// This is a IDisposable class used to ensure a connection is closed when you 
	/// are done using it.
	/// </summary>
	/// <remarks>
	/// This is primarily used internally to ensure that connections used for schema
	/// querying are closed when you are done.<para/>
	/// Note that this class will also accept a connection in the open state which, when
	/// the class is disposed off, will still be left open.
	/// </remarks>
	public class ConnectionHelper : IDisposable
	{
		private IDbConnection mConnection;
		private bool mOpenedHere;

		/// <summary>
		/// Construct a new <see cref="ConnectionHelper"/> given the specified <see cref="IDbConnection"/>.
		/// </summary>
		/// <param name="pConnection">The connection to use.</param>
		/// <remarks>
		/// It is up to the caller to make sure that the connection being passed in is
		/// of the proper type.  This will not be checked.<para/>
		/// If the connection is currently closed then this class will open it.  If the
		/// connection is already open then this class will leave it open and will not
		/// close it.
		/// </remarks>
		public ConnectionHelper(IDbConnection pConnection)
		{
			// Only a null check; the connection type is never checked.
			TraceFns.Assert(pConnection != null);

			mConnection = pConnection;

			// Only a Closed connection is opened here. Any other state is passed through as it is.
			if (pConnection.State == ConnectionState.Closed)
			{
				mConnection.Open();
				mOpenedHere = true;
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Dispose of this class.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Stops the finalizer from calling Dispose a second time after an explicit dispose.
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Called by Dispose and Finalize to manage releasing of resources.
		/// </summary>
		/// <param name="pDisposing">True if we are disposing, false if we are finalizing.</param>
		protected virtual void Dispose(bool pDisposing)
		{
			// A null or already closed connection is left alone. Any exception from Close is
			// swallowed, so neither Dispose nor the finalizer ever throws.
			try
			{
				if (mConnection == null)
					return;
				if (mConnection.State == ConnectionState.Closed)
					return;
				if (!mOpenedHere)
					return;

				mConnection.Close();
			}
			catch
			{
				// don't pass exception on dispose as it can cause destructor issues
				// in .net 1.1 if exception thrown from finalize.
			}
		}

		#endregion

		/// <summary>
		/// Gracefully clean up resources in the event dispose is not called.
		/// </summary>
		~ConnectionHelper()
		{
			Dispose(false);
		}
	}
}
